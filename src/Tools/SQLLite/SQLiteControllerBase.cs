/*
 * Manages the SQLite file settings.db beside the executing assembly. Initialize creates the file
 * if it is missing, then creates each table (Customers, BluBoxes, BluCards, Errors with its index,
 * Attributes) that sqlite_master does not list yet, so it can safely run on every start.
 * DeleteDataBase and CreateTestData serve test mode. CreateTestData reads each parent's ID after
 * saving it and uses that ID to link the child rows. Schema commands run inside lock blocks on the
 * protected static Lock string.
 */
using System;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using BluBoxControlServer.Business;
using BluBoxControlServer.Pocos;

namespace BluBoxControlServer.Tools.SQLLite
{
	public abstract class SQLiteControllerBase
	{
		/// <summary>
		/// The directory of the file behind this assembly's first module.
		/// </summary>
		private static readonly string applicationPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
		/// <summary>
		/// Monitor object used by the lock blocks in this class; being protected, derived
		/// controllers can lock on it too.
		/// </summary>
		protected static string Lock = "lock";
		protected static string connectionString
		{
			// Pooling reuses connections across the many short-lived connections opened here.
			// FailIfMissing=false lets opening create an absent file.
			get { return string.Format("Data Source={0};Pooling=true;FailIfMissing=false", databaseFilePath); }
		}

		protected static string databaseFilePath
		{
			get { return Path.Combine(applicationPath, "settings.db"); }
		}

		internal static void Initialize()
		{
			checkTablesCreated();
		}

		#region Create the database

		private static void checkTablesCreated()
		{
			// Creates an empty database file so the table checks below have something to open.
			if (!File.Exists(databaseFilePath))
			{
				Log.Instance.Info(string.Format("SQLiteControllerbase - Create Database at {0}", databaseFilePath));
				SQLiteConnection.CreateFile(databaseFilePath);
			}

			// Each table is checked separately, so a partly built schema gets only its missing
			// tables. Columns without a declared type rely on SQLite's dynamic typing.
			if (!doesTableExist("Customers"))
			{
				Log.Instance.Info("SQLiteControllerbase - Create Table [Customers].");

				lock (Lock)
				{
					using (var connection = new SQLiteConnection(connectionString))
					{
						using (var command = new SQLiteCommand(connection))
						{
							command.CommandText = @"CREATE TABLE Customers
								(
									ID INTEGER PRIMARY KEY ASC,
									Name,
									ContactPerson,
									Street,
									City,
									Zip,
									EMail,
									Phone,
									Mobil,
									Fax,
									Description
								)";

							connection.Open();
							command.ExecuteNonQuery();
						}
					}
				}
			}

			if (!doesTableExist("BluBoxes"))
			{
				Log.Instance.Info("SQLiteControllerbase - Create Table [BluBoxes].");

				lock (Lock)
				{
					using (var connection = new SQLiteConnection(connectionString))
					{
						using (var command = new SQLiteCommand(connection))
						{
							// Each box belongs to a customer through CustomerID.
							command.CommandText = @"CREATE TABLE BluBoxes
								(
									ID INTEGER PRIMARY KEY ASC,
									Name,
									ContactPerson,
									EMail,
									Address,
									CustomerID INTEGER,
									FOREIGN KEY(CustomerID) REFERENCES Customers(ID) ON UPDATE CASCADE ON DELETE CASCADE
								)";

							connection.Open();
							command.ExecuteNonQuery();
						}
					}
				}
			}

			if (!doesTableExist("BluCards"))
			{
				Log.Instance.Info("SQLiteControllerbase - Create Table [BluCards].");

				lock (Lock)
				{
					using (var connection = new SQLiteConnection(connectionString))
					{
						using (var command = new SQLiteCommand(connection))
						{
							// Each card belongs to a box through BluBoxID and stores its network
							// endpoint, SAM name and password alongside status fields.
							command.CommandText = @"CREATE TABLE BluCards
								(
									ID INTEGER PRIMARY KEY ASC,
									Name,
									IP,
									Port,
									SamName,
									Password,
									LastStatusUpdateUtc,
									BluBoxID,
									IsInRequestMode,
									StartRequestDateTimeUtc,
									FOREIGN KEY(BluBoxID) REFERENCES BluBoxes(ID) ON UPDATE CASCADE ON DELETE CASCADE
								)";

							connection.Open();
							command.ExecuteNonQuery();
						}
					}
				}
			}

			if (!doesTableExist("Errors"))
			{
				Log.Instance.Info("SQLiteControllerbase - Create Table [Errors].");

				lock (Lock)
				{
					using (var connection = new SQLiteConnection(connectionString))
					{
						using (var command = new SQLiteCommand(connection))
						{
							// An error row can point at a card, a box and a customer.
							command.CommandText = @"CREATE TABLE Errors
									(
										ID INTEGER PRIMARY KEY ASC,
										DateCreatedUtc,
										ErrorMessage,
										BluCardID,
										BluBoxID,
										CustomerID,
										FOREIGN KEY(BluCardID) REFERENCES BluCards(ID) ON UPDATE CASCADE ON DELETE CASCADE, 
										FOREIGN KEY(BluBoxID) REFERENCES BluBoxes(ID) ON UPDATE CASCADE ON DELETE CASCADE, 
										FOREIGN KEY(CustomerID) REFERENCES Customers(ID) ON UPDATE CASCADE ON DELETE CASCADE
									)";

							connection.Open();
							command.ExecuteNonQuery();
						}
					}

					// Created only together with the Errors table and within the same lock.
					// Ordering by BluCardID ascending and DateCreatedUtc descending matches
					// looking up a card's newest errors first.
					using (var connection = new SQLiteConnection(connectionString))
					{
						using (var command = new SQLiteCommand(connection))
						{
							command.CommandText = @"CREATE INDEX [IDX_ERRORS_date] ON [Errors](
										[BluCardID]  ASC,
										[DateCreatedUtc]  DESC)";

							connection.Open();
							command.ExecuteNonQuery();
						}
					}
				}
			}

