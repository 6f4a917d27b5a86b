/*
 * Declares the enumerations that name stored attributes and the kinds of object, global setting or
 * card, that an attribute can belong to.
 */
namespace BluBoxControlServer.Business
{
    public enum AttributeName
    {
        DefaultBluCardMail = 0,
        BluBoxControlSamName = 1,
        BluBoxControlPassword = 2,
        DefaultBluCardContactPerson = 3,
        /// <summary>
        /// From here the values continue implicitly from 3, so SmtpServer is 4 and SmtpUseSsl is
        /// 15; inserting a member renumbers every later one.
        /// </summary>
        SmtpServer,
        SmtpServerPort,
        EMailSenderAddress,
        EMailSenderName,
        PollInterval,
        ErrorBacklogDays,
        LastCardError,
        LastCardErrorDateUtc,
        LastCardErrorReadingDateUtc,
        SmtpUserName,
        SmtpPassword,
        SmtpUseSsl
    }

    public enum AttributeObjectType
    {
        GlobalSetting,
        BluCard
    }
}
