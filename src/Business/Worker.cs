/*
 * Checks card status in the background and sends throttled error emails. UpdateCardStatus clones
 * the card and queues doUpdateCardStatus on the thread pool. That method marks the card as in
 * request mode, reads its status, records errors and decides whether to notify by error type and
 * by the last stored error. On every path through its try block it clears request mode and stamps
 * the update time. A cancel delegate is checked between steps, and notification mails go to the
 * box's addresses as Bcc using the SMTP settings from GlobalSettingsController.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using BluBoxControlServer.Pocos;
using BluBoxControlServer.Tools;
using BluBoxControlServer.App;
using System.Net.Mail;
using System.Configuration;
using System.Globalization;

namespace BluBoxControlServer.Business
{
    internal class Worker
    {
        /// <summary>
        /// Throws StopProcessingException when a delegate is supplied and it asks to cancel. A null
        /// delegate means the work never cancels.
        /// </summary>
        private static void checkThrowCancel( WantCancelDelegate wantCancel)
        {
            if (wantCancel != null && wantCancel())
            {
                Log.Instance.Info("Wanted to cancel. Exiting.");
                throw new StopProcessingException();
            }
        }

        /// <summary>
        /// Returns as soon as the work item is queued. The background work gets a clone, so later
        /// changes by the caller to the passed card are not seen by it.
        /// </summary>
        public void UpdateCardStatus(BluCard bluCard, WantCancelDelegate  wantCancel)
        {
            var clonedCard = BluCardController.Clone(bluCard);
            Log.Instance.Info(string.Format("Adding card {0} to ThreadPoolQueue.", bluCard.ID));
            ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        doUpdateCardStatus(clonedCard, wantCancel);
                    }
                    catch (StopProcessingException)
                    {

                    }
                });
            Log.Instance.Info(string.Format("Added card {0} to ThreadPoolQueue.", bluCard.ID));
        }

        /// <summary>
        /// Cancel checks run inside the try below, so a StopProcessingException raised there is
        /// caught and logged by the general catch like any other exception. The finally block still
        /// runs in that case.
        /// </summary>
        private static void doUpdateCardStatus(BluCard bluCard, WantCancelDelegate  wantCancel)
        {
            BluCardController.SetRequestModeOn(bluCard);

            try
            {
                Log.Instance.Info(string.Format("Thread {0} - Start to read the status of card {1}.", Thread.CurrentThread.ManagedThreadId, bluCard.ID));
                BluCardStatus status = BluCardController.GetStatus(bluCard);
                
                checkThrowCancel(wantCancel);
                
                // Old error records are pruned on every status check, whether or not this card has
                // an error.
                BluCardErrorController.DeleteOldValues();
                
                if (status.HasError)
                {
                    Log.Instance.Info(string.Format("Thread {0} - Log errors of card {1}.", Thread.CurrentThread.ManagedThreadId, bluCard.ID));
                    BluCardErrorController.LogError(status);
                    checkThrowCancel(wantCancel);

                    bool sendNotification = false;
                    // Data errors notify at once when the error details differ from the last
                    // stored ones, and repeat only after the remind interval. Transport errors
                    // always use the interval. Any other error type is logged but never notifies.
                    if (status.ErrorType == BluCardStatusError.Data)
                    {
                        Log.Instance.Info("Data error evaluated. Checking to send notification.");
                        if (AttributeController.Load(AttributeName.LastCardError, status.BluCardID, AttributeObjectType.BluCard) == status.ErrorDetailsType.ConvertToString())
                        {
                            sendNotification = IsTimeToSendNewNotification(bluCard);
                        }
                        else
                        {
                            Log.Instance.Info(string.Format("Sending error notification email for card {0}, because different than previous card error.", bluCard.ID));
                            sendNotification = true;
                        }
                    }
                    else if (status.ErrorType == BluCardStatusError.Transport)
                    {
                        Log.Instance.Info("Connection error evaluated. Checking to send notification.");
                        sendNotification = IsTimeToSendNewNotification(bluCard);
                    }

                    checkThrowCancel(wantCancel);

                    if (sendNotification)
                    {
                        // The error and its time are stored before the mail is sent, so the remind
                        // interval starts even if sending fails.
                        AttributeController.Save(AttributeName.LastCardError, status.ErrorDetailsType.ConvertToString(), status.BluCardID, AttributeObjectType.BluCard);
                        AttributeController.SaveDateTimeUtc(AttributeName.LastCardErrorDateUtc, DateTime.UtcNow, status.BluCardID, AttributeObjectType.BluCard);
                        Log.Instance.Info(string.Format("Thread {0} - Send error notification for card {1}.", Thread.CurrentThread.ManagedThreadId, bluCard.ID));
                        SendNotificationMail(bluCard, status);                      
                    }
                }
                else
                {
                    // Storing the current details when there is no error means a later data error
                    // will differ from them and notify at once.
                    AttributeController.Save(AttributeName.LastCardError, status.ErrorDetailsType.ConvertToString(), status.BluCardID, AttributeObjectType.BluCard);
                }
            }
            catch (Exception e)
            {
                Log.Instance.Info(string.Format("Thread {0} - Exception by reading status of card {1}.", Thread.CurrentThread.ManagedThreadId, bluCard.ID));
                Log.Instance.Error(e);
            }
            finally
            {
                BluCardController.SetRequestModeOff(bluCard);
                BluCardController.UpdateLastStatusUpdateTime(bluCard);                
            }

            Log.Instance.Info(string.Format("Thread {0} - Successfully read the status from card {1}.", Thread.CurrentThread.ManagedThreadId, bluCard.ID));
        }

        /// <summary>
        /// Returns false while the last notification is within the configured number of minutes.
        /// Example: last at 10:00 UTC with 30 minutes configured gives false until 10:30 UTC. A
        /// missing setting converts to 0, and then only a stored time in the future blocks the
        /// mail.
        /// </summary>
        private static bool IsTimeToSendNewNotification(BluCard bluCard)
        {
            double remindMinutes = Convert.ToDouble(ConfigurationManager.AppSettings["RemindNotificationMinutes"], CultureInfo.InvariantCulture);
            DateTime lastErrorDateUtc = AttributeController.LoadDateTimeUtc(AttributeName.LastCardErrorDateUtc, bluCard.ID, AttributeObjectType.BluCard);

            if (lastErrorDateUtc.AddMinutes(remindMinutes) > DateTime.UtcNow)
            {
                Log.Instance.Info(string.Format("NOT sending error notification email for card {0}, because notified already within the last {1} minutes. ", bluCard.ID, remindMinutes));
                Log.Instance.Info(string.Format("Last error at: {0}. Next time to send notification at: {1}", lastErrorDateUtc.ToLocalTime(), lastErrorDateUtc.ToLocalTime().AddMinutes(remindMinutes)));
                return false;
            }

            Log.Instance.Info(string.Format("Sending error notification email for card {0}, because notified more than {1} minutes ago.", bluCard.ID, remindMinutes));
            return true;
        }

        /// <summary>
        /// Nothing is sent when no SMTP server is configured.
        /// </summary>
        private static void SendNotificationMail(BluCard bluCard, BluCardStatus status)
        {
            if(string.IsNullOrEmpty(GlobalSettingsController.SmtpServer))
            {
                Log.Instance.Warn("No SMTP server specified, not sending out email.");
                return;
            }
            
            var box = BluBoxController.GetByID(bluCard.BluBoxID);
            var bodytext = CreateBody(bluCard, status);
            var mail = new MailMessage()
                           {
                               SubjectEncoding = Encoding.UTF8,
                               BodyEncoding = Encoding.UTF8,
                               IsBodyHtml = true,
                               Subject = "BluBoxControl error notification",
                               Body = bodytext
                           };
            // The box's EMail field holds comma-separated addresses. Example: "a@x, b@y" adds two
            // Bcc recipients after trimming.
            var adrs = box.EMail.Split(',');
            foreach(var adr in adrs)
            {
                mail.Bcc.Add(adr.Trim());
            }                
            mail.Sender = new MailAddress(GlobalSettingsController.EMailSenderAddress, GlobalSettingsController.EMailSenderName);
            mail.From = new MailAddress(GlobalSettingsController.EMailSenderAddress, GlobalSettingsController.EMailSenderName);

            // Only SmtpException is caught and logged, and other exceptions reach the caller's
            // catch block.
            try
            {
                EMailHelper.SendEMailMessage(mail, GlobalSettingsController.SmtpServer, GlobalSettingsController.SmtpServerPort, GlobalSettingsController.SmtpUserName, GlobalSettingsController.SmtpPassword, GlobalSettingsController.SmtpUseSsl);
            }
            catch (SmtpException smtpEx)
            {
                Log.Instance.Error("Error during email sending.", smtpEx);
            }
        }

        /// <summary>
        /// Builds an HTML body from the box details, the card address and the error description.
        /// Newlines in the description are turned into &lt;br /&gt; tags so the lines stay separate
        /// in HTML.
        /// </summary>
        private static string CreateBody(BluCard bluCard, BluCardStatus status)
        {
            var box = BluBoxController.GetByID(bluCard.BluBoxID);
            var body = new StringBuilder();

            body.AppendLine("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">");
            body.AppendLine(string.Format("BluBox Name: {0}<br />", box.Name));
            body.AppendLine(string.Format("BluBox Contact person: {0}<br />", box.ContactPerson));
            body.AppendLine(string.Format("BluBox Contact person email: {0}<br />", box.EMail));
            body.AppendLine(string.Format("BluBox Address: {0}<br />", box.Address));
            body.AppendLine("<br />");
            body.AppendLine(string.Format("Card IP: {0}<br />", bluCard.IP));
            body.AppendLine(string.Format("Card Port: {0}<br />", bluCard.Port));
            body.AppendLine(string.Format("Web interface: http://{0}:{1}<br />", bluCard.IP, bluCard.Port));
            body.AppendLine("<br />");
            body.AppendLine(string.Format("Error description:<br /> {0}<br />", status.ErrorDescription.Replace(Environment.NewLine, "<br />")));


            return body.ToString();
        }
    }
}
