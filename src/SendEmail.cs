/*
 * Sends one mail message over SMTP from plain string inputs. SendEmailMessage uses StringToArray
 * to split the recipient and attachment strings on '*'. It adds each non-blank, parseable address
 * to To, CC or Bcc and each file that exists as an attachment, then sets a plain-text or HTML body
 * view. It then configures an SmtpClient with SSL and either explicit or default credentials and
 * sends. An exception from any step is caught inside the method, so callers never receive one.
 * CreateMail calls SendEmailMessage with fixed sample values.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
namespace CYVATRA.SendEmailApplication
{
    [Guid("45984C28-1B33-468E-BE4F-BDEEBF552CFE")]
    public class SendEmail : ISendEmail
    {
        public SendEmail()
        {
        }

        public void SendEmailMessage(string arrTo, string arrCC, string arrBCC, string inSMTPServer, string strFrom, int inPort, string arrAttachments, bool inSSL, bool inRequireAuth, String inBody, string strSubject, string inSMTPUsername, string inPassword, bool IsHtml)
        {
            try
            {


                // Each list arrives as one '*'-separated string; a null or empty input becomes
                // null, which the null checks below treat as having no entries.
                String[] SingleTo = StringToArray(arrTo);
                String[] SingleCC = StringToArray(arrCC);
                String[] SingleBCC = StringToArray(arrBCC);
                String[] SingleAttachment = StringToArray(arrAttachments);


                using MailMessage msg = new MailMessage();
                // The trimmed sender serves as both address and display name; a null strFrom
                // throws here and ends the whole send through the outer catch.
                msg.From = new MailAddress(strFrom.Trim(), strFrom.Trim());

                if (SingleTo != null)
                {
                    for (int i = 0; i < SingleTo.Count(); i++)
                    {
                        // Entries are trimmed before the blank check, so "a@x* *b@x" adds two
                        // addresses: the space-only entry survives the split but is skipped here.
                        if (SingleTo[i].Trim().Length > 0)
                        {
                            // A malformed address throws from the MailAddress constructor; the
                            // empty catch drops only that entry so the remaining ones are still
                            // added.
                            try
                            {
                                msg.To.Add(new MailAddress(SingleTo[i].Trim()));
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                if (SingleCC != null)
                {
                    // CC entries follow the same trim, skip and per-entry catch rules as To.
                    for (int i = 0; i < SingleCC.Count(); i++)
                    {
                        if (SingleCC[i].Trim().Length > 0)
                        {
                            try
                            {
                                msg.CC.Add(new MailAddress(SingleCC[i].Trim()));
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                if (SingleBCC != null)
                {
                    // Bcc entries follow the same rules as well.
                    for (int i = 0; i < SingleBCC.Count(); i++)
                    {
                        if (SingleBCC[i].Trim().Length > 0)
                        {
                            try
                            {
                                msg.Bcc.Add(new MailAddress(SingleBCC[i].Trim()));
                            }
                            catch
                            {
                            }
                        }
                    }
                }


                if (SingleAttachment != null && SingleAttachment.Count() > 0)
                {
                    foreach (string attachment in SingleAttachment)
                    {
                        if (attachment.Trim().Length > 0)
                        {
                            // Paths not found on disk are skipped instead of letting the
                            // Attachment constructor throw and abort the send.
                            if (System.IO.File.Exists(attachment.Trim()))
                            {
                                msg.Attachments.Add(new Attachment(attachment.Trim()));
                            }
                        }
                    }
                }

                msg.Subject = strSubject.Trim();
                string body = inBody.Trim();

                // The plain-text view is built first and replaced when IsHtml is set, so exactly
                // one alternate view is added.
                AlternateView bodyView = AlternateView.CreateAlternateViewFromString(body, new System.Net.Mime.ContentType("text/plain"));

                if (IsHtml)
                {
                    bodyView = AlternateView.CreateAlternateViewFromString(body, new System.Net.Mime.ContentType("text/html"));
                    msg.IsBodyHtml = true;
                }

                msg.AlternateViews.Add(bodyView);


                using SmtpClient smtp = new SmtpClient(inSMTPServer, inPort);
                smtp.EnableSsl = inSSL;

                // With authentication the given username and password are sent; without it the
                // client uses the current security context's default credentials.
                if (inRequireAuth)
                {
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = new NetworkCredential(inSMTPUsername, inPassword);
                }
                else
                {
                    smtp.UseDefaultCredentials = true;
                }

                // Send blocks until the server accepts or rejects the message; an SMTP failure
                // lands in the catch below.
                smtp.Send(msg);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null rather than an empty array for null or empty input; "a**b" yields ["a","b"]
        /// because empty entries are removed.
        /// </summary>
        private static String[] StringToArray(string stringToConvert)
        {
            if (!string.IsNullOrEmpty(stringToConvert))
            {
                return stringToConvert.Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Sends a fixed sample: two addresses each for To, CC and Bcc, one attachment path, SSL
        /// and authentication on, and a plain-text body.
        /// </summary>
        public void CreateMail()
        {
            String to = "user1@mail.example*user2@mail.example";
            String cc = "user1@mail.example*user2@mail.example";
            String bcc = "user1@mail.example*user2@mail.example";
            string SMTPServer = "smtp.gmail.com";
            string from = "sender@mail.example";
            int port = 25;
            string Attachments = "C:\\SyncTest1\\btnDownload.gif";
            bool useSSL = true;
            bool requireAuth = true;
            string Message = "Hi";
            string Subject = "Hello";
            string UserName = "sender@mail.example";
            string Password = "<PASSWORD>";
            bool Html = false;

            SendEmailMessage(to, cc, bcc, SMTPServer, from, port, Attachments, useSSL, requireAuth, Message, Subject, UserName, Password, Html);
        }
    }
}
