using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using BluBoxControlServer.Pocos;
using BluBoxControlServer.Tools;
using BluBoxControlServer.Tools.SQLLite;

namespace BluBoxControlServer.Business
{
	/// <summary>
	/// This class holds BluCard storage in SQLite and the HTTP calls to the cards. Every database
	/// access takes SQLiteControllerBase.Lock and opens a new connection.
	/// </summary>
	public class BluCardController : SQLiteControllerBase
	{
		#region fields

		/// <summary>
		/// Url to get statusses from BluCard
		/// </summary>
		private const string UrlStatus = "/cgi-bin/xload.cgi?L=status.xml";

		/// <summary>
		/// Its content is fetched by GetCardHash and hashed for the firmware check.
		/// </summary>
		private const string UrlHash = "/bilder2/spaunlogo_b.gif";
		
		private const string UrlSblData = "/cgi-bin/xload.cgi?L=sbl_data.xml";

		/// <summary>
		/// Url to reset the card with the hash as serialnumber
		/// </summary>
		private const string UrlBoxReset = "/cgi-bin/xload.cgi?R={SerialNumber}";

		/// <summary>
		/// Url to read the serialnumber of the box
		/// </summary>
		private const string UrlBoxSerialNumber = "/cgi-bin/xload.cgi?F=serial";

		#endregion fields

		#region constructors

		/// <summary>
		/// Default constructor
		/// </summary>
		private BluCardController()
		{
		}

		#endregion constructors

		#region methods

		#region public methods

		/// <summary>
		/// Saves a BluCard to the database.
		/// </summary>
		/// <param name="bluCard">Card of a BluBox to be saved.</param>
		/// <returns>Id to the saved entry.</returns>
		public static long Save(BluCard bluCard)
		{
			// An ID of 0 marks a card that is not yet stored. A newly inserted card also gets its
			// error reading date set to now, so LoadBluCard finds that attribute for it.
			if (bluCard.ID == 0)
			{
				long newID = Insert(bluCard);
				AttributeController.SaveDateTimeUtc(AttributeName.LastCardErrorReadingDateUtc, DateTime.UtcNow, newID, AttributeObjectType.BluCard);
				return newID;
			}
			else
			{
				return Update(bluCard);
			}
		}

		/// <summary>
		/// Deletes a BluCard from the database.
		/// </summary>
		/// <param name="bluCard">BluCard to be deleted.</param>
		/// <returns>Id of the BluCard after deletion.</returns>
		public static long Delete(BluCard bluCard)
		{
			lock (SQLiteControllerBase.Lock)
			{
				using (var connection = new SQLiteConnection(connectionString))
				using (var command = new SQLiteCommand(connection) { CommandText = @"PRAGMA foreign_keys = ON; DELETE FROM BluCards WHERE ID = @ID" })
				{
					command.Parameters.Add(new SQLiteParameter("@ID", bluCard.ID));
					connection.Open();
					command.ExecuteNonQuery();
					// The ID is reset to 0, so saving the same object again inserts a new row.
					bluCard.ID = 0;
					return bluCard.ID;
				}
			}
		}

		/// <summary>
		/// Gets all BluCards that not have been updated within the pol intervall, and 
		/// are not in request mode.
		/// </summary>
		/// <returns>All matching entries in table BluCards.</returns>
		public static List<BluCard> GetAllForStatusUpdate()
		{
			lock (SQLiteControllerBase.Lock)
			{
				using (var connection = new SQLiteConnection(connectionString))
				using (var command = new SQLiteCommand(connection)
				{
					CommandText = @"SELECT BluCards.*, 
								(SELECT MAX(DateCreatedUtc) FROM Errors WHERE BluCardID = BluCards.ID) AS LastErrorDateUtc
								FROM BluCards 
								WHERE LastStatusUpdateUtc < @LastStatusUpdateUtc 
									AND ((IsInRequestMode is Null or IsInRequestMode = 0)
										OR StartRequestDateTimeUtc < @StartRequestDateTimeUtc)"
				})
				{
					command.Parameters.Add(new SQLiteParameter("@LastStatusUpdateUtc", DateTime.UtcNow.AddSeconds(-GlobalSettingsController.PollIntervalSeconds)));
					// Request mode counts as stale only after twice the poll interval.
					command.Parameters.Add(new SQLiteParameter("@StartRequestDateTimeUtc", DateTime.UtcNow.AddSeconds(-GlobalSettingsController.PollIntervalSeconds*2)));
					connection.Open();
					using (SQLiteDataReader reader = command.ExecuteReader())
					{
						return LoadTable(reader);
					}
				}
			}
		}

