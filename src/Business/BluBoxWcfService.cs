/*
 * Exposes the server's operations to remote clients, and every method takes an apiKey that is
 * checked before anything else runs. After the check, each method passes its work to one of the
 * static controllers: BluBoxController, BluCardController, CustomerController,
 * BluCardErrorController, AttributeController or GlobalSettingsController. The class keeps no
 * state of its own; all settings are read and written straight through GlobalSettingsController
 * properties. Save methods return the same object they were given, after the controller has worked
 * on it.
 */
using System;
using System.Collections.Generic;
using BluBoxControlServer.Pocos;
using System.Reflection;

namespace BluBoxControlServer.Business
{
    public class BluBoxWcfService : IBluBoxWcfService
    {
        /// <summary>
        /// The key every call is compared with; it is a compile-time constant shared by all
        /// callers.
        /// </summary>
        private const string ApiKey = "YOUR_API_KEY";

        /// <summary>
        /// Compares with ordinal string equality. A null or different key throws a plain Exception,
        /// which stops the calling method before any controller is reached.
        /// </summary>
        private static void checkApiKey(string apiKey)
        {
            if (ApiKey != apiKey)
            {
                throw new Exception("API key was wrong.");
            }
        }

        /// <summary>
        /// Reports the version of the assembly this service is built into.
        /// </summary>
        public string GetVersion(string apiKey)
        {
            checkApiKey(apiKey);

            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public BluCardStatus GetStatus(BluCard bluCard, string apiKey)
        {
            checkApiKey(apiKey);

            return BluCardController.GetStatus(bluCard);
        }

        /// <summary>
        /// Returns the same instance it received, so callers see whatever BluCardController.Save
        /// changed on it.
        /// </summary>
        public BluCard BluCardSave(BluCard bluCard, string apiKey)
        {
            checkApiKey(apiKey);

            BluCardController.Save(bluCard);

            return bluCard;
        }

        /// <summary>
        /// Passes the address and credentials through unchanged; the returned text comes from
        /// BluCardController.CheckConnection.
        /// </summary>
        public string BluCardCheckConnection(string ip, int port, string userName, string password, string apiKey)
        {
            checkApiKey(apiKey);

            return BluCardController.CheckConnection(ip, port, userName, password);
        }

        public void BluCardDelete(BluCard bluCard, string apiKey)
        {
            checkApiKey(apiKey);

            BluCardController.Delete(bluCard);
        }

        public BluCard BluCardGetByID(long id, string apiKey)
        {
            checkApiKey(apiKey);

            return BluCardController.GetByID(id);
        }

        public Customer CustomerSave(Customer customer, string apiKey)
        {
            checkApiKey(apiKey);

            CustomerController.Save(customer);

            return customer;
        }

        public void CustomerDelete(Customer customer, string apiKey)
        {
            checkApiKey(apiKey);

            CustomerController.Delete(customer);
        }

        /// <summary>
        /// Returns all customers from CustomerController, with no filtering here.
        /// </summary>
        public List<Customer> CustomerGetAll(string apiKey)
        {
            checkApiKey(apiKey);

            return CustomerController.GetAll();
        }

        public Customer CustomerGetByID(long id, string apiKey)
        {
            checkApiKey(apiKey);

            return CustomerController.GetByID(id);
        }

        /// <summary>
        /// Boxes come back with LastErrorDateUtc, ChildCount and LastErrorReadDateUtc filled in by
        /// BluBoxController.
        /// </summary>
        public List<BluBox> BluBoxGetAllByCustomer(Customer customer, string apiKey)
        {
            checkApiKey(apiKey);

            return BluBoxController.GetAllByCustomer(customer);
        }

        /// <summary>
        /// Returns null when no box has this ID.
        /// </summary>
        public BluBox BluBoxGetByID(long id, string apiKey)
        {
            checkApiKey(apiKey);

            return BluBoxController.GetByID(id);
        }

        /// <summary>
        /// BluBoxController.Delete resets the ID on the object this method receives to 0; the
        /// object is not returned.
        /// </summary>
        public void BluBoxDelete(BluBox bluBox, string apiKey)
        {
            checkApiKey(apiKey);

            BluBoxController.Delete(bluBox);
        }

        public BluBox BluBoxSave(BluBox bluBox, string apiKey)
        {
            checkApiKey(apiKey);

            // For a new box with ID 0, the controller inserts it and writes the generated ID into
            // bluBox, so the returned instance carries it; an existing box is updated in place.
            BluBoxController.Save(bluBox);

            return bluBox;
        }

        /// <summary>
        /// Lists the errors stored for one card through BluCardErrorController.GetAllByBluCard.
        /// </summary>
        public List<Error> ErrorGetAllBy(BluCard bluCard, string apiKey)
        {
            checkApiKey(apiKey);

            return BluCardErrorController.GetAllByBluCard(bluCard);
        }

        /// <summary>
        /// Errors are reset by BluCardController.Reset, not by the error controller.
        /// </summary>
        public void ErrorReset(BluCard bluCard, string apiKey)
        {
            checkApiKey(apiKey);

            BluCardController.Reset(bluCard);
        }

        /// <summary>
        /// Applies to every card at once and takes no card argument.
        /// </summary>
        public void SetAllErrorReadingDateUtc(string apiKey)
        {
            checkApiKey(apiKey);

            BluCardController.SetAllErrorReadingDateUtc();
        }

        /// <summary>
        /// The setters from here to SettingsSetBluBoxControlPassword assign the value straight to a
        /// GlobalSettingsController property with no checks in this class, so any value, including
        /// null, negative or zero, is passed on.
        /// </summary>
        public void SettingsSetDefaultBluCardContactPerson(string contactPerson, string apiKey)
        {
            checkApiKey(apiKey);

            GlobalSettingsController.DefaultBluCardContactPerson = contactPerson;
        }

        public void SettingsSetDefaultBluCardMail(string mail, string apiKey)
        {
            checkApiKey(apiKey);

            GlobalSettingsController.DefaultBluCardMail = mail;
        }

        /// <summary>
        /// The value is stored in PollIntervalSeconds.
        /// </summary>
        public void SettingsSetPollingInterVal(int interval, string apiKey)
        {
            checkApiKey(apiKey);

            GlobalSettingsController.PollIntervalSeconds = interval;
        }

        /// <summary>
        /// The value is stored as ErrorBacklogDays, whatever the parameter is called.
        /// </summary>
        public void SettingsSetErrorBacklogDays(int interval, string apiKey)
        {
            checkApiKey(apiKey);

            GlobalSettingsController.ErrorBacklogDays = interval;
        }

        public void SettingsSetBluBoxControlSamName(string samName, string apiKey)
        {
            checkApiKey(apiKey);

            GlobalSettingsController.BluBoxControlSamName = samName;
        }

        public void SettingsSetBluBoxControlPassword(string password, string apiKey)
        {
            checkApiKey(apiKey);

            GlobalSettingsController.BluBoxControlPassword = password;
        }

        public string SettingsGetDefaultBluCardContactPerson(string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.DefaultBluCardContactPerson;
        }

        public string SettingsGetDefaultBluCardMail(string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.DefaultBluCardMail;
        }

        public int SettingsGetPollingInterval(string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.PollIntervalSeconds;
        }

        public int SettingsGetErrorBacklogDays(string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.ErrorBacklogDays;
        }

        public string SettingGetBluBoxControlSamName(string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.BluBoxControlSamName;
        }

        /// <summary>
        /// Returns the stored password to any caller holding the API key.
        /// </summary>
        public string SettingGetBluBoxControlPassword(string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.BluBoxControlPassword;
        }

        public List<BluCard> BluCardGetAllByBluBox(BluBox bluBox, string apiKey)
        {
            checkApiKey(apiKey);

            return BluCardController.GetAllByBluBox(bluBox);
        }

        /// <summary>
        /// Returns the result of GlobalSettingsController.Login; a wrong API key throws instead of
        /// returning false.
        /// </summary>
        public bool Login(string samName, string password, string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.Login(samName, password);
        }

        /// <summary>
        /// Stamps the current UTC time as the card's LastCardErrorReadingDateUtc attribute, keyed
        /// by bluCard.ID and the BluCard object type.
        /// </summary>
        public void SetErrorReadingDateUtc(BluCard bluCard, string apiKey)
        {
            checkApiKey(apiKey);

            AttributeController.SaveDateTimeUtc(AttributeName.LastCardErrorReadingDateUtc, DateTime.UtcNow, bluCard.ID, AttributeObjectType.BluCard);
        }

        /// <summary>
        /// The SMTP and sender getters and setters below map one-to-one onto
        /// GlobalSettingsController properties; the port methods use SmtpServerPort.
        /// </summary>
        public string SettingsGetSmtpServerAddress(string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.SmtpServer;
        }

        public int SettingsGetSmtpPort(string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.SmtpServerPort;
        }

        public string SettingsGetSmtpUserName(string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.SmtpUserName;
        }

        /// <summary>
        /// Returns the stored SMTP password as a plain string.
        /// </summary>
        public string SettingsGetSmtpPassword(string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.SmtpPassword;
        }

        public bool SettingsGetSmtpUseSsl(string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.SmtpUseSsl;
        }

        public string SettingsGetEMailSenderAddress(string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.EMailSenderAddress;
        }

        public string SettingsGetEMailSenderName(string apiKey)
        {
            checkApiKey(apiKey);

            return GlobalSettingsController.EMailSenderName;
        }

        public void SettingsSetSmtpServerAddress(string value, string apiKey)
        {
            checkApiKey(apiKey);

            GlobalSettingsController.SmtpServer = value;
        }

        public void SettingsSetSmtpPort(int value, string apiKey)
        {
            checkApiKey(apiKey);

            GlobalSettingsController.SmtpServerPort = value;
        }

        public void SettingsSetSmtpUserName(string value, string apiKey)
        {
            checkApiKey(apiKey);

            GlobalSettingsController.SmtpUserName = value;
        }

        /// <summary>
        /// SmtpUseSsl is a bool, so only true or false can be stored.
        /// </summary>
        public void SettingsSetSmtpUseSsl(bool value, string apiKey)
        {
            checkApiKey(apiKey);

            GlobalSettingsController.SmtpUseSsl = value;
        }

        public void SettingsSetSmtpPassword(string value, string apiKey)
        {
            checkApiKey(apiKey);

            GlobalSettingsController.SmtpPassword = value;
        }

        public void SettingsSetEMailSenderAddress(string value, string apiKey)
        {
            checkApiKey(apiKey);

            GlobalSettingsController.EMailSenderAddress = value;
        }

        /// <summary>
        /// Like the other setters, this stores the value without checks.
        /// </summary>
        public void SettingsSetEMailSenderName(string value, string apiKey)
        {
            checkApiKey(apiKey);

            GlobalSettingsController.EMailSenderName = value;
        }
    }
}
