/*
 * Provides the stored-customer operations over SQLite: list, fetch by ID, save (insert or update)
 * and delete. Every public operation takes the shared SQLiteControllerBase.Lock, opens a fresh
 * connection for one command and disposes it, so database calls from this class run one at a time.
 * Both read queries add two computed columns, the newest error date and the number of boxes per
 * customer. Rows become Customer objects in LoadCustomer, which also asks BluCardController and
 * AttributeController for card-reading figures. Save picks Insert or Update from the ID, and
 * Insert writes the new row ID back into the passed object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SQLite;
using BluBoxControlServer.Pocos;
using BluBoxControlServer.Tools;
using BluBoxControlServer.Tools.SQLLite;

namespace BluBoxControlServer.Business
{
    public class CustomerController : SQLiteControllerBase
    {
        /// <summary>
        /// An ID of 0 marks a customer that has never been stored. Both branches return the
        /// customer's ID, which for an insert is the newly assigned row ID.
        /// </summary>
        public static long Save(Customer customer)
        {
            if (customer.ID == 0)
            {
                return Insert(customer);
            }
            else
            {
                return Update(customer);
            }
        }

        /// <summary>
        /// Returns every customer sorted by Name, with LastErrorDateUtc and ChildCount computed per
        /// row by the subqueries. Gives an empty list, not null, when the table has no rows.
        /// </summary>
        public static List<Customer> GetAll()
        {
            lock (SQLiteControllerBase.Lock)
            {
                using (SQLiteConnection sqlcon = new SQLiteConnection(SQLiteControllerBase.connectionString))
                {
                    using (SQLiteCommand sqlcom = new SQLiteCommand(sqlcon) { CommandText = @"SELECT Customers.*, 
								(SELECT MAX(DateCreatedUtc) FROM Errors WHERE CustomerID = Customers.ID) AS LastErrorDateUtc,
								(SELECT COUNT(ID) FROM BluBoxes WHERE CustomerID = Customers.ID) AS ChildCount
							FROM Customers 
							ORDER BY Customers.Name" })
                    {
                        sqlcon.Open();
                        using (var reader = sqlcom.ExecuteReader())
                            return LoadTable(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Reads every remaining row of the reader into a list. With no rows the list stays empty.
        /// </summary>
        private static List<Customer> LoadTable(SQLiteDataReader reader)
        {
            List<Customer> theList = new List<Customer>();
            if (reader.HasRows == true)
            {
                while (reader.Read())
                {
                    theList.Add(LoadCustomer(reader));
                }
            }
            return theList;
        }

        /// <summary>
        /// Maps the current reader row to a Customer, so the reader must already be positioned on a
        /// row. Most text columns are read with GetString, so those columns are expected to hold
        /// text.
        /// </summary>
        private static Customer LoadCustomer(SQLiteDataReader reader)
        {
            // Zip goes through GetValue and Convert.ToString, so a number stored in that column is
            // also accepted, and a NULL becomes an empty string.
            Customer customer = new Customer()
            {
                ID = reader.GetInt64(reader.GetOrdinal("ID")),
                City = reader.GetString(reader.GetOrdinal("City")),
                Zip = Convert.ToString(reader.GetValue(reader.GetOrdinal("Zip"))),
                ContactPerson = reader.GetString(reader.GetOrdinal("ContactPerson")),
                Description = reader.GetString(reader.GetOrdinal("Description")),
                EMail = reader.GetString(reader.GetOrdinal("EMail")),
                Fax = reader.GetString(reader.GetOrdinal("Fax")),
                Mobil = reader.GetString(reader.GetOrdinal("Mobil")),
                Name = reader.GetString(reader.GetOrdinal("Name")),
                Phone = reader.GetString(reader.GetOrdinal("Phone")),
                Street = reader.GetString(reader.GetOrdinal("Street")),

                LastErrorDateUtc = reader.GetValue(reader.GetOrdinal("LastErrorDateUtc")) == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader.GetValue(reader.GetOrdinal("LastErrorDateUtc"))),
                ChildCount = reader.GetInt32(reader.GetOrdinal("ChildCount")),
            };

            // If the customer has more cards than the stored last-error reading count, the date is
            // DateTime.MinValue. Otherwise it is the stored reading date. Example: 3 cards against
            // a count of 2 gives MinValue, and 2 against 2 gives the stored date.
            customer.LastErrorReadDateUtc = BluCardController.GetCount(customer) > AttributeController.GetLastCardErrorReadingCount(customer) ? DateTime.MinValue : AttributeController.GetLastCardErrorReadingDateUtc(customer);

            return customer;
        }

        /// <summary>
        /// Loads one customer with the same computed columns as GetAll. The result of Read is not
        /// checked, so a row with this ID is expected to exist.
        /// </summary>
        public static Customer GetByID(long id)
        {
            lock (SQLiteControllerBase.Lock)
            {
                using (SQLiteConnection sqlcon = new SQLiteConnection(SQLiteControllerBase.connectionString))
                {
                    using (SQLiteCommand sqlcom = new SQLiteCommand(sqlcon) { CommandText = @"SELECT Customers.*, 
								(SELECT MAX(DateCreatedUtc) FROM Errors WHERE CustomerID = Customers.ID) AS LastErrorDateUtc,
								(SELECT COUNT(ID) FROM BluBoxes WHERE CustomerID = Customers.ID) AS ChildCount 
							FROM Customers 
							WHERE ID = @ID" })
                    {
                        sqlcom.Parameters.Add(new SQLiteParameter("@ID") { Value = id });
                        sqlcon.Open();
                        using (var reader = sqlcom.ExecuteReader())
                        {
                            reader.Read();
                            return LoadCustomer(reader);
                        }
                    }
                }
            }
        }

        public static long Delete(Customer customer)
        {
            lock (SQLiteControllerBase.Lock)
            {
                using (SQLiteConnection sqlcon = new SQLiteConnection(SQLiteControllerBase.connectionString))
                {
                    using (SQLiteCommand sqlcom = new SQLiteCommand(sqlcon) { CommandText = @"PRAGMA foreign_keys = ON; DELETE FROM Customers WHERE ID = @ID" })
                    {
                        sqlcom.Parameters.Add(new SQLiteParameter("@ID", customer.ID));
                        sqlcon.Open();
                        sqlcom.ExecuteNonQuery();
                        customer.ID = 0;

                        return customer.ID;
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites all editable columns of the row with the customer's ID. The computed fields
        /// LastErrorDateUtc and ChildCount are not stored.
        /// </summary>
        private static long Update(Customer customer)
        {
            lock (SQLiteControllerBase.Lock)
            {
                using (SQLiteConnection sqlcon = new SQLiteConnection(SQLiteControllerBase.connectionString))
                {
                    using (SQLiteCommand sqlcom = new SQLiteCommand(sqlcon) { CommandText = @"PRAGMA foreign_keys = ON; UPDATE Customers SET City = @City, Zip = @Zip , ContactPerson = @ContactPerson, Description = @Description, EMail = @EMail, Fax = @Fax, Mobil = @Mobil, Name = @Name, Phone = @Phone, Street = @Street WHERE ID = @ID" })
                    {
                        sqlcom.Parameters.Add(new SQLiteParameter("@ID") { Value = customer.ID });
                        sqlcom.Parameters.Add(new SQLiteParameter("@City") { Value = customer.City });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Zip") { Value = customer.Zip });
                        sqlcom.Parameters.Add(new SQLiteParameter("@ContactPerson") { Value = customer.ContactPerson });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Description") { Value = customer.Description });
                        sqlcom.Parameters.Add(new SQLiteParameter("@EMail") { Value = customer.EMail });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Fax") { Value = customer.Fax });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Mobil") { Value = customer.Mobil });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Name") { Value = customer.Name });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Phone") { Value = customer.Phone });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Street") { Value = customer.Street });

                        sqlcon.Open();
                        sqlcom.ExecuteNonQuery();
                        return customer.ID;
                    }
                }
            }
        }

        /// <summary>
        /// Inserts the row and stores the generated ID in the customer.
        /// </summary>
        private static long Insert(Customer customer)
        {
            lock (SQLiteControllerBase.Lock)
            {
                using (SQLiteConnection sqlcon = new SQLiteConnection(SQLiteControllerBase.connectionString))
                {
                    using (SQLiteCommand sqlcom = new SQLiteCommand(sqlcon) { CommandText = @"PRAGMA foreign_keys = ON; INSERT INTO Customers (City, Zip, ContactPerson, Description, EMail, Fax, Mobil, Name, Phone, Street) VALUES (@City, @Zip, @ContactPerson, @Description, @EMail, @Fax, @Mobil, @Name, @Phone, @Street)" })
                    {
                        sqlcom.Parameters.Add(new SQLiteParameter("@City") { Value = customer.City });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Zip") { Value = customer.Zip });
                        sqlcom.Parameters.Add(new SQLiteParameter("@ContactPerson") { Value = customer.ContactPerson });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Description") { Value = customer.Description });
                        sqlcom.Parameters.Add(new SQLiteParameter("@EMail") { Value = customer.EMail });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Fax") { Value = customer.Fax });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Mobil") { Value = customer.Mobil });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Name") { Value = customer.Name });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Phone") { Value = customer.Phone });
                        sqlcom.Parameters.Add(new SQLiteParameter("@Street") { Value = customer.Street });

                        // last_insert_rowid() is per connection, so it must run on this same open
                        // connection right after the INSERT. The lock keeps other writes in this
                        // process from running in between.
                        using (var commandId = new SQLiteCommand(sqlcon) { CommandText = "SELECT last_insert_rowid()" })
                        {
                            sqlcon.Open();
                            sqlcom.ExecuteNonQuery();
                            // The row ID is converted to a 32-bit int before being stored in the
                            // long ID.
                            customer.ID = Convert.ToInt32(commandId.ExecuteScalar());
                            return customer.ID;
                        }
                    }
                }
            }
        }
    }
}
