using Welsalor.Helpers;
using Welsalor.Models;
using MailKit.Net.Smtp;
using MimeKit;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;

namespace Welsalor
{
    /// <summary>
    /// This mailer will send emails using SMTP with Google OAuth via MailKit
    /// </summary>
    public class SimpleMailerSmtpGoogleOAuth : SimpleMailerBase
    {
        /// <summary>
        /// Sends via SMTP
        /// </summary>
        protected override MODE Mode => MODE.SMTP;

        /// <summary>
        /// Connect to the Gmail SMTP server as this user
        /// </summary>
        public string SmtpLogin { get; set; }

        /// <summary>
        /// The OAuth 2.0 token returned from a successful authentication
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// Get the last message sent via SMTP
        /// Only populated after Send() is called
        /// </summary>
        public MimeMessage LastSentMessage { get; private set; }

        /// <summary>
        /// Messages built by this mailer default to an HTML body; set IsBodyHtml to false after
        /// construction to send plain text.
        /// </summary>
        public SimpleMailerSmtpGoogleOAuth(string smtpLogin, string accessToken)
        {
            SmtpLogin = smtpLogin;
            AccessToken = accessToken;
            IsBodyHtml = true;
        }

        /// <summary>
        /// Returns a refreshed access token given the client ID, client secret, and refresh token obtained from the initial authorization
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="clientSecret"></param>
        /// <param name="refreshToken"></param>
        /// <returns></returns>
        public static OAuthToken RenewToken(string clientId, string clientSecret, string refreshToken)
        {
            // A blank or whitespace refresh token returns null at once, so callers must handle
            // null as well as exceptions.
            if (string.IsNullOrWhiteSpace(refreshToken))
                return null;

            // This sets the protocol for the whole process, not just this client, so every later
            // connection made through ServicePointManager in the same application domain is
            // limited to TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            using (HttpClient client = new HttpClient())
            {
                var values = new List<KeyValuePair<string, string>>();
                values.Add(new KeyValuePair<string, string>("client_id", clientId));
                values.Add(new KeyValuePair<string, string>("client_secret", clientSecret));
                values.Add(new KeyValuePair<string, string>("refresh_token", refreshToken));
                values.Add(new KeyValuePair<string, string>("grant_type", "refresh_token"));
                var content = new FormUrlEncodedContent(values);
                // The request is waited on synchronously, so a network failure or cancellation
                // surfaces as an AggregateException wrapping the underlying error.
                var response = client.PostAsync("https://oauth2.googleapis.com/token", content);
                response.Wait();
                var responseContent = response.Result.Content.ReadAsStringAsync();
                responseContent.Wait();
                var responseString = responseContent.Result;
                // The body is read before the status check, but a non-success status still throws
                // HttpRequestException here, and the body is never parsed.
                response.Result.EnsureSuccessStatusCode();
                var res = JsonConvert.DeserializeObject<OAuthToken>(responseString);
                if (res != null)
                {
                    // The issue time is stamped locally on receipt, because the token response
                    // carries only a relative lifetime; every expiry calculation in OAuthToken is
                    // based on this value.
                    res.IssuedUtc = DateTime.UtcNow;
                }
                return res;
            }
        }

        /// <summary>
        /// Require a delivery receipt to be sent to this email address
        /// </summary>
        public string ReturnReceiptTo { get; set; }

        /// <summary>
        /// Require a read receipt to be sent to this email address when the recipient opens the email
        /// </summary>
        public string DispositionNotificationTo { get; set; }