			if (!doesTableExist("Attributes"))
			{
				Log.Instance.Info("SQLiteControllerbase - Create Table [Attributes].");

				lock (Lock)
				{
					using (var connection = new SQLiteConnection(connectionString))
					{
						using (var command = new SQLiteCommand(connection))
						{
							// Attributes has no foreign key; ObjectID together with ObjectType
							// identifies the owning row of any kind.
							command.CommandText = @"CREATE TABLE Attributes
									(
										ID INTEGER PRIMARY KEY ASC,
										Name,
										Value,
										ObjectID,
										ObjectType
									)";

							connection.Open();
							command.ExecuteNonQuery();
						}
					}
				}
			}
		}

		/// <summary>
		/// Opens its own connection under the lock and closes it once the check is done.
		/// </summary>
		private static bool doesTableExist(string tableName)
		{
			lock (Lock)
			{
				using (var connection = new SQLiteConnection(connectionString))
				{
					connection.Open();
					return doesTableExist(connection, tableName);
				}
			}
		}

		private static bool doesTableExist(SQLiteConnection connection, string tableName)
		{
			using (var command = new SQLiteCommand(connection))
			{
				// sqlite_master also lists indexes, views and triggers, so any object with this
				// name counts. HasRows is true on the first match.
				command.CommandText = "SELECT name FROM sqlite_master WHERE name=@name";
				command.Parameters.AddWithValue("@name", tableName);

				using (var reader = command.ExecuteReader())
				{
					return reader.HasRows;
				}
			}
		}

		#endregion

		#region Deletes the database.

		/// <summary>
		/// Retries immediately after each logged failure and returns only once the file no longer
		/// exists.
		/// </summary>
		internal static void DeleteDataBase()
		{
			while (File.Exists(databaseFilePath))
			{
				try
				{
					File.Delete(databaseFilePath);
				}
				catch (Exception e)
				{
					Log.Instance.ErrorException(string.Format("Error while deleting database file path '{0}'.", databaseFilePath), e);
				}
			}
		}

		#endregion

		#region Test