		/// <summary>
		/// Gets all BluCards.
		/// </summary>
		/// <returns>All entries in table BluCards.</returns>
		public static List<BluCard> GetAll()
		{
			lock (SQLiteControllerBase.Lock)
			{
				using (var connection = new SQLiteConnection(connectionString))
				using (var command = new SQLiteCommand(connection) { CommandText = @"SELECT BluCards.*, 
							(SELECT MAX(DateCreatedUtc) FROM Errors WHERE BluCardID = BluCards.ID) AS LastErrorDateUtc 
							FROM BluCards" })
				{
					connection.Open();
					using (SQLiteDataReader reader = command.ExecuteReader())
					{
						return LoadTable(reader);
					}
				}
			}
		}

		/// <summary>
		/// Sets the IsInRequestMode to true,
		///		and initilizes StartRequestDateTimeUtc.
		/// </summary>
		/// <param name="bluCard">BluCard to be saved.</param>
		public static void SetRequestModeOn(BluCard bluCard)
		{
			// This time is set only on the object in memory. The database gets it as
			// StartRequestDateTimeUtc, while its LastStatusUpdateUtc column is left as it was.
			bluCard.LastStatusUpdateUtc = DateTime.UtcNow;

			lock (SQLiteControllerBase.Lock)
			{
				using (var connection = new SQLiteConnection(connectionString))
				using (var command = new SQLiteCommand(connection) 
				{ 
					CommandText = @"PRAGMA foreign_keys = ON; UPDATE BluCards SET 
								IsInRequestMode = @IsInRequestMode, 
								StartRequestDateTimeUtc = @StartRequestDateTimeUtc 
							WHERE ID = @ID" 
				})
				{
					command.Parameters.Add(new SQLiteParameter("@ID", bluCard.ID));
					command.Parameters.Add(new SQLiteParameter("@IsInRequestMode", true));
					command.Parameters.Add(new SQLiteParameter("@StartRequestDateTimeUtc", bluCard.LastStatusUpdateUtc));
					connection.Open();
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Clones the BluCard.
		/// </summary>
		/// <param name="bluCard">BluCard to be cloned.</param>
		/// <returns>Cloned instance.</returns>
		public static BluCard Clone(BluCard bluCard)
		{
			// Only the fields listed here are copied.
			return new BluCard 
			{ 
				ID = bluCard.ID, 
				BluBoxID = bluCard.BluBoxID,
				IP = bluCard.IP,
				LastErrorDateUtc = bluCard.LastErrorDateUtc,
				LastErrorReadDateUtc = bluCard.LastErrorReadDateUtc,
				LastStatusUpdateUtc = bluCard.LastStatusUpdateUtc,
				Name = bluCard.Name,
				Password = bluCard.Password,
				Port = bluCard.Port,
				SamName = bluCard.SamName
			};
		}

		/// <summary>
		/// Sets the IsInRequestMode to false.
		/// </summary>
		/// <param name="bluCard">BluCard to be saved.</param>
		public static void SetRequestModeOff(BluCard bluCard)
		{
			lock (SQLiteControllerBase.Lock)
			{
				using (var connection = new SQLiteConnection(connectionString))
				using (var command = new SQLiteCommand(connection) { CommandText = @"PRAGMA foreign_keys = ON; UPDATE BluCards SET IsInRequestMode = @IsInRequestMode WHERE ID = @ID" })
				{
					command.Parameters.Add(new SQLiteParameter("@ID", bluCard.ID));
					command.Parameters.Add(new SQLiteParameter("@IsInRequestMode", false));
					connection.Open();
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Update the LastStatusUpdateUtc.
		/// </summary>
		/// <param name="bluCard">BluCard to be saved.</param>
		public static void UpdateLastStatusUpdateTime(BluCard bluCard)
		{
			lock (SQLiteControllerBase.Lock)
			{
				using (var connection = new SQLiteConnection(connectionString))
				using (var command = new SQLiteCommand(connection) { CommandText = @"PRAGMA foreign_keys = ON; UPDATE BluCards SET 
								LastStatusUpdateUtc = @LastStatusUpdateUtc 
							WHERE ID = @ID" })
				{
					command.Parameters.Add(new SQLiteParameter("@ID", bluCard.ID));
					command.Parameters.Add(new SQLiteParameter("@LastStatusUpdateUtc", DateTime.UtcNow));
					connection.Open();
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Reads the BluCards current status.
		/// </summary>
		/// <param name="bluCard">BluCard to get the status from.</param>
		/// <returns>BluCardStatus.</returns>
		public static BluCardStatus GetStatus(BluCard bluCard)
		{
			string errorMessage;
			// Status is read before the SBL data, and each read runs the firmware check. With a 30
			// s timeout on each request, one call can take up to about 90 s when the hash is not
			// yet stored.
			var status = getCardStatus(bluCard, out errorMessage);
			// The error is reported when the body is blank or when a message was set, even if some
			// body was returned.
			if (string.IsNullOrWhiteSpace(status) || !string.IsNullOrWhiteSpace(errorMessage))
			{
				return new BluCardStatus(bluCard)
				{
					HasError = true,
					ErrorDescription = errorMessage,
					ErrorType = BluCardStatusError.Transport
				};
			}

			var data = getCardSblData(bluCard, out errorMessage);
			if (string.IsNullOrWhiteSpace(data) || !string.IsNullOrWhiteSpace(errorMessage))
			{
				return new BluCardStatus(bluCard)
				{
					HasError = true,
					ErrorDescription = errorMessage,
					ErrorType = BluCardStatusError.Transport
				};
			}
			
			// Parsing is reached only when both documents were read without an error message.
			return BluCardXmlController.ParseXmlToBluCardStatus(bluCard, status, data);
		}

		/// <summary>
		/// Sets a attribute to a BluCard
		/// </summary>
		/// <param name="bluCard">BluCard to set the attribute to.</param>
		/// <param name="value">Value to be saved</param>
		/// <param name="key">key of the attribute</param>
		public static void SetAttribute(BluCard bluCard, string value, BluCardAttributeKeys key)
		{
		}

		#endregion public methods

		#region private methods

		#region private static methods

		/// <summary>
		/// Load entitys.
		/// </summary>
		/// <param name="reader">Reader of a query.</param>
		/// <returns>All entitys from query.</returns>
		private static List<BluCard> LoadTable(SQLiteDataReader reader)
		{
			var bluCards = new List<BluCard>();
			// With no rows the result is an empty list, never null.
			if (reader.HasRows)
			{
				while (reader.Read())
				{
					bluCards.Add(LoadBluCard(reader));
				}
			}
			return bluCards;
		}

		/// <summary>
		/// Loads one entity.
		/// </summary>
		/// <param name="reader">Reader of a query.</param>
		/// <returns>BluCard.</returns>
		private static BluCard LoadBluCard(SQLiteDataReader reader)
		{
			var bluCard = new BluCard
			{
				ID = reader.GetInt64(reader.GetOrdinal("ID")),
				BluBoxID = reader.GetInt64(reader.GetOrdinal("BluBoxID")),
				IP = reader.GetString(reader.GetOrdinal("IP")),
				LastStatusUpdateUtc = reader.GetDateTime(reader.GetOrdinal("LastStatusUpdateUtc")),
				Name = reader.GetString(reader.GetOrdinal("Name")),
				Password = reader.GetString(reader.GetOrdinal("Password")),
				Port = reader.GetString(reader.GetOrdinal("Port")),
				SamName = reader.GetString(reader.GetOrdinal("SamName")),
				LastErrorDateUtc = reader.GetValue(reader.GetOrdinal("LastErrorDateUtc")) == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader.GetValue(reader.GetOrdinal("LastErrorDateUtc"))),
				LastErrorReadDateUtc = AttributeController.LoadDateTimeUtc(AttributeName.LastCardErrorReadingDateUtc, reader.GetInt64(reader.GetOrdinal("ID")), AttributeObjectType.BluCard)
			};
			return bluCard;
		}
		
		/// <summary>
		/// Updates the BluCard.
		/// </summary>
		/// <param name="bluCard">BluCard to be saved.</param>
		/// <returns>Id of the BluCard.</returns>
		private static long Update(BluCard bluCard)
		{
			lock (SQLiteControllerBase.Lock)
			{
				using (var connection = new SQLiteConnection(connectionString))
				using (var command = new SQLiteCommand(connection) 
				{
					CommandText = @"PRAGMA foreign_keys = ON; UPDATE BluCards SET
									Name = @Name, 
									IP = @IP, 
									SamName = @SamName, 
									Password = @Password, 
									BluBoxID = @BluBoxID,
									Port = @Port
								WHERE ID = @ID" 
				})
				{
					command.Parameters.Add(new SQLiteParameter("@ID", bluCard.ID));
					command.Parameters.Add(new SQLiteParameter("@Name", bluCard.Name));
					command.Parameters.Add(new SQLiteParameter("@IP", bluCard.IP));
					command.Parameters.Add(new SQLiteParameter("@SamName", bluCard.SamName));
					command.Parameters.Add(new SQLiteParameter("@Password", bluCard.Password));
					command.Parameters.Add(new SQLiteParameter("@BluBoxID", bluCard.BluBoxID));
					command.Parameters.Add(new SQLiteParameter("@Port", bluCard.Port));

					connection.Open();
					command.ExecuteNonQuery();
					return bluCard.ID;
				}
			}
		}

		/// <summary>
		/// Inserts a new BluCard.
		/// </summary>
		/// <param name="bluCard">BluCard that should be inserted into the table.</param>
		/// <returns>ID of the BluCard.</returns>
		private static long Insert(BluCard bluCard)
		{
			lock (SQLiteControllerBase.Lock)
			{
				using (var connection = new SQLiteConnection(connectionString))
				using (var command = new SQLiteCommand(connection) 
				{ 
					CommandText = @"PRAGMA foreign_keys = ON; INSERT INTO BluCards (
									Name, IP, Port, SamName, Password, BluBoxID, LastStatusUpdateUtc ) 
								VALUES (
									@Name, @IP, @Port, @SamName, @Password, @BluBoxID, @LastStatusUpdateUtc )" 
				})
				{
					command.Parameters.Add(new SQLiteParameter("@Name") { Value = bluCard.Name });
					command.Parameters.Add(new SQLiteParameter("@IP") { Value = bluCard.IP });
					command.Parameters.Add(new SQLiteParameter("@Port") { Value = bluCard.Port });
					command.Parameters.Add(new SQLiteParameter("@SamName") { Value = bluCard.SamName });
					command.Parameters.Add(new SQLiteParameter("@Password") { Value = bluCard.Password });
					command.Parameters.Add(new SQLiteParameter("@BluBoxID") { Value = bluCard.BluBoxID });
					// A new card gets the current time as its last update, so
					// GetAllForStatusUpdate skips it until one poll interval has passed.
					command.Parameters.Add(new SQLiteParameter("@LastStatusUpdateUtc") { Value = DateTime.UtcNow });

					// last_insert_rowid() is per connection, so it has to run on the same
					// connection and after the insert.
					using (SQLiteCommand commandId = new SQLiteCommand(connection) { CommandText = "SELECT last_insert_rowid()" })
					{
						connection.Open();
						command.ExecuteNonQuery();
						bluCard.ID = Convert.ToInt32(commandId.ExecuteScalar());
						return bluCard.ID;
					}
				}
			}
		}

		/// <summary>
		/// Gets the SblData of the card as XML.
		/// </summary>
		/// <returns>SblData as string.</returns>
		private static string getCardSblData(BluCard bluCard, out string errorMessage)
		{
			if (!checkGetHash(bluCard))
			{
				errorMessage = "Invalid firmware.";
				return string.Empty;
			}
			
			string baseUrl = string.Format("http://{0}:{1}{2}", bluCard.IP, bluCard.Port, UrlSblData);

			string sblData = string.Empty;

			WebRequest request = WebRequest.Create(baseUrl);
			// The timeout is 30000 ms, which is 30 seconds.
			request.Timeout = 30000;

			try
			{
				WebResponse response = request.GetResponse();
				Stream data = response.GetResponseStream();
				if (data != null)
				{
					using (StreamReader reader = new StreamReader(data))
					{
						sblData = reader.ReadToEnd();
					}
				}
			}
			catch (WebException webException)
			{
				// Only a 403 response gets its own "locked" message. Any other HTTP error status
				// is reported with the exception's message, as a transport failure is.
				if (webException.Status == WebExceptionStatus.ProtocolError && webException.Response != null)
				{
					using (var resp = (HttpWebResponse)webException.Response)
					{
						if (resp.StatusCode == HttpStatusCode.Forbidden)
						{
							handleException(bluCard, webException);
							errorMessage = "The card is currently locked by user.";
							return string.Empty;
						}
					}
				}

				errorMessage = handleException(bluCard, webException);
				return string.Empty;
			}
			catch (IOException ioException)
			{
				errorMessage = handleException(bluCard, ioException);
				return string.Empty;
			}

			errorMessage = string.Empty;
			return sblData;
		}

		/// <summary>
		/// Gets the status of the card as XML.
		/// </summary>
		/// <returns>Status as string.</returns>
		private static string getCardStatus(BluCard bluCard, out string errorMessage)
		{
			if (!checkGetHash(bluCard))
			{
				errorMessage = "Invalid firmware.";
				return string.Empty;
			}
			
			string baseUrl = string.Format("http://{0}:{1}{2}", bluCard.IP, bluCard.Port, UrlStatus);

			string status = string.Empty;

			WebRequest request = WebRequest.Create(baseUrl);
			request.Timeout = 30000;

			try
			{
				WebResponse response = request.GetResponse();
				Stream data = response.GetResponseStream();
				if (data != null)
				{
					using (StreamReader reader = new StreamReader(data))
					{
						status = reader.ReadToEnd();
					}
				}
			}
			catch (WebException webException)
			{
				// Only a 403 response gets its own "locked" message. Any other HTTP error status
				// is reported with the exception's message, as a transport failure is.
				if (webException.Status == WebExceptionStatus.ProtocolError && webException.Response != null)
				{
					using (var resp = (HttpWebResponse)webException.Response)
					{
						if (resp.StatusCode == HttpStatusCode.Forbidden)
						{
							handleException(bluCard, webException);
							errorMessage = "The card is currently locked by user.";
							return string.Empty;
						}
					}
				}

				errorMessage = handleException(bluCard, webException);
				return string.Empty;
			}
			catch (IOException ioException)
			{
				errorMessage = handleException(bluCard, ioException);
				return string.Empty;
			}

			errorMessage = string.Empty;
			return status;
		}

		/// <summary>
		/// Check if correkt firmware on box.
		/// </summary>
		/// <param name="bluCard">Card to read status from.</param>
		/// <returns>True, if firmware is correkt.</returns>
		private static bool checkGetHash(BluCard bluCard)
		{
			// A zero from the bucket means no hash is stored for this card yet, so the image is
			// fetched and its hash stored. A failed fetch also yields 0 and is stored as 0, which
			// the check below never accepts.
			long hash = MD5Bucket.Current.GetHashForID(bluCard.ID);
			if (hash == 0)
			{
				hash = GetCardHash(bluCard);
				MD5Bucket.Current.SetHashForID(bluCard.ID, hash);
			}
			
			var allowedMd5 = ConfigurationManager.AppSettings["fpphn"];

			// An empty or missing setting makes every card fail the firmware check, so status and
			// data reads all return "Invalid firmware." A setting that is not an integer makes
			// Convert.ToInt64 throw a FormatException.
			if (string.IsNullOrWhiteSpace(allowedMd5))
			{
				return false;
			}

			long checkHash = Convert.ToInt64(allowedMd5);
			// The hash != 0 test keeps a failed fetch from ever passing, even if the setting is
			// "0". The setting must equal the value String.GetHashCode gives for the fetched
			// content on this runtime, after Math.Abs.
			return hash != 0 && checkHash == hash;
		}

		/// <summary>
		/// Get the hash of the card
		/// </summary>
		/// <param name="bluCard">BluCard to read the hash from.</param>
		/// <returns>The hashcode.</returns>
		private static long GetCardHash(BluCard bluCard)
		{
			string hashUrl = string.Format("http://{0}:{1}{2}", bluCard.IP, bluCard.Port, UrlHash);

			WebRequest request = WebRequest.Create(hashUrl);
			request.Timeout = 30000;

			try
			{
				WebResponse response = request.GetResponse();
				Stream data = response.GetResponseStream();
				if (data != null)
				{
					using (StreamReader reader = new StreamReader(data))
					{
						// This returns the absolute value of the content's string hash, which is
						// what the configured value is compared with.
						var hash = Math.Abs(reader.ReadToEnd().GetHashCode());
						Log.Instance.Info("BluCard {0}, H '{1}'.", bluCard.ID, hash);
						return hash;
					}
				}
			}
			catch (WebException webException)
			{
				handleException(bluCard, webException);
				return 0;
			}
			catch (IOException ioException)
			{
				handleException(bluCard, ioException);
				return 0;
			}
			// This is reached when the response has no stream, and it is treated the same as a
			// failed fetch.
			return 0;
		}

		/// <summary>
		/// Handle with exceptions.
		/// </summary>
		/// <param name="bluCard">BluCard that caused the Exception.</param>
		/// <param name="exception">Exception from the webservice.</param>
		private static string handleException(BluCard bluCard, Exception exception)
		{
			// The message is logged and also returned, so callers can pass it on as the error
			// description.
			var message = string.Format("Error '{0}' while reading from card {1} with port {2}.", exception.Message, bluCard.IP, bluCard.Port);
			Log.Instance.ErrorException(message, exception);
			return message;
		}

		#endregion private static methods

		#endregion private methods

		#region public static methods

		/// <summary>
		/// Gets all the BluCards that are connected to an BluBox.
		/// </summary>
		/// <param name="bluBox">BluBox to get all BluCards from.</param>
		/// <returns>All BluCards from a BluBox.</returns>
		public static List<BluCard> GetAllByBluBox(BluBox bluBox)
		{
			lock (SQLiteControllerBase.Lock)
			{
				using (var connection = new SQLiteConnection(connectionString))
				using (var command = new SQLiteCommand(connection) 
				{
					CommandText = @"SELECT BluCards.*, 
							(SELECT MAX(DateCreatedUtc) FROM Errors WHERE BluCardID = BluCards.ID) AS LastErrorDateUtc 
							FROM BluCards
							WHERE BluBoxID = @BluBoxID"
				})
				{
					command.Parameters.Add(new SQLiteParameter("@BluBoxID") { Value = bluBox.ID });
					connection.Open();
					using (SQLiteDataReader reader = command.ExecuteReader())
					{
						return LoadTable(reader);
					}
				}
			}
		}

		/// <summary>
		/// Gets the count of BluCards that are connected to an Customer.
		/// </summary>
		/// <param name="customer">Customer to get count of BluCards from.</param>
		/// <returns>Count of BluCards.</returns>
		public static int GetCount(Customer customer)
		{
			lock (SQLiteControllerBase.Lock)
			{
				using (SQLiteConnection connection = new SQLiteConnection(connectionString))
				using (SQLiteCommand command = new SQLiteCommand(connection) { CommandText = "SELECT COUNT(ID) AS iCount FROM BluCards WHERE BluBoxID IN (SELECT ID FROM BluBoxes WHERE CustomerID = @CustomerID)" })
				{
					command.Parameters.Add(new SQLiteParameter("@CustomerID") { Value = customer.ID });
					connection.Open();
					using (SQLiteDataReader reader = command.ExecuteReader())
					{
						// COUNT always yields one row, so the 0 fallback is only reached if no row
						// comes back.
						if (reader.HasRows)
						{
							reader.Read();
							return reader.GetInt32(reader.GetOrdinal("iCount"));
						}
						return 0;
					}
				}
			}
		}

		/// <summary>
		/// Gets a BluCard by its ID.
		/// </summary>
		/// <param name="id">Id of BluCard to get.</param>
		/// <returns>The BluCard, or a new BluCard if none was found.</returns>
		public static BluCard GetByID(long id)
		{
			lock (SQLiteControllerBase.Lock)
			{
				using (var connection = new SQLiteConnection(connectionString))
				using (var command = new SQLiteCommand(connection) 
				{
					CommandText = @"SELECT BluCards.*, 
							(SELECT MAX(DateCreatedUtc) FROM Errors WHERE BluCardID = BluCards.ID) AS LastErrorDateUtc
							FROM BluCards
							WHERE ID = @ID"
				})
				{
					command.Parameters.Add(new SQLiteParameter("@ID") { Value = id });
					connection.Open();
					using (SQLiteDataReader reader = command.ExecuteReader())
					{
						if (reader.HasRows)
						{
							reader.Read();
							return LoadBluCard(reader);
						}
						// When no card matches, this returns a new card with ID 0, and passing
						// that to Save inserts it.
						return new BluCard();
					}
				}
			}
		}

		/// <summary>
		/// Reset the BluBox to become a new BluBox.
		/// Reads the Hash and reset the box.
		/// </summary>
		/// <param name="bluCard">BluCard that should be reset.</param>
		public static void Reset(BluCard bluCard)
		{
			// A reset is never sent unless a serial number could be read first. An empty read
			// aborts with an exception.
			string serialNumber = GetSerialNumber(bluCard);
			if (string.IsNullOrEmpty(serialNumber))
			{
				throw new Exception("The serialnumber from the BluBox can't be read. Reset abort.");
			}

			string resetUrl = string.Format("http://{0}:{1}{2}", bluCard.IP, bluCard.Port, UrlBoxReset);
			// The serial number is inserted as the raw response body, with no trimming.
			resetUrl = resetUrl.Replace("{SerialNumber}", serialNumber);

			string status = string.Empty;

			WebRequest request = WebRequest.Create(resetUrl);
			request.Timeout = 30000;

			try
			{
				WebResponse response = request.GetResponse();
				Stream data = response.GetResponseStream();
				if (data != null)
				{
					using (StreamReader reader = new StreamReader(data))
					{
						status = reader.ReadToEnd();
					}
				}
			}
			catch (WebException webException)
			{
				// Transport failures are logged and then thrown again as a plain Exception
				// carrying only the message text.
				var message = string.Format("Error '{0}' while reseting the BluBox from card {1} with port {2}.", webException.Message, bluCard.IP, bluCard.Port);
				Log.Instance.ErrorException(message, webException);
				throw new Exception(message);
			}
			catch (IOException ioException)
			{
				var message = string.Format("Error '{0}' while reseting the BluBox from card {1} with port {2}.", ioException.Message, bluCard.IP, bluCard.Port);
				Log.Instance.ErrorException(message, ioException);
				throw new Exception(message);
			}
			// The reset counts as done only if the body is "ok", ignoring case and after removing
			// Environment.NewLine sequences. For example, "OK\r\n" passes on Windows.
			if (status.ToLowerInvariant().Replace(Environment.NewLine, string.Empty) != "ok")
			{
				var message = string.Format("Error 'Reset status from BluBox are error' while reseting the BluBox from card {0} with port {1}.", bluCard.IP, bluCard.Port);
				throw new Exception(message);
			}
		}

		/// <summary>
		/// Get the serialnumber of the BluBox that is connected to the card.
		/// </summary>
		/// <param name="bluCard">BluCard to read the serialnumber from.</param>
		/// <returns>The serialnumber of the BluBox.</returns>
		private static string GetSerialNumber(BluCard bluCard)
		{
			string serialNumberUrl = string.Format("http://{0}:{1}{2}", bluCard.IP, bluCard.Port, UrlBoxSerialNumber);

			string serialNumber = string.Empty;

			WebRequest request = WebRequest.Create(serialNumberUrl);
			request.Timeout = 30000;

			try
			{
				WebResponse response = request.GetResponse();
				Stream data = response.GetResponseStream();
				if (data != null)
				{
					using (StreamReader reader = new StreamReader(data))
					{
						serialNumber = reader.ReadToEnd();
					}
				}
			}
			catch (WebException webException)
			{
				handleException(bluCard, webException);
				return string.Empty;
			}
			catch (IOException ioException)
			{
				handleException(bluCard, ioException);
				return string.Empty;
			}
			// This returns the body exactly as received, or an empty string when the request
			// failed.
			return serialNumber;
		}

		/// <summary>
		/// CHecks the connection to a spesific card.
		/// </summary>
		/// <returns>Message describing the result of the connection check.</returns>
		public static string CheckConnection(string ip, int port, string userName, string password)
		{
			string baseUrl = string.Format("http://{0}:{1}{2}", ip, port, UrlStatus);

			WebRequest request = WebRequest.Create(baseUrl);
			request.Timeout = 30000;

			try
			{
				// Success here only means the card answered. The body is not read, and the
				// response is closed so its connection is free for the next request.
				request.GetResponse().Close();
			}
			catch (Exception exc)
			{
				// Any failure comes back as its message text instead of being thrown.
				return exc.Message;
			}

			return string.Format("Connection to the BluCard {0}:{1} successfully.", ip, port);
		}

		#endregion public static methods

		/// <summary>
		/// Sets all BluCards LastErrorReadDateUtc.
		/// </summary>
		public static void SetAllErrorReadingDateUtc()
		{
			var bluCards = GetAll();
			foreach (var bluCard in bluCards)
			{
				// Each card gets its own DateTime.UtcNow, so the stored times may differ slightly
				// from card to card.
				AttributeController.SaveDateTimeUtc(AttributeName.LastCardErrorReadingDateUtc, DateTime.UtcNow, bluCard.ID, AttributeObjectType.BluCard);
			}
		}
		#endregion methods
	}
}