        /// <summary>
        /// Gets the email message object for MailKit and intermediate object conversion.
        /// </summary>
        /// <returns></returns>
        public MimeMessage GetAsMimeMessage()
        {
            // At least one of FromAddress and SenderAddress must be set; each falls back to the
            // other, and if both are null the Sender line below throws a NullReferenceException.
            WelsalorEmailAddress fromAddr = FromAddress;
            WelsalorEmailAddress senderAddr = SenderAddress;
            if (fromAddr == null)
            {
                fromAddr = senderAddr;
            }
            if (senderAddr == null)
            {
                senderAddr = fromAddr;
            }

            MimeMessage mimeMessage = new MimeMessage
            {
                Sender = senderAddr.ToMailboxAddress(),
                Subject = Subject,
                Priority = MailKitHelper.GetPriority(Priority)
            };

            mimeMessage.From.Add(fromAddr.ToMailboxAddress());

            // Only one body part is filled in, so the message carries either HTML or plain text,
            // never both alternatives.
            BodyBuilder bodyBuilder = new BodyBuilder();
            if (IsBodyHtml)
            {
                bodyBuilder.HtmlBody = Body;
            }
            else
            {
                bodyBuilder.TextBody = Body;
            }

            foreach (WelsalorEmailAddress eaddr in ToRecipients)
            {
                mimeMessage.To.Add(eaddr.ToMailboxAddress());
            }
            foreach (WelsalorEmailAddress eaddr in CcRecipients)
            {
                mimeMessage.Cc.Add(eaddr.ToMailboxAddress());
            }
            foreach (WelsalorEmailAddress eaddr in BccRecipients)
            {
                mimeMessage.Bcc.Add(eaddr.ToMailboxAddress());
            }

            // Add reply-to addresses (if present)
            if (ReplyToAddresses != null)
            {
                foreach (WelsalorEmailAddress email in ReplyToAddresses)
                {
                    mimeMessage.ReplyTo.Add(email.ToMailboxAddress());
                }
            }

            // Add return receipt headers
            if (!string.IsNullOrEmpty(ReturnReceiptTo)) {
                // These header values are added exactly as given; an empty or null value adds no
                // header.
                mimeMessage.Headers.Add("Return-Receipt-To", ReturnReceiptTo);
            }
            if (!string.IsNullOrEmpty(DispositionNotificationTo)) {
                mimeMessage.Headers.Add("Disposition-Notification-To", DispositionNotificationTo);
            }
            
            if (Attachments != null && Attachments.Count > 0)
            {
                foreach(WelsalorEmailAttachment att in Attachments)
                {
                    // With no content type, MimeKit chooses the type from the attachment name's
                    // extension.
                    if (string.IsNullOrWhiteSpace(att.ContentType))
                    {
                        bodyBuilder.Attachments.Add(att.Name, att.RealContentBytes);
                    }
                    else
                    {
                        // A malformed content type string makes ContentType.Parse throw, and Send
                        // reports that as a failure.
                        bodyBuilder.Attachments.Add(att.Name, att.RealContentBytes, MimeKit.ContentType.Parse(att.ContentType));
                    }
                }
            }

            // The body is built only after every attachment has been added, because attachments
            // added to the builder later would not appear in the message.
            mimeMessage.Body = bodyBuilder.ToMessageBody();

            return mimeMessage;
        }

        /// <summary>
        /// Sends the email via SMTP and authenticates with the Google OAuth access token
        /// </summary>
        /// <returns></returns>
        public override bool Send()
        {
            try
            {
                var message = GetAsMimeMessage();

                using (var client = new SmtpClient())
                {
                    // Port 587 starts as a plain connection and is upgraded with STARTTLS before
                    // the OAuth credentials are sent.
                    client.Connect("smtp.gmail.com", 587, MailKit.Security.SecureSocketOptions.StartTls);

                    // use the access token
                    var oauth2 = new MailKit.Security.SaslMechanismOAuth2(SmtpLogin, AccessToken);
                    // An expired or revoked access token fails here; the exception is caught below
                    // and the message is not sent.
                    client.Authenticate(oauth2);

                    client.Send(message);
                    client.Disconnect(true);
                    // These are set only after a successful send, so after a failure they still
                    // hold the previous message.
                    LastSentMessage = message;
                    SentMessage = MailKitHelper.CreateWelsalorEmailMessage(message);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including building the message, is reported through LastException
                // and a false result, never by throwing.
                LastException = ex;
                return false;
            }
        }

        /// <summary>
        /// Connects and signs in with the same settings as Send but sends nothing, which is a cheap
        /// way to check whether AccessToken still works.
        /// </summary>
        public bool TestAuthenticate()
        {
            try
            {
                using (var client = new SmtpClient())
                {
                    client.Connect("smtp.gmail.com", 587, MailKit.Security.SecureSocketOptions.StartTls);

                    // use the access token
                    var oauth2 = new MailKit.Security.SaslMechanismOAuth2(SmtpLogin, AccessToken);
                    client.Authenticate(oauth2);
                    client.Disconnect(true);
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
