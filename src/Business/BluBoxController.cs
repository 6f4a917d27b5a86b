/*
 * Stores and loads BluBox rows in SQLite through static methods that each open their own
 * connection inside the shared Lock inherited from SQLiteControllerBase, so these database calls
 * run one at a time. Save sends a box to Insert or Update by its ID. Both read methods use the
 * same SELECT, whose subqueries add each box's newest error time and its card count. LoadTable or
 * LoadRow then turn the reader into objects through LoadBluBox, which also pulls each box's card
 * error-reading state from AttributeController.
 */
using System.Collections.Generic;
using BluBoxControlServer.Pocos;
using BluBoxControlServer.Tools;
using BluBoxControlServer.Tools.SQLLite;
using System.Data.SQLite;
using System;

namespace BluBoxControlServer.Business
{
	/// <summary>
	/// The <see cref="BluBoxController"/> is the 'business layer' which is responsible for putting up 'use cases' with 
	/// other layers with the help of the <see cref="SQLiteControllerBase"/>.
	/// </summary>
	public class BluBoxController : SQLiteControllerBase
	{
		/// <summary>
		/// An ID of 0 marks a box that was never stored, so it is inserted and given a new ID; any
		/// other ID updates the existing row. Returns the ID the box holds afterwards.
		/// </summary>
		public static long Save(BluBox bluBox)
		{
			if (bluBox.ID == 0L)
				return Insert(bluBox);
			else
				return Update(bluBox);
		}

		/// <summary>
		/// Only customer.ID is used; a customer with no boxes yields an empty list, not null.
		/// </summary>
		public static List<BluBox> GetAllByCustomer(Customer customer)
		{
			lock (Lock)
			using (SQLiteConnection connection = new SQLiteConnection(connectionString))
			using (SQLiteCommand command = new SQLiteCommand(connection))
			{
                // LastErrorDateUtc is NULL when the box has no rows in Errors, and ChildCount is 0
                // when it has no cards; LoadBluBox reads both aliases.
                command.CommandText = @"SELECT BluBoxes.*, 
								(SELECT MAX(DateCreatedUtc) FROM Errors WHERE BluBoxID = BluBoxes.ID) AS LastErrorDateUtc,
								(SELECT COUNT(ID) FROM BluCards WHERE BluBoxID = BluBoxes.ID) AS ChildCount 
							FROM BluBoxes WHERE CustomerID = @CustomerID";

				command.Parameters.Add(new SQLiteParameter("@CustomerID") { Value = customer.ID });
				connection.Open();

				using (SQLiteDataReader reader = command.ExecuteReader())
					return LoadTable(reader);
			}
		}

        /// <summary>
        /// Returns null when no row has the given ID.
        /// </summary>
        public static BluBox GetByID(long bluBoxID)
        {
            lock (Lock)
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
				command.CommandText = @"SELECT BluBoxes.*, 
								(SELECT MAX(DateCreatedUtc) FROM Errors WHERE BluBoxID = BluBoxes.ID) AS LastErrorDateUtc,
								(SELECT COUNT(ID) FROM BluCards WHERE BluBoxID = BluBoxes.ID) AS ChildCount 
							FROM BluBoxes WHERE ID = @ID";

				command.Parameters.Add(new SQLiteParameter("@ID") { Value = bluBoxID });
                connection.Open();

                using (SQLiteDataReader reader = command.ExecuteReader())
                    return LoadRow(reader);
            }
        }

