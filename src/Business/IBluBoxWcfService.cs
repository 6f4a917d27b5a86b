using System;
using System.Collections.Generic;
using System.ServiceModel;
using BluBoxControlServer.Pocos;

namespace BluBoxControlServer.Business
{
    /// <summary>
    /// More documentation: http://msdn.microsoft.com/en-us/library/ms652495.aspx
    /// </summary>
    [ServiceContract]
    public interface IBluBoxWcfService
    {
        /// <summary>
        /// Get version of server.
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>Version of server</returns>
        [OperationContract]
        string GetVersion(string apiKey);

        /// <summary>
        /// Show status of bluBox card.
        /// </summary>
        /// <param name="bluCard">Blu card with credentials.</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>BluBoxCardEntry combined with is bluBox card valid and status details.</returns>
        [OperationContract]
        BluCardStatus GetStatus(BluCard bluCard, string apiKey);

        /// <summary>
        /// Stores a bluCard in the persitance.
        /// </summary>
        /// <param name="bluCard">bluCard to store.</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>Stored bluCard.</returns>
        [OperationContract]
        BluCard BluCardSave(BluCard bluCard, string apiKey);

        /// <summary>
        /// Saves credentials from selected <see cref="BluCard"/> to the persistance. Depending on result the in memory cache will store the new credentials or not.
        /// </summary>
        /// <param name="ip">ip or hostname of bluboxcard</param>
        /// <param name="port">port of bluboxcard</param>
        /// <param name="userName">username to use to login in to bluboxcard</param>
        /// <param name="password">password to use to login in to bluboxcard</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>Error message if any otherwise <see cref="String.Empty"/></returns>
        [OperationContract]
        string BluCardCheckConnection(string ip, int port, string userName, string password, string apiKey);
        /// <summary>
        /// Gets all bluCards associated with bluBox. This is a convenience method to create a nice looking overview.
        /// </summary>
        /// <param name="bluBox">bluBox</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>List of bluCards</returns>
        [OperationContract]
        List<BluCard> BluCardGetAllByBluBox(BluBox bluBox, string apiKey);

        /// <summary>
        /// Delete bluCard from persistance.
        /// </summary>
        /// <param name="bluCard">bluCard</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void BluCardDelete(BluCard bluCard, string apiKey);

        /// <summary>
        /// Gets a blucard with supplied id.
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>BluCard. Null if not found.</returns>
        [OperationContract]
        BluCard BluCardGetByID(long id, string apiKey);

        /// <summary>
        /// Save customer into persistance.
        /// </summary>
        /// <param name="customer">customer</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>Customer that is stored</returns>
        [OperationContract]
        Customer CustomerSave(Customer customer, string apiKey);

        /// <summary>
        /// Delete customer from persistance.
        /// </summary>
        /// <param name="customer">customer</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void CustomerDelete(Customer customer, string apiKey);

        /// <summary>
        /// Gets all customers present in the system sorted on customer name.
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>List of customers sorted on customer name.</returns>
        [OperationContract]
        List<Customer> CustomerGetAll(string apiKey);

        /// <summary>
        /// Gets customer by id.
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>Customer if found otherwise null</returns>
        [OperationContract]
        Customer CustomerGetByID(long id, string apiKey);

        /// <summary>
        /// Gets all bluBoxes associated with supplied customer sorted on name.
        /// </summary>
        /// <param name="customer">customer</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>List of bluboxes sorted on name.</returns>
        [OperationContract]
        List<BluBox> BluBoxGetAllByCustomer(Customer customer, string apiKey);

        /// <summary>
        /// Gets bluBox by id.
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>BluBox if found otherwise null</returns>
        [OperationContract]
        BluBox BluBoxGetByID(long id, string apiKey);

        /// <summary>
        /// Deletes bluBox from persistance.
        /// </summary>
        /// <param name="bluBox">bluBox to delete</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void BluBoxDelete(BluBox bluBox, string apiKey);

        /// <summary>
        /// Saves bluBox to persistance.
        /// </summary>
        /// <param name="bluBox">bluBox to store</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>The stored bluBox containing all changed data</returns>
        [OperationContract]
        BluBox BluBoxSave(BluBox bluBox, string apiKey);

        /// <summary>
        /// Get all errors occured withing the day limit. <see cref="SettingsGetPollingInterval"/>
        /// </summary>
        /// <param name="bluCard">bluCard to get errors for.</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>All errors occured for this bluBox today</returns>
        [OperationContract]
        List<Error> ErrorGetAllBy(BluCard bluCard, string apiKey);

        /// <summary>
        /// Resets <see cref="BluCard.LastErrorReadingDateUtc"/> to <see cref="BluBoxWcfService.EarliestDateTimeSupportedByDatabase"/>
        /// </summary>
        /// <param name="bluCard">bluCard</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void ErrorReset(BluCard bluCard, string apiKey);

        /// <summary>
        /// Sets all BluCard <see cref="BluCard.LastErrorReadingDateUtc"/> to the specified date
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SetAllErrorReadingDateUtc(string apiKey);

        /// <summary>
        /// Stores the default blu card contact person in the persistance.
        /// </summary>
        /// <param name="contactPerson">contactPerson</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SettingsSetDefaultBluCardContactPerson(string contactPerson, string apiKey);

        /// <summary>
        /// Stores the default blu card mail in the persistance.
        /// </summary>
        /// <param name="mail">Mail</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SettingsSetDefaultBluCardMail(string mail, string apiKey);

