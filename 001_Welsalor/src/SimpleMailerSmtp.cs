/*
 * Sends the mail over SMTP with MailKit. GetAsMimeMessage turns the base-class state into a
 * MimeMessage with addresses, priority, HTML or text body, receipt headers, a Message-Id and
 * attachments. Send then connects, authenticates when credentials are set, sends the message and
 * disconnects. After a successful Send, LastSentMessage holds the MimeMessage and SentMessage
 * holds a model built from it; on failure both keep their earlier values.
 */
using Welsalor.Helpers;
using Welsalor.Models;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using System;

namespace Welsalor
{
    public class SimpleMailerSmtp : SimpleMailerBase
    {
        protected override MODE Mode { get => MODE.SMTP; }

        public string Server { get; set; }
        public string SmtpLogin { get; set; }
        public string SmtpPassword { get; set; }
        public int? Port { get; set; }

        /// <summary>
        /// A null value means TLS is on, because Send defaults to true.
        /// </summary>
        public bool? EnableSsl { get; set; }

        /// <summary>
        /// Last message created in fn. Send();
        /// </summary>
        public MimeMessage LastSentMessage { get; private set; }        

        public SimpleMailerSmtp(string server, int? port, bool? enableSsl, string smtpLogin, string smtpPassword)
        {
            this.Server = server;
            this.SmtpLogin = smtpLogin;
            this.SmtpPassword = smtpPassword;
            this.Port = port;
            this.EnableSsl = enableSsl;
            this.IsBodyHtml = true;
        }

        /// <summary>
        /// Passes empty credentials, so Send skips authentication.
        /// </summary>
        public SimpleMailerSmtp(string server, int? port, bool? enableSsl) : this(server, port, enableSsl, "", "")
        {
        }

        public string ReturnReceiptTo { get; set; }
        public string DispositionNotificationTo { get; set; }

        /// <summary>
        /// Can be called on its own to inspect the message without sending it. When only one of
        /// From and Sender is set, it fills both headers.
        /// </summary>
        public MimeMessage GetAsMimeMessage()
        {
            var from = this.FromAddress;
            var sender = this.SenderAddress;
            if (from == null)
                from = sender;

            if (sender == null)
                sender = from;

            var message = new MimeMessage()
            {
                Sender = sender.ToMailboxAddress(),
                Subject = this.Subject,
                Priority = MailKitHelper.GetPriority(this.Priority)
            };

            message.From.Add(from.ToMailboxAddress());

            // Body and attachments are collected in the builder and turned into the MIME body only
            // at the end, after every attachment has been added.
            BodyBuilder bodyBuilder = new BodyBuilder();
            if (this.IsBodyHtml)
                bodyBuilder.HtmlBody = this.Body;
            else
                bodyBuilder.TextBody = this.Body;

            foreach (var to in ToRecipients)
            {
                message.To.Add(to.ToMailboxAddress());
            }

            foreach (var cc in CcRecipients)
            {
                message.Cc.Add(cc.ToMailboxAddress());
            }

            foreach (var bcc in BccRecipients)
            {
                message.Bcc.Add(bcc.ToMailboxAddress());
            }

            if (ReplyToAddresses != null)
            {
                foreach (var replyTo in ReplyToAddresses)
                {
                    message.ReplyTo.Add(replyTo.ToMailboxAddress());
                }
            }

            // Each receipt header is added only when a value is given, and the string is written
            // as it is, without address parsing.
            if (!string.IsNullOrEmpty(ReturnReceiptTo))
                message.Headers.Add("Return-Receipt-To", ReturnReceiptTo);


            if (!string.IsNullOrEmpty(DispositionNotificationTo))
                message.Headers.Add("Disposition-Notification-To", DispositionNotificationTo);


            // The Message-Id header the new MimeMessage already has is replaced, either with the
            // caller's id or a new one, so the message carries exactly one.
            message.Headers.Replace("Message-Id", GetOrCreateMessageId(sender));

            if (Attachments != null && Attachments.Count > 0)
            {
                foreach (var attachment in Attachments)
                {
                    // A blank ContentType leaves the type to MimeKit. Otherwise ContentType.Parse
                    // reads the string and throws on a malformed value, which makes Send return
                    // false.
                    if (string.IsNullOrWhiteSpace(attachment.ContentType))
                        bodyBuilder.Attachments.Add(attachment.Name, attachment.RealContentBytes);
                    else
                        bodyBuilder.Attachments.Add(attachment.Name, attachment.RealContentBytes, MimeKit.ContentType.Parse(attachment.ContentType));
                }
            }

            message.Body = bodyBuilder.ToMessageBody();
            return message;
        }

        private string GetOrCreateMessageId(WelsalorEmailAddress senderAddress)
        {
            if (!string.IsNullOrWhiteSpace(MessageId))
            {
                if (!MessageId.StartsWith("<"))
                    return "<" + MessageId + ">";
                else
                    return MessageId;
            }

            string domain = "localhost";
            if (senderAddress != null && !string.IsNullOrWhiteSpace(senderAddress.Email) && senderAddress.Email.Contains("@"))
            {
                // Takes the text between the first '@' and any second one. Without a sender e-mail
                // containing '@', the domain stays localhost.
                domain = senderAddress.Email.Split('@')[1];
            }
            
            return string.Format("<{0:N}@{1}>", Guid.NewGuid(), domain);
        }

        public override bool Send()
        {
            try
            {
                var message = GetAsMimeMessage();
                using (var client = new SmtpClient())
                {
                    // A null Port is passed on as 0, which lets MailKit pick its default port for
                    // the chosen TLS mode.
                    int port = 0;
                    if (Port.HasValue)
                    {
                        port = Port.Value;
                    }
                    bool useSsl = true;
                    if (EnableSsl.HasValue)
                    {
                        useSsl = EnableSsl.Value;
                    }
                    // Port 587 upgrades with STARTTLS and fails when the server does not offer
                    // it, unless EnableSsl is false, which upgrades only when offered; for other
                    // ports, EnableSsl decides implicit TLS and defaults to on.
                    if (port == 587)
                    {
                        client.Connect(Server, port, useSsl ? SecureSocketOptions.StartTls : SecureSocketOptions.StartTlsWhenAvailable);
                    }
                    else
                    {
                        client.Connect(Server, port, useSsl);
                    }
                    // Authenticates only when both login and password are non-empty.
                    if (!string.IsNullOrEmpty(this.SmtpLogin) && !string.IsNullOrEmpty(this.SmtpPassword))
                    {
                        client.Authenticate(this.SmtpLogin, this.SmtpPassword);
                    }
                    client.Send(message);
                    // Passing true sends QUIT before the connection closes.
                    client.Disconnect(true);

                    // Set only after the server accepted the message, so a failed Send leaves the
                    // previous values in place.
                    this.LastSentMessage = message;
                    this.SentMessage = MailKitHelper.CreateWelsalorEmailMessage(message);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                return false;
            }
        }
    }
}