        /// <summary>
        /// Removes the row and resets bluBox.ID to 0, so passing the same object to Save afterwards
        /// inserts it as a new row; always returns 0.
        /// </summary>
        public static long Delete(BluBox bluBox)
        {
            lock (Lock)
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "PRAGMA foreign_keys = ON; DELETE FROM BluBoxes WHERE ID = @ID";
                command.Parameters.Add(new SQLiteParameter("@ID") { Value = bluBox.ID });

                connection.Open();
                command.ExecuteNonQuery();

                bluBox.ID = 0;
                return bluBox.ID;
            }
        }

		/// <summary>
		/// Loads all rows from the given reader.
		/// </summary>
		private static List<BluBox> LoadTable(SQLiteDataReader reader)
		{
			// Each row read becomes one BluBox in reader order; a reader with no rows gives an
			// empty list.
			List<BluBox> result = new List<BluBox>();

			if (reader.HasRows)
				while (reader.Read())
					result.Add(LoadBluBox(reader));

			return result;
		}

		/// <summary>
		/// Loads the first row from the given reader.
		/// </summary>
		private static BluBox LoadRow(SQLiteDataReader reader)
		{
			// Only the first row is read; any further rows are ignored.
			if (reader.HasRows)
			{
				reader.Read();
				return LoadBluBox(reader);
			}
			else
			{
				return null;
			}
		}

		private static BluBox LoadBluBox(SQLiteDataReader reader)
		{
			// Name goes through Convert.ToString, so a NULL Name becomes an empty string.
			var bluBox = new BluBox() { ID = reader.GetInt64(reader.GetOrdinal("ID")), 
                Address = reader.GetString(reader.GetOrdinal("Address")),
				ContactPerson = reader.GetString(reader.GetOrdinal("ContactPerson")),
				Name = Convert.ToString(reader.GetValue(reader.GetOrdinal("Name"))),
                CustomerID = reader.GetInt64(reader.GetOrdinal("CustomerID")),
                EMail = reader.GetString(reader.GetOrdinal("EMail"))
            };

            // A box with no errors gets DateTime.MinValue as LastErrorDateUtc instead of a null.
            if (reader.GetOrdinal("LastErrorDateUtc") != -1)
                bluBox.LastErrorDateUtc = reader.GetValue(reader.GetOrdinal("LastErrorDateUtc")) == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader.GetValue(reader.GetOrdinal("LastErrorDateUtc")));

            if (reader.GetOrdinal("ChildCount") != -1)
                bluBox.ChildCount = reader.GetInt32(reader.GetOrdinal("ChildCount"));

            // The read date is MinValue while the box has more cards than the reading count stored
            // for it. For example, ChildCount 3 against a count of 2 gives MinValue, while equal
            // counts take the stored reading date. This calls AttributeController for every loaded
            // box.
            bluBox.LastErrorReadDateUtc = bluBox.ChildCount > AttributeController.GetLastCardErrorReadingCount(bluBox) ? DateTime.MinValue : AttributeController.GetLastCardErrorReadingDateUtc(bluBox);

            return bluBox;
		}

		/// <summary>
		/// Rewrites every editable column of the row with this ID and returns that ID; an ID that
		/// matches no row changes nothing.
		/// </summary>
		private static long Update(BluBox bluBox)
		{
			lock (Lock)
			using (SQLiteConnection connection = new SQLiteConnection(connectionString))
			using (SQLiteCommand command = new SQLiteCommand(connection))
			{
				command.CommandText = @"PRAGMA foreign_keys = ON; UPDATE BluBoxes SET Address = @Address, Name = @Name, ContactPerson = @ContactPerson, CustomerID = @CustomerID, EMail = @EMail WHERE ID = @ID";
				command.Parameters.Add(new SQLiteParameter("@ID") { Value = bluBox.ID });
				command.Parameters.Add(new SQLiteParameter("@Address") { Value = bluBox.Address });
				command.Parameters.Add(new SQLiteParameter("@Name") { Value = bluBox.Name });
				command.Parameters.Add(new SQLiteParameter("@ContactPerson") { Value = bluBox.ContactPerson });
				command.Parameters.Add(new SQLiteParameter("@CustomerID") { Value = bluBox.CustomerID });
                command.Parameters.Add(new SQLiteParameter("@EMail") { Value = bluBox.EMail });

				connection.Open();
				command.ExecuteNonQuery();

				return bluBox.ID;
			}
		}

		/// <summary>
		/// Adds a row with the box's fields, writes the new row ID back into bluBox.ID and returns
		/// it.
		/// </summary>
		private static long Insert(BluBox bluBox)
		{
			lock (Lock)
			using (SQLiteConnection connection = new SQLiteConnection(connectionString))
			using (SQLiteCommand command = new SQLiteCommand(connection))
			{
				command.CommandText = @"PRAGMA foreign_keys = ON; INSERT INTO BluBoxes (Address, Name, ContactPerson, CustomerID, EMail) 
							VALUES (@Address, @Name, @ContactPerson, @CustomerID, @EMail)";

				command.Parameters.Add(new SQLiteParameter("@Address") { Value = bluBox.Address });
				command.Parameters.Add(new SQLiteParameter("@Name") { Value = bluBox.Name });
				command.Parameters.Add(new SQLiteParameter("@ContactPerson") { Value = bluBox.ContactPerson });
				command.Parameters.Add(new SQLiteParameter("@CustomerID") { Value = bluBox.CustomerID });
				command.Parameters.Add(new SQLiteParameter("@EMail") { Value = bluBox.EMail });

				// last_insert_rowid() reports the last insert made on its own connection, so this
				// query shares the insert's connection and runs right after it.
				using (SQLiteCommand commandId = new SQLiteCommand(connection) { CommandText = "SELECT last_insert_rowid()" })
				{
					connection.Open();
					command.ExecuteNonQuery();
					bluBox.ID = Convert.ToInt32(commandId.ExecuteScalar());
					return bluBox.ID;
				}
			}
		}
	}
}
