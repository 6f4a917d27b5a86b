/*
 * Stores and reads named attribute values in an SQLite Attributes table, where each row is keyed
 * by a name, an object ID held as text and an object type. The public Save overloads turn
 * booleans, integers, longs and DateTimes into invariant-culture strings and pass them to
 * InsertOrUpdate. InsertOrUpdate looks for an existing row and then calls Update or Insert on the
 * same open connection. The Load overloads read the matching Value back as a string, and the typed
 * loaders parse it with the same culture, falling back to a default when there is no row or the
 * text does not parse. The card-error queries go through BluBoxes and BluCards to count or pick
 * card attributes for a customer or a box, and every database call runs inside lock (Lock) on a
 * freshly opened connection.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using BluBoxControlServer.Pocos;
using BluBoxControlServer.Tools.SQLLite;

namespace BluBoxControlServer.Business
{
	public class AttributeController : SQLiteControllerBase
	{
		/// <summary>
		/// Private, so the class is used only through its static members and no instance is
		/// created.
		/// </summary>
		private AttributeController()
		{
		}

		/// <summary>
		/// The ID is written with the invariant culture, so 1234 becomes "1234" with no group
		/// separator, the same text Load(long) produces, so both sides match the same ObjectID.
		/// </summary>
		public static void Save(AttributeName name, string value, long objectID, AttributeObjectType objectType)
		{
			Save(name, value, objectID.ToString(CultureInfo.InvariantCulture), objectType);
		}

		/// <summary>
		/// The boolean is stored as the text "True" or "False", which is what Load later returns
		/// for it.
		/// </summary>
		public static void Save(AttributeName name, bool value, string objectID, AttributeObjectType objectType)
		{
			Save(name, value.ToString(CultureInfo.InvariantCulture), objectID, objectType);
		}

		public static void Save(AttributeName name, string value, string objectID, AttributeObjectType objectType)
		{
			InsertOrUpdate(name, value, objectID, objectType);
		}

		/// <summary>
		/// Stored in invariant form, so -5 becomes "-5", which LoadInt32 parses back with
		/// NumberStyles.Integer.
		/// </summary>
		public static void SaveInt32(AttributeName name, int value, string objectID, AttributeObjectType objectType)
		{
			InsertOrUpdate(name, value.ToString(CultureInfo.InvariantCulture), objectID, objectType);
		}

		public static void SaveDateTimeUtc(AttributeName name, DateTime value, long objectID, AttributeObjectType objectType)
		{
			SaveDateTimeUtc(name, value, objectID.ToString(CultureInfo.InvariantCulture), objectType);
		}

		/// <summary>
		/// The value is written as given, with no conversion to UTC, in the invariant "MM/dd/yyyy
		/// HH:mm:ss" form. The card-error queries sort on that form and LoadDateTimeUtc parses it,
		/// and any fraction of a second is lost.
		/// </summary>
		public static void SaveDateTimeUtc(AttributeName name, DateTime value, string objectID, AttributeObjectType objectType)
		{
			InsertOrUpdate(name, value.ToString(CultureInfo.InvariantCulture), objectID, objectType);
		}

		public static string Load(AttributeName name, long objectID, AttributeObjectType objectType)
		{
			return Load(name, objectID.ToString(CultureInfo.InvariantCulture), objectType);
		}

		/// <summary>
		/// Looks up the exact (name, objectID, objectType) triple and hands the reader to the
		/// private Load. The result is the first matching Value, or String.Empty when no row
		/// exists.
		/// </summary>
		public static string Load(AttributeName name, string objectID, AttributeObjectType objectType)
		{
			lock (Lock)
			{
				using (SQLiteConnection connection = new SQLiteConnection(connectionString))
				{
					using (SQLiteCommand command = new SQLiteCommand(connection)
						                          {
							                          CommandText = @"SELECT * FROM Attributes 
										WHERE ObjectID = @ObjectID 
											AND ObjectType = @ObjectType 
											AND Name = @Name"
						                          })
					{
						command.Parameters.Add(new SQLiteParameter("@Name")
						                       {
							                       Value = name
						                       });

						command.Parameters.Add(new SQLiteParameter("@ObjectID")
											   {
												   Value = objectID
											   });

						command.Parameters.Add(new SQLiteParameter("@ObjectType")
											   {
												   Value = objectType
											   });

						connection.Open();

						using (var reader = command.ExecuteReader())
						{
							return Load(reader);
						}
					}
				}
			}
		}

		/// <summary>
		/// Among the LastCardErrorReadingDateUtc attributes of all cards on all boxes the customer
		/// owns, takes the value that sorts first and parses it. Text that does not parse also
		/// gives DateTime.MinValue.
		/// </summary>
		public static DateTime GetLastCardErrorReadingDateUtc(Customer customer)
		{
			lock (Lock)
			{
				using (SQLiteConnection connection = new SQLiteConnection(connectionString))
				{
					// substr(Value, 7, 4) takes characters 7 to 10, the year; substr(Value, 1, 5)
					// takes the "MM/dd" part; substr(Value, 12) takes the time after the space.
					// Text order matches time order only while every stored value keeps this fixed
					// width.
					using (SQLiteCommand command = new SQLiteCommand(connection)
												  {
													  CommandText = @"SELECT Value FROM Attributes
																WHERE ObjectType = @ObjectType
																	AND Name = @Name
																	AND ObjectID IN (SELECT ID FROM BluCards WHERE BluBoxID IN (SELECT ID FROM BluBoxes WHERE CustomerID = @CustomerID))
																ORDER BY substr(Value, 7, 4), substr(Value, 1, 5), substr(Value, 12) LIMIT 1"
												  })
					{
						command.Parameters.Add(new SQLiteParameter("@Name")
						{
							Value = AttributeName.LastCardErrorReadingDateUtc
						});

						command.Parameters.Add(new SQLiteParameter("@CustomerID")
						{
							Value = customer.ID
						});
						command.Parameters.Add(new SQLiteParameter("@ObjectType")
						{
							Value = AttributeObjectType.BluCard
						});

						connection.Open();

						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							// The dates are stored as invariant "MM/dd/yyyy HH:mm:ss" text, so
							// the rows are ordered by year, then month and day, then time, and
							// the first is the earliest. With no matching card there is no row
							// and DateTime.MinValue is returned.
							if (reader.HasRows)
							{
								DateTime result;
								reader.Read();
								object val = reader.GetValue(reader.GetOrdinal("Value"));
								return DateTime.TryParse(val.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out result) ? result : DateTime.MinValue;
							}

							return DateTime.MinValue;
						}
					}
				}
			}
		}
		/// <summary>
		/// Counts the attributes of that name with a non-null Value on the cards under all of the
		/// customer's boxes. For example, two boxes holding one and three such cards give 4.
		/// </summary>
		public static int GetLastCardErrorReadingCount(Customer customer)
		{
			lock (Lock)
			{
				using (SQLiteConnection connection = new SQLiteConnection(connectionString))
				{
					using (SQLiteCommand command = new SQLiteCommand(connection)
												  {
													  CommandText = @"SELECT COUNT(Value) AS Value FROM Attributes
																WHERE ObjectType = @ObjectType
																	AND Name = @Name
																	AND ObjectID IN 
																		(SELECT ID FROM BluCards WHERE BluBoxID IN 
																			(SELECT ID FROM BluBoxes WHERE CustomerID = @CustomerID))"
												  })
					{
						command.Parameters.Add(new SQLiteParameter("@Name")
						{
							Value = AttributeName.LastCardErrorReadingDateUtc
						});

						command.Parameters.Add(new SQLiteParameter("@CustomerID")
						{
							Value = customer.ID
						});

						command.Parameters.Add(new SQLiteParameter("@ObjectType")
						{
							Value = AttributeObjectType.BluCard
						});

						connection.Open();

						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							// COUNT yields one row even when nothing matches, carrying 0, so the
							// return 0 below is reached only if the query returns no row at all.
							if (reader.HasRows)
							{
								reader.Read();
								return reader.GetInt32(reader.GetOrdinal("Value"));
							}
							return 0;
						}
					}
				}
			}
		}

		/// <summary>
		/// Same count as the customer overload, but limited to the cards of one box through a
		/// single subquery on BluCards.BluBoxID.
		/// </summary>
		public static int GetLastCardErrorReadingCount(BluBox bluBox)
		{
			lock (Lock)
			{
				using (SQLiteConnection connection = new SQLiteConnection(connectionString))
				{
					using (SQLiteCommand command = new SQLiteCommand(connection)
												  {
													  CommandText = @"SELECT COUNT(Value) AS Value FROM Attributes
																WHERE ObjectType = @ObjectType
																	AND Name = @Name
																	AND ObjectID IN (SELECT ID FROM BluCards WHERE BluBoxID = @BluBoxID)"
												  })
					{
						command.Parameters.Add(new SQLiteParameter("@Name")
						{
							Value = AttributeName.LastCardErrorReadingDateUtc
						});

						command.Parameters.Add(new SQLiteParameter("@BluBoxID")
						{
							Value = bluBox.ID
						});

						command.Parameters.Add(new SQLiteParameter("@ObjectType")
						{
							Value = AttributeObjectType.BluCard
						});

						connection.Open();

						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							if (reader.HasRows)
							{
								reader.Read();
								return reader.GetInt32(reader.GetOrdinal("Value"));
							}
							return 0;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Box-level counterpart of the customer date query, with the same ordering and parsing but
		/// limited to cards whose BluBoxID is the box's ID.
		/// </summary>
		public static DateTime GetLastCardErrorReadingDateUtc(BluBox bluBox)
		{
			lock (Lock)
			{
				using (SQLiteConnection connection = new SQLiteConnection(connectionString))
				{
					using (SQLiteCommand command = new SQLiteCommand(connection)
												  {
													  CommandText = @"SELECT Value FROM Attributes
																WHERE ObjectType = @ObjectType
																	AND Name = @Name
																	AND ObjectID IN (SELECT ID FROM BluCards WHERE BluBoxID = @BluBoxID)
																ORDER BY substr(Value, 7, 4), substr(Value, 1, 5), substr(Value, 12) LIMIT 1"
												  })
					{
						command.Parameters.Add(new SQLiteParameter("@Name")
						{
							Value = AttributeName.LastCardErrorReadingDateUtc
						});

						command.Parameters.Add(new SQLiteParameter("@BluBoxID")
						{
							Value = bluBox.ID
						});

						command.Parameters.Add(new SQLiteParameter("@ObjectType")
						{
							Value = AttributeObjectType.BluCard
						});

						connection.Open();

						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							// The dates are stored as invariant "MM/dd/yyyy HH:mm:ss" text, so
							// the rows are ordered by year, then month and day, then time, and
							// the first is the earliest. With no matching card there is no row
							// and DateTime.MinValue is returned.
							if (reader.HasRows)
							{
								DateTime result;
								reader.Read();
								object val = reader.GetValue(reader.GetOrdinal("Value"));
								return DateTime.TryParse(val.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out result) ? result : DateTime.MinValue;
							}

							return DateTime.MinValue;
						}
					}
				}
			}
		}

		/// <summary>
		/// Formats the ID with the invariant culture before delegating, matching the text written
		/// by SaveDateTimeUtc(long).
		/// </summary>
		public static DateTime LoadDateTimeUtc(AttributeName name, long objectID, AttributeObjectType objectType)
		{
			return LoadDateTimeUtc(name, objectID.ToString(CultureInfo.InvariantCulture), objectType);
		}

		/// <summary>
		/// A missing row yields String.Empty, which does not parse, so both a missing row and
		/// malformed text return DateTime.MinValue.
		/// </summary>
		public static DateTime LoadDateTimeUtc(AttributeName name, string objectID, AttributeObjectType objectType)
		{
			DateTime result;
			return DateTime.TryParse(Load(name, objectID, objectType), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out result) ? result : DateTime.MinValue;
		}

		/// <summary>
		/// Returns 0 when no row exists or the text is not an integer, so a stored 0 and a missing
		/// value give the same result; the overload below lets the caller choose the fallback.
		/// </summary>
		public static int LoadInt32(AttributeName name, string objectID, AttributeObjectType objectType)
		{
			int result;
			return Int32.TryParse(Load(name, objectID, objectType), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
		}

		/// <summary>
		/// A stored "42" returns 42, while a missing row or "abc" returns fallBack.
		/// </summary>
		public static int LoadInt32(AttributeName name, string objectID, AttributeObjectType objectType, int fallBack)
		{
			int result;
			return Int32.TryParse(Load(name, objectID, objectType), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : fallBack;
		}

		/// <summary>
		/// Reads only the first row, and the caller gets String.Empty rather than an exception when
		/// nothing matched.
		/// </summary>
		private static string Load(SQLiteDataReader reader)
		{
			if (reader.HasRows)
			{
				reader.Read();
				return reader.GetString(reader.GetOrdinal("Value"));
			}
			return String.Empty;
		}

		/// <summary>
		/// The select and the Update or Insert that follows run under one hold of Lock, so two
		/// saves of the same triple through this class cannot both find no row and both insert.
		/// </summary>
		private static void InsertOrUpdate(AttributeName name, string value, string objectID, AttributeObjectType objectType)
		{
			lock (Lock)
			{
				using (SQLiteConnection connection = new SQLiteConnection(connectionString))
				{
					using (SQLiteCommand command = new SQLiteCommand(connection)
						                          {
							                          CommandText = @"SELECT * FROM Attributes 
											WHERE Name = @Name 
											AND ObjectID = @ObjectID 
											AND ObjectType = @ObjectType"
						                          })
					{
						command.Parameters.Add(new SQLiteParameter("@Name")
						                       {
							                       Value = name
						                       });

						command.Parameters.Add(new SQLiteParameter("@ObjectID")
						                       {
							                       Value = objectID
						                       });

						command.Parameters.Add(new SQLiteParameter("@ObjectType")
						                       {
							                       Value = objectType
						                       });

						connection.Open();

						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							// The reader is still open on this connection when Update or Insert
							// runs, and the choice depends only on whether any row matched.
							if (reader.HasRows)
							{
								Update(name, value, objectID, objectType, connection);
							}
							else
							{
								Insert(name, value, objectID, objectType, connection);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Rewrites Value on every row matching the triple, using the connection InsertOrUpdate
		/// already opened.
		/// </summary>
		private static void Update(AttributeName name
			, string value
			, string objectID
			, AttributeObjectType objectType
			, SQLiteConnection connection)
		{
			// foreign_keys is a per-connection SQLite setting and each save opens a new
			// connection, so it is turned on in the same command just before the write.
			using (SQLiteCommand command = new SQLiteCommand(connection)
											{
												CommandText = @"PRAGMA foreign_keys = ON; UPDATE Attributes SET Value = @Value
											WHERE Name = @Name 
												AND ObjectID = @ObjectID 
												AND ObjectType = @ObjectType"
											})
			{
				command.Parameters.Add(new SQLiteParameter("@Value")
									   {
										   Value = value
									   });

				command.Parameters.Add(new SQLiteParameter("@Name")
									   {
										   Value = name
									   });

				command.Parameters.Add(new SQLiteParameter("@ObjectID")
									   {
										   Value = objectID
									   });

				command.Parameters.Add(new SQLiteParameter("@ObjectType")
					                       {
						                       Value = objectType
					                       });

				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Reached only when the select found no row for the triple, which keeps one row per (Name,
		/// ObjectID, ObjectType) for writes made through this class.
		/// </summary>
		private static void Insert(AttributeName name
			, string value
			, string objectID
			, AttributeObjectType objectType
			, SQLiteConnection connection)
		{
			// Foreign keys are enabled here for the same per-connection reason as in Update, so a
			// bad reference is rejected by the database instead of being stored.
			using (SQLiteCommand command = new SQLiteCommand(connection)
						                  {
							                  CommandText = @"PRAGMA foreign_keys = ON; INSERT INTO Attributes ( Name, Value, ObjectID, ObjectType ) 
											VALUES ( @Name, @Value, @ObjectID, @ObjectType )"
						                  })
			{
				command.Parameters.Add(new SQLiteParameter("@Value")
				                       {
					                       Value = value
				                       });

				command.Parameters.Add(new SQLiteParameter("@Name")
				                       {
					                       Value = name
				                       });

				command.Parameters.Add(new SQLiteParameter("@ObjectID")
				                       {
					                       Value = objectID
				                       });

				command.Parameters.Add(new SQLiteParameter("@ObjectType")
				                       {
					                       Value = objectType
				                       });

				command.ExecuteNonQuery();
			}
		}
	}
}
