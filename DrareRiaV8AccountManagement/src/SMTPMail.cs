/*
 * Sends notification mail over SMTP about a user principal, an error text, or both, configured
 * from the stored application settings. The constructor reads the settings XML, writing default
 * settings back when none are stored. It builds a client only when mail is enabled and both a
 * server and a recipient are set. While no client exists, SendMail does nothing.
 */
using System;
using System.Net.Mail;
using System.DirectoryServices.AccountManagement;
using DrareRia.V8AccountManagement.Properties;

namespace DrareRia.V8AccountManagement
{
    class SMTPMail
    {
        const string mailSubject = "V8AccountManagement";
        const string mailFrom = "no_reply@v8accountmanagement.complus";

        /// <summary>
        /// Stays null unless the constructor found mail enabled with a server and a recipient, and
        /// SendMail tests it to decide whether to send.
        /// </summary>
        SmtpClient m_Client;

        string m_To;

        public SMTPMail()
        {
            // The stored setting is a string; the cast runs the implicit XML conversion in
            // SMTPMailSettings, which throws on a null or empty string, so an empty one is not cast.
            SMTPMailSettings mailSettings = String.IsNullOrEmpty(Settings.Default.MailSettings) ? null : (SMTPMailSettings)Settings.Default.MailSettings;

            if (mailSettings == null)
            {
                mailSettings = new SMTPMailSettings();
                // Persists the defaults (disabled, localhost, port 25) so later runs find a stored
                // value; because Enabled is false, no client is built below.
                Settings.Default.MailSettings = (string)mailSettings;
                Settings.Default.Save();
            }

            if (mailSettings.Enabled && !String.IsNullOrEmpty(mailSettings.Server) && !String.IsNullOrEmpty(mailSettings.To))
            {
                m_To = mailSettings.To;
                m_Client = new SmtpClient(mailSettings.Server, mailSettings.Port);
                // Explicit credentials are used only when a user name is set; otherwise the
                // process's default credentials are offered to the server.
                if (!String.IsNullOrEmpty(mailSettings.User))
                {
                    m_Client.UseDefaultCredentials = false;
                    m_Client.Credentials = new System.Net.NetworkCredential(mailSettings.User, mailSettings.Password);
                }
                else
                {
                    m_Client.UseDefaultCredentials = true;
                }

                m_Client.EnableSsl = mailSettings.UseSSL;
            }
        }

        public void SendMail(UserPrincipal user, String ErrMessage)
        {
            if (m_Client != null)
            {
                MailMessage message = new MailMessage(mailFrom, m_To);

                message.Subject = mailSubject;

                if (user != null)
                {
                    message.Body = String.Format(Resources.NewUserLog, user.Name, user.UserPrincipalName, user.Sid.Value);
                }
                if (!String.IsNullOrEmpty(ErrMessage))
                {
                    // Example: with a user and ErrMessage "x", the body is the user line, a
                    // newline, then x; with no user, the body is only the error text.
                    if (!String.IsNullOrEmpty(message.Body)) message.Body += '\n';
                    message.Body += ErrMessage;
                }

                try
                {
                    // SendAsync returns before delivery, so the catch only covers exceptions
                    // raised while starting the send; the string is passed as the user state of
                    // the completion event.
                    m_Client.SendAsync(message, "AuditMail");
                }
                catch
                {
                    // Just dump error
                }
            }
        }
    }
}