        /// <summary>
        /// Stores the polling inverval in the persistance.
        /// </summary>
        /// <param name="interval">Seconds</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SettingsSetPollingInterVal(int interval, string apiKey);

        /// <summary>
        /// Stores the error backlog in the persistance.
        /// </summary>
        /// <param name="interval">Days</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SettingsSetErrorBacklogDays(int interval, string apiKey);

        /// <summary>
        /// Stores BluBoxControl login in the persistance.
        /// </summary>
        /// <param name="samName">SAM account name</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SettingsSetBluBoxControlSamName(string samName, string apiKey);

        /// <summary>
        /// Stores BluBoxControl login in the persistance.
        /// </summary>
        /// <param name="password">Plain text password</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SettingsSetBluBoxControlPassword(string password, string apiKey);

        /// <summary>
        /// Gets the default BluCard contact person from persistance.
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>Default BluCard contact person. </returns>
        [OperationContract]
        string SettingsGetDefaultBluCardContactPerson(string apiKey);

        /// <summary>
        /// Gets the default BluCard mail from persistance.
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>Default BluCard mail.</returns>
        [OperationContract]
        string SettingsGetDefaultBluCardMail(string apiKey);

        /// <summary>
        /// Gets polling interval in seconds.
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>Seconds</returns>
        [OperationContract]
        int SettingsGetPollingInterval(string apiKey);

        /// <summary>
        /// Gets error backlog in days.
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>Days</returns>
        [OperationContract]
        int SettingsGetErrorBacklogDays(string apiKey);

        /// <summary>
        /// Gets sam account name/ user name used to identify errors in the bluboxcontrol error database table.
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>BluBoxControl SAM account name</returns>
        [OperationContract]
        string SettingGetBluBoxControlSamName(string apiKey);


        /// <summary>
        /// Gets password used to identify errors in the bluboxcontrol error database table.
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>BluBoxControl password</returns>
        [OperationContract]
        string SettingGetBluBoxControlPassword(string apiKey);

        /// <summary>
        /// Logs in with SAM account name and password. This should identifay if the server can actually use and show BluBoxControl errors.
        /// </summary>
        /// <param name="samName">SAM account name</param>
        /// <param name="password">Password</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>Return true upon success otherwise false.</returns>
        [OperationContract]
        bool Login(string samName, string password, string apiKey);

        /// <summary>
        /// Sets the read date for errors in the error database. Errors produced before that time are never shown by the server again.
        /// </summary>
        /// <param name="bluCard">bluCard</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SetErrorReadingDateUtc(BluCard bluCard, string apiKey);

        /// <summary>
        /// Gets smtp server address such as mail.somename.com
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>smtp server address such as mail.somename.com</returns>
        [OperationContract]
        string SettingsGetSmtpServerAddress(string apiKey);

        /// <summary>
        /// Gets smtp port used to send mail to blucardsupport
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>smtp port</returns>
        [OperationContract]
        int SettingsGetSmtpPort(string apiKey);

        /// <summary>
        /// Gets smtp username used to send mail to blucardsupport
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>>smtp username</returns>
        [OperationContract]
        string SettingsGetSmtpUserName(string apiKey);

        /// <summary>
        /// Gets smtp password used to send mail to blucardsupport
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>>smtp password</returns>
        [OperationContract]
        string SettingsGetSmtpPassword(string apiKey);

        /// <summary>
        /// Gets if SSL should be used for the smtp server
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns> SSL should be used for the smtp server</returns>
        [OperationContract]
        bool SettingsGetSmtpUseSsl(string apiKey);

        /// <summary>
        /// Gets eMailSenderAddress used to send mail to blucardsupport
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>eMailSenderAddress</returns>
        [OperationContract]
        string SettingsGetEMailSenderAddress(string apiKey);
        /// <summary>
        /// Gets eMailSenderName used to send mail to blucardsupport
        /// </summary>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        /// <returns>eMailSenderName</returns>
        [OperationContract]
        string SettingsGetEMailSenderName(string apiKey);

        /// <summary>
        /// Sets smtp server address such as mail.somename.com that is used to send mail to blucardsupport
        /// </summary>
        /// <param name="value">smtp server address such as mail.somename.com</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SettingsSetSmtpServerAddress(string value, string apiKey);

        /// <summary>
        /// Sets smtp port used to send mail to blucardsupport
        /// </summary>
        /// <param name="value">smtp port</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SettingsSetSmtpPort(int value, string apiKey);

        /// <summary>
        ///  Sets smtp username used to send mail to blucardsupport
        /// </summary>
        /// <param name="value">smtp username</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SettingsSetSmtpUserName(string value, string apiKey);

        /// <summary>
        ///  Sets smtp password used to send mail to blucardsupport
        /// </summary>
        /// <param name="value">smtp password</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SettingsSetSmtpPassword(string value, string apiKey);

        /// <summary>
        ///  Sets use SSL for all communication with the smtp server.
        /// </summary>
        /// <param name="value">True if SSL should be used when communicating with the smtp server; otherwise false.</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SettingsSetSmtpUseSsl(bool value, string apiKey);

        /// <summary>
        /// Sets eMailSenderAddress used to send mail to blucardsupport
        /// </summary>
        /// <param name="value">eMailSenderAddress</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SettingsSetEMailSenderAddress(string value, string apiKey);

        /// <summary>
        /// Sets eMailSenderName used to send mail to blucardsupport
        /// </summary>
        /// <param name="value">eMailSenderName</param>
        /// <param name="apiKey">API key that allows you to use the web service</param>
        [OperationContract]
        void SettingsSetEMailSenderName(string value, string apiKey);
    }
}
