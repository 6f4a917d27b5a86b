/*
 * Sends one mail message through SMTP and logs both the attempt and any failure. SendEMailMessage
 * chooses an SmtpClient constructor based on whether a server and a port were given. It attaches
 * credentials through SetCredentials and disposes the client after sending. safeResolveIPAddress
 * only provides an IP for the log lines, returning an empty string instead of throwing when the
 * lookup hits a socket error.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;

namespace BluBoxControlServer.Tools
{
    public static class EMailHelper
    {
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static void SendEMailMessage(MailMessage message, string smtpServer, int smtpServerPort, string smtpUserName, string smtpPassword, bool useSsl)
        {
            SmtpClient client;
            try
            {
                // This logs the full body and does a DNS lookup before any client exists. An
                // unresolvable host is logged with an empty IP and fails when sending.
                Log.Instance.Info(string.Format("Sending e-mail message. SMTP server: '{0}' (IP '{1}'), sender: '{2}', receiver: '{3}', subject: '{4}', body: '{5}', use SSL: '{6}'.", smtpServer, safeResolveIPAddress(smtpServer), message.From, message.To, message.Subject, message.Body, useSsl));
               
                // With no server, the parameterless client takes its host, port and credentials
                // from application configuration, and the user name and password arguments are
                // ignored.
                if (string.IsNullOrEmpty(smtpServer))
                {
                    client = new SmtpClient();
                }
                else
                {
                    // A port of 0 counts as unset, so the host-only constructor keeps the default
                    // SMTP port, 25.
                    if (smtpServerPort != 0)
                    {
                        client = new SmtpClient(smtpServer, smtpServerPort);
                        SetCredentials(smtpUserName, client, smtpPassword);
                    }
                    else
                    {
                        client = new SmtpClient(smtpServer);
                        SetCredentials(smtpUserName, client, smtpPassword);
                    }
                }
                // Every branch assigns client, so this block disposes it even when Send throws.
                using (client)
                {
                    client.EnableSsl = useSsl;
                    client.Send(message);
                }
            }
            catch (Exception err)
            {
                // Logs the details, which repeats the DNS lookup, and then rethrows with the
                // original stack so callers still see the failure.
                Log.Instance.ErrorException(string.Format("Error sending e-mail message. SMTP server: '{0}' (IP '{1}'), sender: '{2}', receiver: '{3}', subject: '{4}', body: '{5}', error: '{6}'.", smtpServer, safeResolveIPAddress(smtpServer), message.From, message.To, message.Subject, message.Body, err.Message), err);
                throw;
            }
        }

        private static void SetCredentials(string smtpUserName, SmtpClient client, string smtpPassword)
        {
            // A null, empty or whitespace user name leaves Credentials unset, so no credentials
            // are sent.
            if (!string.IsNullOrWhiteSpace(smtpUserName))
            {
                client.Credentials = new NetworkCredential(smtpUserName, smtpPassword);
            }
        }

        private static string safeResolveIPAddress(string hostName)
        {
            if (string.IsNullOrEmpty(hostName))
            {
                return string.Empty;
            }

            IPHostEntry iphostentry;
            try
            {
                iphostentry = Dns.GetHostEntry(hostName);
            }
            catch (SocketException)
            {
                return string.Empty;
            }

            // A lookup can succeed and still return no addresses; when it returns several, only
            // the first is logged.
            if (iphostentry.AddressList == null || iphostentry.AddressList.Length == 0)
            {
                return string.Empty;
            }

            return iphostentry.AddressList[0].ToString();
        }

       
    }

    
}
