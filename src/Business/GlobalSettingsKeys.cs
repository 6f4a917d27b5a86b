/*
 * Holds string keys for global settings, each being the lowercased name of one of the first ten
 * AttributeName members. There is no key here for the SMTP user name, SMTP password or SSL flag,
 * and nothing makes these strings and the enum stay in step.
 */
namespace BluBoxControlServer.Business
{
    public static class GlobalSettingsKeys
    {
        public const string DefaultBluCardMail = "defaultblucardmail";

        public const string BluBoxControlSamName = "bluboxcontrolsamname";
        public const string BluBoxControlPassword = "bluboxcontrolpassword";
        public const string DefaultBluCardContactPerson = "defaultblucardcontactperson";
        public const string SmtpServer = "smtpserver";
        public const string SmtpServerPort = "smtpserverport";
        public const string EMailSenderAddress = "emailsenderaddress";
        public const string EMailSenderName = "emailsendername";
        public const string PollInterval = "pollinterval";
        public const string ErrorBacklogDays = "errorbacklogdays";
    }
}
