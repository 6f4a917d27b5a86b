using System;
using System.Collections.Generic;
using System.Linq;
using BluBoxControlServer.App;
using BluBoxControlServer.Business;
using BluBoxControlServer.Pocos;
using Xunit;
using static BluBoxControlServer.Tests.TestSupport;

namespace BluBoxControlServer.Tests
{
	/// <summary>
	/// The console run, the service run and the polling of the cards, as Processor joins them.
	/// </summary>
	public class ProcessingTests
	{
		/// <summary>
		/// Starts and stops the service run by calling OnStart, with no arguments, and OnStop
		/// directly, as a service controller would.
		/// </summary>
		private class TestService : Service
		{
			public void Start()
			{
				OnStart(new string[0]);
			}

			public void Stop()
			{
				OnStop();
			}
		}

		/// <summary>
		/// Collects every card by walking the customers, then each customer's boxes, then each
		/// box's cards.
		/// </summary>
		private static List<BluCard> allCards(IBluBoxWcfService client)
		{
			return client.CustomerGetAll(ApiKey)
				.SelectMany(customer => client.BluBoxGetAllByCustomer(customer, ApiKey))
				.SelectMany(box => client.BluCardGetAllByBluBox(box, ApiKey))
				.ToList();
		}

		[Fact]
		public void ConsoleRun_SeedsTheTestData_OpensTheEndpoint_AndReturnsWhenCancelled()
		{
			RunProcessor(client =>
			{
				var customers = client.CustomerGetAll(ApiKey);
				// The seeded test data: two customers in name order, two boxes under the first
				// customer, and five cards in all.
				Assert.Equal(new[] { "Example Electronics GmbH & Co. KG", "Sample Software GmbH" }, customers.Select(customer => customer.Name));
				Assert.Equal(2, client.BluBoxGetAllByCustomer(customers[0], ApiKey).Count);
				Assert.Equal(5, allCards(client).Count);
			});

			// Once the callback has returned and the run is cancelled, the endpoint must no longer
			// answer.
			Assert.False(EndpointAnswers());
		}

		[Fact]
		public void ServiceRun_ProcessesUntilStopped()
		{
			var service = new TestService();
			ClearConnectionPool();

			service.Start();
			WaitFor(EndpointAnswers);
			// Stopping need not finish at once, so the test polls until the endpoint stops
			// answering.
			service.Stop();

			WaitFor(() => !EndpointAnswers());
		}

		[Fact]
		public void Polling_ReadsEveryCard_StoresItsErrorLines_AndMailsANotification()
		{
			using (var card = new CardStandIn(8050, 8060))
			using (var smtp = new SmtpSink())
			{
				RunProcessor(client =>
				{
					// A polling interval of 1 keeps the wait between polls short, and the SMTP
					// settings send the mail to the sink.
					client.SettingsSetPollingInterVal(1, ApiKey);
					client.SettingsSetSmtpServerAddress("127.0.0.1", ApiKey);
					client.SettingsSetSmtpPort(smtp.Port, ApiKey);
					var cards = allCards(client);

					// Waits until every card has a stored LastCardError value, which shows it was
					// polled once. All cards are still green, so no error rows exist yet.
					WaitFor(() => cards.All(item => AttributeController.Load(AttributeName.LastCardError, item.ID, AttributeObjectType.BluCard) != ""));
					Assert.All(cards, item => Assert.Empty(client.ErrorGetAllBy(item, ApiKey)));

					// Turning system to amber makes every card report the high-temperature
					// warning. Each card's new error sends one mail, so the mail count reaches the
					// card count.
					card.ChangeStatus("<system>green</system>", "<system>amber</system>");
					WaitFor(() => cards.All(item => client.ErrorGetAllBy(item, ApiKey).Any()));
					Assert.All(cards, item => Assert.Equal("Card-Warning: High temperature. Fan was turned on. Led color amber", client.ErrorGetAllBy(item, ApiKey)[0].Message));
					WaitFor(() => smtp.Count == cards.Count);
				});
			}
		}

		[Fact]
		public void Notification_IsSentForANewErrorAtOnce_AndForTheSameOneOnlyAfterTheRemindTime()
		{
			var port = FreePort();
			using (var card = new CardStandIn(port))
			using (var smtp = new SmtpSink())
			{
				var bluCard = SaveCard(port);
				GlobalSettingsController.SmtpServer = "127.0.0.1";
				GlobalSettingsController.SmtpServerPort = smtp.Port;
				GlobalSettingsController.EMailSenderAddress = "server@mail.example";
				Action poll = () =>
				{
					// Each poll waits until LastStatusUpdateUtc moves past its previous value
					// before the test goes on.
					var before = BluCardController.GetByID(bluCard.ID).LastStatusUpdateUtc;
					new Worker().UpdateCardStatus(bluCard, null);
					WaitFor(() => BluCardController.GetByID(bluCard.ID).LastStatusUpdateUtc > before);
				};

				poll();
				// After a green poll, the stored value is 150 zeros: one flag for each possible
				// error, none of them set.
				Assert.Equal(new string('0', 150), AttributeController.Load(AttributeName.LastCardError, bluCard.ID, AttributeObjectType.BluCard));

				card.ChangeStatus("<system>green</system>", "<system>amber</system>");
				poll();
				// Two polls with the same amber error send only one mail, because the same error
				// is only sent again after the remind time.
				poll();
				Assert.Equal(1, smtp.Count);

				card.ChangeStatus("<system>amber</system>", "<system>flashing</system>");
				// Flashing is a different error, so it is mailed at once and the count becomes 2.
				poll();
				Assert.Equal(2, smtp.Count);
			}
		}
	}
}
