/*
 * Asks an HTTP endpoint to send the mail through the Microsoft Graph API. Send posts the action
 * SendEmailGraphApi with the tenant id, client id and client secret to Handlers/Sender.ashx under
 * ApiBaseUrl. It follows the same post, sign and read-reply steps as the queue API mailer. It
 * sends only the To recipients, subject, body and the sender's bare e-mail; Cc, Bcc, Reply-To,
 * priority and attachments are left out.
 */
using Welsalor.Helpers;
using static Welsalor.Helpers.WelsalorUtilsMailing;
using Welsalor.Models;
using System;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Web;

namespace Welsalor
{
    public class SimpleMailerWelsalorGraphApi : SimpleMailerBase
    {
        protected override MODE Mode { get => MODE.GRAPHAPI; }

        public string ApiBaseUrl { get; set; }

        public SimpleMailerWelsalorGraphApi()
        {

        }

        /// <summary>
        /// saveToSentItems defaults to true here, while the parameterless constructor leaves
        /// GraphClientSaveToSentItems false.
        /// </summary>
        public SimpleMailerWelsalorGraphApi(string apiBaseUrl, string tenantId, string clientId, string clientSecret, bool saveToSentItems = true)
        {
            this.ApiBaseUrl = apiBaseUrl;
            this.GraphTenantId = tenantId;
            this.GraphClientId = clientId;
            this.GraphClientSecret = clientSecret;
            this.GraphClientSaveToSentItems = saveToSentItems;
        }


        public string GraphTenantId { get; set; }
        public string GraphClientId { get; set; }
        public string GraphClientSecret { get; set; }
        public bool GraphClientSaveToSentItems { get; set; }

        public override bool Send()
        {
            try
            {
                // Removes one trailing slash and keeps the result in ApiBaseUrl, so the handler
                // path gets a single slash.
                if (ApiBaseUrl.EndsWith("/")) ApiBaseUrl = ApiBaseUrl.Substring(0, ApiBaseUrl.Length - 1);
                string path = ApiBaseUrl + "/Handlers/Sender.ashx";

                string To = "";

                // Joins the To addresses with ';' and no trailing separator, e.g. three recipients
                // give "a;b;c" and no recipients give an empty string.
                for (int i = 0; i < this.ToRecipients.Count; i++)
                {
                    if (i < this.ToRecipients.Count - 1)
                        To += this.ToRecipients[i].ToMailAddress().ToString() + ";";
                    else
                        To += this.ToRecipients[i].ToMailAddress().ToString();
                }

                // Either address stands in for the other, and only the resolved sender's e-mail is
                // posted.
                var from = this.FromAddress;
                var sender = this.SenderAddress;
                if (from == null)
                    from = sender;

                if (sender == null)
                    sender = from;

                using (Welsalor.Helpers.MyWebClient web = new Welsalor.Helpers.MyWebClient())
                {
                    var values = new System.Collections.Specialized.NameValueCollection();
                    values["action"] = "SendEmailGraphApi";
                    // Only the bare e-mail goes into the Sender field, and the signature below
                    // uses that same bare e-mail, so the server can rebuild it from the fields.
                    values["Sender"] = HttpUtility.UrlEncode(sender.Email);
                    values["Recipient"] = HttpUtility.UrlEncode(To);
                    values["Subject"] = HttpUtility.UrlEncode(Subject);
                    values["Body"] = HttpUtility.UrlEncode(Body);
                    values["TenantId"] = System.Web.HttpUtility.UrlEncode(GraphTenantId);
                    values["ClientId"] = System.Web.HttpUtility.UrlEncode(GraphClientId);
                    values["ClientSecret"] = System.Web.HttpUtility.UrlEncode(GraphClientSecret);
                    // bool.ToString gives "True" or "False". This flag is posted but is not part
                    // of the signed string below.
                    values["SaveToSentItems"] = System.Web.HttpUtility.UrlEncode(GraphClientSaveToSentItems.ToString());

                    // The hash covers the raw values in this order, including tenant id, client id
                    // and client secret, joined by ';' and followed by the secret app setting.
                    string data = sender.Email + ";" + To + ";" + Subject + ";" + Body + ";" + GraphTenantId + ";" + GraphClientId + ";" + GraphClientSecret + ";" + ConfigurationManager.AppSettings["WelsalorSigningSecret"];

                    values["sign"] = HttpUtility.UrlEncode(CryptoUtils.ComputeSha512Hash(data));

                    byte[] rsp = web.UploadValues(path, "POST", values);
                    // A null or empty reply counts as a failure and gets its own exception
                    // message.
                    if (rsp == null || rsp.Length == 0)
                    {
                        LastException = new Exception("Server nevrátil response.");
                        return false;
                    }
                    string responseString = Encoding.UTF8.GetString(rsp);

                    // Only the Success flag of the deserialized reply decides the result.
                    ServerResponse result = ObjectUtils.DeserializeToObject<ServerResponse>(responseString);
                    if (result.Success)
                        return true;
                    else
                    {
                        LastException = new Exception("Server vrátil response, ale success = false");
                        return false;
                    }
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
