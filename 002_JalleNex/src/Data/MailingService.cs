using System;
using System.Linq;
using Azure.Identity;
using JalleNex.Data.Services;
using JalleNex.WpfComponents;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.SendMail;
using Welsalor;
using Welsalor.Models;

namespace JalleNex.Data
{
    /// <summary>
    /// Sends one message to one recipient row with the sending settings in AppGlobals. Each method
    /// shows the row's progress, fills the row's tokens, adds the campaign's tracking and, for a
    /// row that is not a test send, reports the result to the campaign server.
    /// </summary>
    public class MailingService
    {
        /// <summary>Gmail access token, renewed only once it is stale.</summary>
        private static OAuthToken _googleToken;

        public bool SendMailSmtp(RecipientControl recipient, WelsalorEmailAddress sender, string subject, string body)
        {
            return Send(recipient, () => new SimpleMailerSmtp(AppGlobals.SmtpServer, AppGlobals.SmtpPort, AppGlobals.SmtpEnableSsl,
                AppGlobals.SmtpLogin, AppGlobals.SmtpPassword), sender, null, subject, body);
        }

        public bool SendMailWelsalorGraphApi(RecipientControl recipient, WelsalorEmailAddress sender, string subject, string body)
        {
            return Send(recipient, () => new SimpleMailerWelsalorGraphApi(AppGlobals.WelsalorGraphMailingApiUrl, AppGlobals.GraphTenantId,
                AppGlobals.GraphClientId, AppGlobals.GraphClientSecret), sender, null, subject, body);
        }

        public bool SendMailGoogleSmtpOAuth(RecipientControl recipient, WelsalorEmailAddress sender, string subject, string body)
        {
            return Send(recipient, () =>
            {
                if (_googleToken == null || _googleToken.IsStale)
                {
                    _googleToken = SimpleMailerSmtpGoogleOAuth.RenewToken(AppGlobals.GoogleSmtpOAuthClientId,
                        AppGlobals.GoogleSmtpOAuthClientSecret, AppGlobals.GoogleSmtpOAuthRefreshToken);
                }
                return new SimpleMailerSmtpGoogleOAuth(AppGlobals.GoogleSmtpOAuthEmail, _googleToken?.AccessToken);
            }, sender, null, subject, body);
        }

        public bool SendMailDirectGraphApi(RecipientControl recipient, WelsalorEmailAddress sender, WelsalorEmailAddress from, string subject, string body)
        {
            return Send(recipient, () => new GraphMailer(false), sender, from, subject, body);
        }

        public bool SendMailDirectGraphApiUsingDraft(RecipientControl recipient, WelsalorEmailAddress sender, WelsalorEmailAddress from, string subject, string body)
        {
            return Send(recipient, () => new GraphMailer(true), sender, from, subject, body);
        }

        private static bool Send(RecipientControl recipient, Func<SimpleMailerBase> createMailer, WelsalorEmailAddress sender,
            WelsalorEmailAddress from, string subject, string body)
        {
            recipient.SetAsSending("");
            var data = recipient.RecipientData;
            bool sent;
            string error;
            try
            {
                var mailer = createMailer();
                mailer.AddSender(sender);
                mailer.AddFrom(from);
                mailer.AddRecipient(data.Email);
                mailer.Subject = subject;
                mailer.Body = body;
                foreach (var token in data.Tokens)
                {
                    mailer.SetField(token.Key, token.Value);
                }
                mailer.Body = HtmlService.AddTracking(mailer.Body, AppGlobals.RecipientLinkRedirectUrl,
                    AppGlobals.RecipientPictureRedirectUrl, AppGlobals.CampaignGuid, data.Guid);
                sent = mailer.Send();
                error = mailer.GetLastException();
            }
            catch (Exception ex)
            {
                sent = false;
                error = ex.Message;
            }

            if (sent)
            {
                recipient.SetAsSent("");
            }
            else
            {
                recipient.SetAsError(error);
            }

            if (!recipient.IsTestSend)
            {
                var api = new ApiService();
                if (sent)
                {
                    api.ReportRecipientSent(AppGlobals.CampaignRecipientSentReportUrl, AppGlobals.CampaignGuid, data.Guid);
                }
                else
                {
                    api.ReportRecipientFailed(AppGlobals.CampaignRecipientSentErrorUrl, AppGlobals.CampaignGuid, data.Guid, error);
                }
            }

            return sent;
        }

        /// <summary>
        /// Sends through Microsoft Graph from the sender's mailbox with the app's client secret:
        /// at once, or by creating the message in the mailbox and then sending it.
        /// </summary>
        private class GraphMailer : SimpleMailerBase
        {
            private readonly bool _usingDraft;

            public GraphMailer(bool usingDraft)
            {
                _usingDraft = usingDraft;
            }

            protected override MODE Mode => MODE.GRAPHAPI;

            public override bool Send()
            {
                try
                {
                    var credential = new ClientSecretCredential(AppGlobals.GraphTenantId, AppGlobals.GraphClientId, AppGlobals.GraphClientSecret);
                    var mailbox = new GraphServiceClient(credential).Users[SenderAddress.Email];
                    var message = new Message
                    {
                        Subject = Subject,
                        Body = new ItemBody { ContentType = BodyType.Html, Content = Body },
                        Sender = ToRecipient(SenderAddress),
                        From = ToRecipient(FromAddress ?? SenderAddress),
                        ToRecipients = ToRecipients.Select(ToRecipient).ToList()
                    };

                    if (_usingDraft)
                    {
                        var draft = mailbox.Messages.PostAsync(message).GetAwaiter().GetResult();
                        mailbox.Messages[draft.Id].Send.PostAsync().GetAwaiter().GetResult();
                    }
                    else
                    {
                        mailbox.SendMail.PostAsync(new SendMailPostRequestBody { Message = message }).GetAwaiter().GetResult();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    LastException = ex;
                    return false;
                }
            }

            private static Recipient ToRecipient(WelsalorEmailAddress address)
            {
                return new Recipient { EmailAddress = new EmailAddress { Address = address.Email, Name = address.Name } };
            }
        }
    }
}
