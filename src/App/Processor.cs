/*
 * Runs the server's main work. When the IsInTestMode setting is true, it first rebuilds the SQLite
 * database with test data. It then opens a WCF host for BluBoxWcfService and repeatedly has a new
 * Worker update each card from BluCardController.GetAllForStatusUpdate, sleeping between passes.
 * Cancellation is polled through the delegate before each pass and each card. It surfaces as
 * StopProcessingException, which ends the loop, and the host is closed in the finally block.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.Threading;
using BluBoxControlServer.Business;
using BluBoxControlServer.Pocos;
using BluBoxControlServer.Tools;
using BluBoxControlServer.Tools.SQLLite;

namespace BluBoxControlServer.App
{
	internal class Processor
	{
		public void Process(
			bool isService,
			WantCancelDelegate wantCancel)
		{
			Log.Instance.Debug("Starting Processor.Process().");

			// A missing or blank setting skips test mode, while a non-boolean value makes
			// Convert.ToBoolean throw.
			if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["IsInTestMode"])
			    && Convert.ToBoolean(ConfigurationManager.AppSettings["IsInTestMode"]))
			{
				SQLiteControllerBase.DeleteDataBase();
				SQLiteControllerBase.Initialize();
				SQLiteControllerBase.CreateTestData();
				Test();
			}

			// In test mode this runs a second time, which only creates tables that are still
			// missing.
			SQLiteControllerBase.Initialize();

			using (var serviceHost = new ServiceHost(typeof (BluBoxWcfService)))
			{
				serviceHost.Open();
				try
				{
					while (true)
					{
						checkThrowCancel(wantCancel);

						var cards = BluCardController.GetAllForStatusUpdate();
						var j = 0;
						foreach (var card in cards)
						{
							checkThrowCancel(wantCancel);

							Log.Instance.Info(string.Format("{0}/{1} - Checking card with ID: {2} and ip: {3} in progress...", j + 1, cards.Count, card.ID, card.IP));
							var worker = new Worker();
							worker.UpdateCardStatus(card, wantCancel);
							Log.Instance.Info(string.Format("Checking card with id: {0} and ip: {1} status updated.", card.ID, card.IP));
							j++;
						}

						// A missing, unparseable or non-positive interval falls back to 60 seconds
						// as a service and 5 seconds otherwise.
						var timeSpan = mainLoopPollInterval;
						if (isService
						    && timeSpan <= TimeSpan.Zero)
						{
							timeSpan = TimeSpan.FromSeconds(60);
						}
						else if (!isService
						         && timeSpan <= TimeSpan.Zero)
						{
							timeSpan = TimeSpan.FromSeconds(5);
						}

						if (timeSpan > TimeSpan.Zero)
						{
							Thread.Sleep(timeSpan);
						}
						else
						{
							Log.Instance.Info("No loop interval specified in application configuration file. Finished.");
							break;
						}
					}
				}
				catch (StopProcessingException)
				{
					Log.Instance.Info("Wanted to cancel. Exiting.");
				}
				finally
				{
					serviceHost.Close();
				}
			}

			Log.Instance.Debug("Finished Processor.Process().");
		}

		private static void Test()
		{
		}

		/// <summary>
		/// A null delegate means cancellation is never requested.
		/// </summary>
		private static void checkThrowCancel(WantCancelDelegate wantCancel)
		{
			if (wantCancel != null
			    && wantCancel())
			{
				Log.Instance.Info("Wanted to cancel. Exiting.");

				throw new StopProcessingException();
			}
		}

		/// <summary>
		/// Read in TimeSpan format, so "00:00:30" yields 30 seconds; anything unparseable yields
		/// TimeSpan.Zero.
		/// </summary>
		private static TimeSpan mainLoopPollInterval
		{
			get
			{
				var loop = ConfigurationManager.AppSettings["mainLoopPollInterval"];
				TimeSpan timeSpan;
				if (TimeSpan.TryParse(loop, out timeSpan))
				{
					return timeSpan;
				}

				return TimeSpan.Zero;
			}
		}
	}
}
