/*
 * Opens the program's WCF service host once for the test class through the EndpointHost fixture,
 * then drives every service operation through a client channel with the API key. Each test checks
 * what an operation stores and what it returns. EndpointHost initializes the SQLite database
 * before it opens the host, so the operations find their tables, and xUnit disposes the fixture
 * after the last test, which closes the host. All tests share one host and one database, so each
 * test creates its own customer, box and cards and asserts only on those. The settings test is the
 * exception: it deletes and recreates the database.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using BluBoxControlServer.Business;
using BluBoxControlServer.Pocos;
using BluBoxControlServer.Tools.SQLLite;
using Xunit;
using static BluBoxControlServer.Tests.TestSupport;

namespace BluBoxControlServer.Tests
{
	/// <summary>
	/// The endpoint opened from the program's configuration, as Processor opens it.
	/// </summary>
	public sealed class EndpointHost : IDisposable
	{
		/// <summary>
		/// No endpoint is added in code, so the host takes its address and binding from the running
		/// application's configuration file.
		/// </summary>
		private readonly ServiceHost _host = new ServiceHost(typeof(BluBoxWcfService));

		public EndpointHost()
		{
			// Initialize runs before Open so the database exists before the first request can
			// arrive.
			SQLiteControllerBase.Initialize();
			_host.Open();
		}

		public void Dispose()
		{
			_host.Close();
		}
	}

	/// <summary>
	/// Each job of the endpoint through a client channel.
	/// </summary>
	public class EndpointTests : IClassFixture<EndpointHost>
	{
		/// <summary>
		/// xUnit creates a new test-class instance for every test, so each test gets a fresh value
		/// from Client().
		/// </summary>
		private readonly IBluBoxWcfService _client = Client();

		private static Customer newCustomer(string name)
		{
			return new Customer { Name = name, City = "City", ContactPerson = "Person", Description = "", EMail = "c@mail.example", Fax = "", Mobil = "", Phone = "", Street = "Street 1", Zip = "12345" };
		}

		private BluBox saveBox(Customer customer)
		{
			// CustomerID ties the box to the customer, so the customer passed in must already
			// carry the ID the server returned when it was saved.
			return _client.BluBoxSave(new BluBox { Name = "Roof", Address = "Street 1", ContactPerson = "Person", EMail = "b@mail.example", CustomerID = customer.ID }, ApiKey);
		}

		private BluCard saveCard(BluBox box, int port)
		{
			// Port is a string on the card. The loopback IP is where CardStandIn listens in the
			// tests that need a live card.
			return _client.BluCardSave(new BluCard { Name = "Card", IP = "127.0.0.1", Port = port.ToString(), SamName = "", Password = "", BluBoxID = box.ID }, ApiKey);
		}

		[Fact]
		public void GetVersion_AnswersTheAssemblyVersion_AndAWrongKeyIsAFault()
		{
			Assert.Equal(typeof(BluBoxWcfService).Assembly.GetName().Version.ToString(), _client.GetVersion(ApiKey));
			// The wrong-key call goes through its own new channel, so the fault it raises cannot
			// affect _client.
			Assert.Throws<FaultException>(() => Client().GetVersion("WRONG_KEY"));
		}

		[Fact]
		public void Customers_AreSaved_Read_Listed_Updated_AndDeletedWithTheirBoxesAndCards()
		{
			var customer = _client.CustomerSave(newCustomer("ZZ Customer"), ApiKey);
			_client.CustomerSave(newCustomer("AA Customer"), ApiKey);
			var card = saveCard(saveBox(customer), 1);

			Assert.Equal("12345", _client.CustomerGetByID(customer.ID, ApiKey).Zip);
			var all = _client.CustomerGetAll(ApiKey);
			// ZZ is saved before AA, so the list matches its ordinally sorted copy only if the
			// server itself sorts by name. Names saved by other tests in this class are included
			// in the same check.
			Assert.Equal(all.Select(item => item.Name).OrderBy(name => name, StringComparer.Ordinal), all.Select(item => item.Name));
			Assert.Equal(1, all.Single(item => item.ID == customer.ID).ChildCount);

			customer.Name = "ZZ Customer renamed";
			_client.CustomerSave(customer, ApiKey);
			Assert.Equal("ZZ Customer renamed", _client.CustomerGetByID(customer.ID, ApiKey).Name);

			var id = customer.ID;
			// Deleting the customer also removes its box and card. The box lookup then gives null,
			// while the card lookup gives an empty card with ID 0 instead of null.
			_client.CustomerDelete(customer, ApiKey);
			Assert.DoesNotContain(_client.CustomerGetAll(ApiKey), item => item.ID == id);
			Assert.Null(_client.BluBoxGetByID(card.BluBoxID, ApiKey));
			Assert.Equal(0, _client.BluCardGetByID(card.ID, ApiKey).ID);
		}

		[Fact]
		public void Boxes_AreSaved_ListedWithTheirCardCount_Read_Updated_AndDeleted()
		{
			var customer = _client.CustomerSave(newCustomer("Box customer"), ApiKey);
			var box = saveBox(customer);
			saveCard(box, 1);
			saveCard(box, 2);

			// A box's ChildCount is its number of cards, so two saved cards give 2.
			Assert.Equal(2, _client.BluBoxGetAllByCustomer(customer, ApiKey).Single().ChildCount);
			Assert.Equal("Roof", _client.BluBoxGetByID(box.ID, ApiKey).Name);

			box.Name = "Cellar";
			_client.BluBoxSave(box, ApiKey);
			Assert.Equal("Cellar", _client.BluBoxGetByID(box.ID, ApiKey).Name);

			var id = box.ID;
			_client.BluBoxDelete(box, ApiKey);
			Assert.Null(_client.BluBoxGetByID(id, ApiKey));
			Assert.Empty(_client.BluBoxGetAllByCustomer(customer, ApiKey));
		}

		[Fact]
		public void Cards_AreSavedWithTheirErrorReadingDate_Listed_Read_Updated_AndDeleted()
		{
			var box = saveBox(_client.CustomerSave(newCustomer("Card customer"), ApiKey));
			var card = saveCard(box, 8050);

			// A freshly saved card already has an error-reading date later than DateTime.MinValue.
			Assert.NotEqual(DateTime.MinValue, _client.BluCardGetByID(card.ID, ApiKey).LastErrorReadDateUtc);
			Assert.Equal(card.ID, _client.BluCardGetAllByBluBox(box, ApiKey).Single().ID);

			card.Port = "8060";
			_client.BluCardSave(card, ApiKey);
			Assert.Equal("8060", _client.BluCardGetByID(card.ID, ApiKey).Port);

			var id = card.ID;
			_client.BluCardDelete(card, ApiKey);
			Assert.Empty(_client.BluCardGetAllByBluBox(box, ApiKey));
			Assert.Equal(0, _client.BluCardGetByID(id, ApiKey).ID);
		}

		[Fact]
		public void Errors_TheNewest50ComeFirst_AndTheReadingDatesMoveTheDatesOfTheLists()
		{
			var customer = _client.CustomerSave(newCustomer("Error customer"), ApiKey);
			var box = saveBox(customer);
			var card = saveCard(box, 1);
			var other = saveCard(box, 2);
			var start = DateTime.UtcNow.AddHours(-1);
			// Inserts 55 errors one second apart, oldest first. The list must contain only the
			// newest 50, from Error 54 down to Error 5, which is Range(5, 50) reversed.
			for (int i = 0; i < 55; i++)
			{
				InsertError(card, start.AddSeconds(i), "Error " + i);
			}

			var errors = _client.ErrorGetAllBy(card, ApiKey);
			Assert.Equal(Enumerable.Range(5, 50).Reverse().Select(i => "Error " + i), errors.Select(error => error.Message));

			var read = _client.BluBoxGetByID(box.ID, ApiKey).LastErrorReadDateUtc;
			// The pause of more than a second makes the date set next later than read, even at a
			// resolution of whole seconds.
			Thread.Sleep(1100);
			_client.SetErrorReadingDateUtc(card, ApiKey);
			Assert.True(_client.BluCardGetByID(card.ID, ApiKey).LastErrorReadDateUtc > read);
			// Only this card's date has moved forward, so the box's date now equals the other
			// card's older date. This shows that a box reports the earliest reading date among its
			// cards.
			Assert.Equal(_client.BluCardGetByID(other.ID, ApiKey).LastErrorReadDateUtc, _client.BluBoxGetByID(box.ID, ApiKey).LastErrorReadDateUtc);

			// Every card's date moves here, so both the box's date and the customer's date pass
			// read.
			_client.SetAllErrorReadingDateUtc(ApiKey);
			Assert.True(_client.BluBoxGetByID(box.ID, ApiKey).LastErrorReadDateUtc > read);
			Assert.True(_client.CustomerGetByID(customer.ID, ApiKey).LastErrorReadDateUtc > read);

			// Of reading dates in different years, the earliest is the box's and the customer's.
			var earliest = new DateTime(2025, 12, 20, 8, 0, 0);
			// The dates are written directly through AttributeController in the test process,
			// which works on the same database as the hosted service.
			AttributeController.SaveDateTimeUtc(AttributeName.LastCardErrorReadingDateUtc, earliest, card.ID, AttributeObjectType.BluCard);
			AttributeController.SaveDateTimeUtc(AttributeName.LastCardErrorReadingDateUtc, new DateTime(2026, 1, 5, 9, 0, 0), other.ID, AttributeObjectType.BluCard);
			Assert.Equal(earliest, _client.BluBoxGetByID(box.ID, ApiKey).LastErrorReadDateUtc);
			Assert.Equal(earliest, _client.CustomerGetByID(customer.ID, ApiKey).LastErrorReadDateUtc);
		}

		[Fact]
		public void Settings_AreReadBackAsSet_AndFallBackWhenUnset()
		{
			// Tests of one class run one after another in xUnit, so resetting the database cannot
			// remove rows while another test of this class is running. With nothing set, the
			// getters return their fallbacks: 20 for the polling interval, 10 for the backlog days
			// and false for SSL.
			ClearConnectionPool();
			SQLiteControllerBase.DeleteDataBase();
			SQLiteControllerBase.Initialize();

			Assert.Equal(20, _client.SettingsGetPollingInterval(ApiKey));
			Assert.Equal(10, _client.SettingsGetErrorBacklogDays(ApiKey));
			Assert.False(_client.SettingsGetSmtpUseSsl(ApiKey));

			_client.SettingsSetDefaultBluCardContactPerson("Person", ApiKey);
			_client.SettingsSetDefaultBluCardMail("card@mail.example", ApiKey);
			_client.SettingsSetPollingInterVal(30, ApiKey);
			_client.SettingsSetErrorBacklogDays(7, ApiKey);
			_client.SettingsSetBluBoxControlSamName("operator", ApiKey);
			_client.SettingsSetBluBoxControlPassword("secret", ApiKey);
			_client.SettingsSetSmtpServerAddress("127.0.0.1", ApiKey);
			_client.SettingsSetSmtpPort(2525, ApiKey);
			_client.SettingsSetSmtpUserName("mailer", ApiKey);
			_client.SettingsSetSmtpPassword("mailpass", ApiKey);
			_client.SettingsSetSmtpUseSsl(true, ApiKey);
			_client.SettingsSetEMailSenderAddress("server@mail.example", ApiKey);
			_client.SettingsSetEMailSenderName("Server", ApiKey);

			Assert.Equal("Person", _client.SettingsGetDefaultBluCardContactPerson(ApiKey));
			Assert.Equal("card@mail.example", _client.SettingsGetDefaultBluCardMail(ApiKey));
			Assert.Equal(30, _client.SettingsGetPollingInterval(ApiKey));
			Assert.Equal(7, _client.SettingsGetErrorBacklogDays(ApiKey));
			Assert.Equal("operator", _client.SettingGetBluBoxControlSamName(ApiKey));
			Assert.Equal("secret", _client.SettingGetBluBoxControlPassword(ApiKey));
			Assert.Equal("127.0.0.1", _client.SettingsGetSmtpServerAddress(ApiKey));
			Assert.Equal(2525, _client.SettingsGetSmtpPort(ApiKey));
			Assert.Equal("mailer", _client.SettingsGetSmtpUserName(ApiKey));
			Assert.Equal("mailpass", _client.SettingsGetSmtpPassword(ApiKey));
			Assert.True(_client.SettingsGetSmtpUseSsl(ApiKey));
			Assert.Equal("server@mail.example", _client.SettingsGetEMailSenderAddress(ApiKey));
			Assert.Equal("Server", _client.SettingsGetEMailSenderName(ApiKey));
		}

		[Fact]
		public void Login_OutsideTestMode_NeedsTheStoredNameAndPassword()
		{
			// The name and password are stored first because, outside test mode, Login is checked
			// against them. A wrong name or a wrong password each gives false.
			_client.SettingsSetBluBoxControlSamName("operator", ApiKey);
			_client.SettingsSetBluBoxControlPassword("secret", ApiKey);

			// IsInTestMode is false only until the block ends and the returned object is disposed.
			using (SetAppSetting("IsInTestMode", "false"))
			{
				Assert.True(_client.Login("operator", "secret", ApiKey));
				Assert.False(_client.Login("admin", "secret", ApiKey));
				Assert.False(_client.Login("operator", "password", ApiKey));
			}
		}

		[Fact]
		public void GetStatus_ReadsTheCard_WithItsSblValues()
		{
			using (new CardStandIn(8050))
			{
				var status = _client.GetStatus(saveCard(saveBox(_client.CustomerSave(newCustomer("Status customer"), ApiKey)), 8050), ApiKey);

				Assert.False(status.HasError);
				Assert.Equal(new[] { "Transcoder", "Transcoder" }, status.BluChannels.Select(channel => channel.OutputMode));
				Assert.Equal(new[] { "256", "64" }, status.BluChannels.Select(channel => channel.OutputQamConstellation));
			}
		}

		[Fact]
		public void CheckConnection_AnswersSuccessForACardEachTime_AndTheErrorForAClosedPort()
		{
			var closedPort = FreePort();
			using (new CardStandIn(8050))
			{
				// More checks than the two connections a host gets at once.
				for (int i = 0; i < 3; i++)
				{
					Assert.Equal("Connection to the BluCard 127.0.0.1:8050 successfully.", _client.BluCardCheckConnection("127.0.0.1", 8050, "", "", ApiKey));
				}
				// FreePort gives a port where nothing listens, so the connection is refused and
				// the answer names the ConnectFailure status.
				Assert.Contains("ConnectFailure", _client.BluCardCheckConnection("127.0.0.1", closedPort, "", "", ApiKey));
			}
		}

		[Fact]
		public void ErrorReset_CompletesForACard_AndIsAFaultWithoutTheSerialNumber()
		{
			var box = saveBox(_client.CustomerSave(newCustomer("Reset customer"), ApiKey));
			using (new CardStandIn(8050))
			{
				_client.ErrorReset(saveCard(box, 8050), ApiKey);
				Assert.Throws<FaultException>(() => Client().ErrorReset(saveCard(box, FreePort()), ApiKey));
			}
		}
	}
}