		/// <summary>
		/// Inserts customers first, then boxes, then cards, so each child can take its parent's ID.
		/// The second customer gets no boxes.
		/// </summary>
		internal static void CreateTestData()
		{
			var customer1 = new Customer
			{
				City = "Musterstadt",
				ContactPerson = "Max Mustermann",
				Description = "",
				EMail = "max@mail.example",
				Fax = "+49 (0) 00 00 / 0000-17",
				Mobil = "",
				Name = "Example Electronics GmbH & Co. KG",
				Phone = "+49 (0) 00 00 / 00 00-0",
				Street = "Beispielstraße 1",
				Zip = "12345"
			};

			CustomerController.Save(customer1);

			var customer2 = new Customer
			{
				City = "Beispielhausen",
				ContactPerson = "Erika Musterfrau",
				Description = "Entwickler",
				EMail = "max@mail.example",
				Fax = "000",
				Mobil = "111",
				Name = "Sample Software GmbH",
				Phone = "2222",
				Street = "Teststraße 2"
			};

			CustomerController.Save(customer2);

			var bluBox1 = new BluBox
			{
				Name = "Dach 2",
				Address = "Beispielstraße 1 12345 Musterstadt",
				ContactPerson = "Herr Muster",
				CustomerID = customer1.ID,
				EMail = "max@mail.example"
			};
			BluBoxController.Save(bluBox1);

			var bluBox2 = new BluBox
			{
				Name = "Dach 1",
				Address = "Beispielstraße 1 12345 Musterstadt",
				ContactPerson = "Herr Muster",
				CustomerID = customer1.ID,
				EMail = "max@mail.example"
			};
			BluBoxController.Save(bluBox2);

			// All test cards share this IP, which is null if the setting is absent, and differ by
			// port 8050 or 8060.
			var testBluCardIP = ConfigurationManager.AppSettings["TestBluCardIP"];
			var bluCard1InBluBox1 = new BluCard
			{
				IP = testBluCardIP,
				Port = "8050",
				Name = "BluCard 1 in Box 1",
				Password = string.Empty,
				SamName = string.Empty,
				BluBoxID = bluBox1.ID
			};
			BluCardController.Save(bluCard1InBluBox1);

			var bluCard2InBluBox1 = new BluCard
			{
				IP = testBluCardIP,
				Port = "8060",
				Name = "BluCard 2 in Box 1",
				Password = string.Empty,
				SamName = string.Empty,
				BluBoxID = bluBox1.ID
			};
			BluCardController.Save(bluCard2InBluBox1);

			var bluCard1InBluBox2 = new BluCard
			{
				IP = testBluCardIP,
				Port = "8050",
				Name = "BluCard 1 in Box 2",
				Password = string.Empty,
				SamName = string.Empty,
				BluBoxID = bluBox2.ID
			};
			BluCardController.Save(bluCard1InBluBox2);

			var bluCard2InBluBox2 = new BluCard
			{
				IP = testBluCardIP,
				Port = "8060",
				Name = "BluCard 2 in Box 2",
				Password = string.Empty,
				SamName = string.Empty,
				BluBoxID = bluBox2.ID
			};
			BluCardController.Save(bluCard2InBluBox2);

			var bluCard3InBluBox2 = new BluCard
			{
				IP = testBluCardIP,
				Port = "8050",
				Name = "BluCard 3 in Box 2",
				Password = string.Empty,
				SamName = string.Empty,
				BluBoxID = bluBox2.ID
			};
			BluCardController.Save(bluCard3InBluBox2);

			// Global settings are written through the controller's static properties rather than
			// as table rows here.
			GlobalSettingsController.PollIntervalSeconds = 20;
			GlobalSettingsController.BluBoxControlSamName = "admin";
			GlobalSettingsController.BluBoxControlPassword = string.Empty;
			GlobalSettingsController.SmtpServer = "smtp.example";
			GlobalSettingsController.EMailSenderAddress = "max@mail.example";
			GlobalSettingsController.EMailSenderName = "Max Mustermann";
		}

		#endregion
	}
}
