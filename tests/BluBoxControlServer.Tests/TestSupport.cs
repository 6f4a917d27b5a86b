using System;
using System.Configuration;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using BluBoxControlServer.App;
using BluBoxControlServer.Business;
using BluBoxControlServer.Pocos;
using BluBoxControlServer.Tools.SQLLite;
using Xunit;

// The tests share one settings.db, one endpoint address and the card ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BluBoxControlServer.Tests
{
	internal static class TestSupport
	{
		public const string ApiKey = "YOUR_API_KEY";

		/// <summary>
		/// The endpoint address of App.config, which is also the configuration of the tests.
		/// </summary>
		public const string EndpointAddress = "http://127.0.0.1:8732/BluBoxControlServer/";

		public static IBluBoxWcfService Client()
		{
			return new ChannelFactory<IBluBoxWcfService>(new BasicHttpBinding(), new EndpointAddress(EndpointAddress)).CreateChannel();
		}

		public static bool EndpointAnswers()
		{
			try
			{
				return Client().GetVersion(ApiKey) != null;
			}
			catch (Exception)
			{
				// Refused, or cut off while the endpoint closes.
				return false;
			}
		}

		public static void WaitFor(Func<bool> condition, int seconds = 30)
		{
			var end = DateTime.UtcNow.AddSeconds(seconds);
			while (!condition())
			{
				Assert.True(DateTime.UtcNow < end, "Waited in vain.");
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Test mode deletes settings.db; a pooled connection of an earlier test would still
		/// write to the deleted file.
		/// </summary>
		public static void ClearConnectionPool()
		{
			SQLiteConnection.ClearAllPools();
		}

		/// <summary>
		/// Runs Processor in the console mode, one second between its rounds, until the action is
		/// done, then cancels it.
		/// </summary>
		public static void RunProcessor(Action<IBluBoxWcfService> whileRunning)
		{
			ClearConnectionPool();
			// Each worker blocks a pool thread on its card's answer, which mono's WebRequest also
			// awaits on a pool thread; the test host's pool starts with one thread a core.
			ThreadPool.SetMinThreads(64, 64);
			var cancel = false;
			var interval = SetAppSetting("mainLoopPollInterval", "00:00:01");
			var processing = Task.Run(() => new Processor().Process(false, () => cancel));
			try
			{
				WaitFor(() => EndpointAnswers() || processing.IsCompleted);
				whileRunning(Client());
			}
			finally
			{
				cancel = true;
				Assert.True(processing.Wait(TimeSpan.FromSeconds(30)));
				interval.Dispose();
			}
		}

		/// <summary>
		/// Changes a setting of the loaded configuration until disposed. Mono keeps it in its
		/// ClientConfigurationSystem and builds ConfigurationManager.AppSettings from it anew.
		/// </summary>
		public static IDisposable SetAppSetting(string key, string value)
		{
			var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			var configuration = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
			var setting = configuration.AppSettings.Settings[key];
			var old = setting.Value;
			setting.Value = value;
			return new Undo(() => setting.Value = old);
		}

		/// <summary>
		/// Saves a customer with one box and one card at 127.0.0.1 and the given port.
		/// </summary>
		public static BluCard SaveCard(int port)
		{
			SQLiteControllerBase.Initialize();
			var customer = new Customer { Name = "Customer", City = "", ContactPerson = "", Description = "", EMail = "", Fax = "", Mobil = "", Phone = "", Street = "", Zip = "" };
			CustomerController.Save(customer);
			var box = new BluBox { Name = "Box", Address = "", ContactPerson = "", EMail = "box@mail.example", CustomerID = customer.ID };
			BluBoxController.Save(box);
			var card = new BluCard { Name = "Card", IP = "127.0.0.1", Port = port.ToString(), SamName = "", Password = "", BluBoxID = box.ID };
			BluCardController.Save(card);
			return card;
		}

		public static void InsertError(BluCard card, DateTime dateCreatedUtc, string message)
		{
			var database = Path.Combine(Path.GetDirectoryName(typeof(SQLiteControllerBase).Assembly.Location), "settings.db");
			Query(database, "INSERT INTO Errors (DateCreatedUtc, ErrorMessage, BluCardID) VALUES (@p0, @p1, @p2)", dateCreatedUtc, message, card.ID);
		}

		public static string Query(string database, string sql, params object[] values)
		{
			using (var connection = new SQLiteConnection(string.Format("Data Source={0}", database)))
			using (var command = new SQLiteCommand(sql, connection))
			{
				for (int i = 0; i < values.Length; i++)
				{
					command.Parameters.AddWithValue("@p" + i, values[i]);
				}
				connection.Open();
				return Convert.ToString(command.ExecuteScalar());
			}
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static string NewFolder()
		{
			var folder = Path.Combine(Path.GetTempPath(), "bbcs-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		private class Undo : IDisposable
		{
			private readonly Action _undo;

			public Undo(Action undo)
			{
				_undo = undo;
			}

			public void Dispose()
			{
				_undo();
			}
		}
	}

	/// <summary>
	/// The card stand-in, run as its own program on the given ports, serving a copy of its
	/// example folder.
	/// </summary>
	internal sealed class CardStandIn : IDisposable
	{
		private readonly Process _process;

		public CardStandIn(params int[] ports)
		{
			Folder = TestSupport.NewFolder();
			var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
			foreach (var file in Directory.GetFiles(Path.Combine(baseDirectory, "card")))
			{
				File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
			}
			var arguments = string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(baseDirectory, "BluCardStandIn.exe"), Folder, string.Join(" ", ports));
			_process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
			// It writes its first line once it listens.
			_process.StandardOutput.ReadLine();
		}

		public string Folder { get; private set; }

		public void ChangeStatus(string oldText, string newText)
		{
			var path = Path.Combine(Folder, "status.xml");
			File.WriteAllText(path, File.ReadAllText(path).Replace(oldText, newText));
		}

		public void Dispose()
		{
			_process.Kill();
			_process.WaitForExit();
			Directory.Delete(Folder, true);
		}
	}

	/// <summary>
	/// Takes SMTP mails on 127.0.0.1 and counts them.
	/// </summary>
	internal sealed class SmtpSink : IDisposable
	{
		private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
		private int _count;

		public SmtpSink()
		{
			_listener.Start();
			new Thread(serve) { IsBackground = true }.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
		}

		public int Count
		{
			get { return Volatile.Read(ref _count); }
		}

		private void serve()
		{
			try
			{
				while (true)
				{
					using (var client = _listener.AcceptTcpClient())
					using (var reader = new StreamReader(client.GetStream()))
					using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
					{
						writer.WriteLine("220 sink");
						string line;
						var inData = false;
						while ((line = reader.ReadLine()) != null)
						{
							if (inData && line == ".")
							{
								inData = false;
								Interlocked.Increment(ref _count);
								writer.WriteLine("250 OK");
							}
							else if (!inData)
							{
								inData = line == "DATA";
								writer.WriteLine(inData ? "354 Go on" : line == "QUIT" ? "221 Bye" : "250 OK");
							}
						}
					}
				}
			}
			catch (Exception)
			{
				// The listener was stopped.
			}
		}

		public void Dispose()
		{
			_listener.Stop();
		}
	}
}
