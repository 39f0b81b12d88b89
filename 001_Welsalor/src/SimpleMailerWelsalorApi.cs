/*
 * Queues the mail through an HTTP endpoint by posting form fields with the action AddEmailToQueue
 * to Handlers/Sender.ashx under ApiBaseUrl. Send builds the address strings and joins the raw
 * field values with ';' together with the WelsalorSigningSecret app setting. It hashes that string
 * with CryptoUtils.ComputeSha512Hash, posts the fields with the hash and reads a ServerResponse
 * back. Priority, Reply-To addresses and attachments are not sent.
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
    public class SimpleMailerWelsalorApi : SimpleMailerBase
    {
        protected override MODE Mode { get => MODE.API; }

        public string ApiBaseUrl { get; set; }
        public int ApplicationId { get; set; }
        public string ReturnReceiptTo { get; set; }
        public string DispositionNotificationTo { get; set; }

        public SimpleMailerWelsalorApi()
        {

        }

        public SimpleMailerWelsalorApi(string apiBaseUrl, int applicationId)
        {
            this.ApiBaseUrl = apiBaseUrl;
            this.ApplicationId = applicationId;
        }

        public override bool Send()
        {
            try
            {
                // Removes one trailing slash and stores the result back in ApiBaseUrl, so "base/"
                // becomes "base" and the handler path gets a single slash.
                if (ApiBaseUrl.EndsWith("/")) ApiBaseUrl = ApiBaseUrl.Substring(0, ApiBaseUrl.Length - 1);
                string path = ApiBaseUrl + "/Handlers/Sender.ashx";
                
                string To = "";
                string CC = "";
                string BCC = "";


                // Each address goes through ToMailAddress().ToString() and the results are joined
                // with ';'; an empty list gives an empty string.
                To = string.Join(";", this.ToRecipients.Select(x => x.ToMailAddress().ToString()));
                CC = string.Join(";", this.CcRecipients.Select(x => x.ToMailAddress().ToString()));
                BCC = string.Join(";", this.BccRecipients.Select(x => x.ToMailAddress().ToString()));

                var from = this.FromAddress;
                var sender = this.SenderAddress;
                if (from == null)
                    from = sender;

                if (sender == null)
                    sender = from;

                using (Welsalor.Helpers.MyWebClient web = new Welsalor.Helpers.MyWebClient())
                {
                    var values = new System.Collections.Specialized.NameValueCollection();
                    values["action"] = "AddEmailToQueue";
                    // Each value is URL-encoded here before it is handed to UploadValues.
                    values["Sender"] = HttpUtility.UrlEncode(sender.ToMailAddress().ToString());
                    values["Recipient"] = HttpUtility.UrlEncode(To);
                    values["Subject"] = HttpUtility.UrlEncode(Subject);
                    values["Body"] = HttpUtility.UrlEncode(Body);
                    values["ApplicationId"] = HttpUtility.UrlEncode(ApplicationId.ToString());
                    values["Cc"] = HttpUtility.UrlEncode(CC);
                    values["Bcc"] = HttpUtility.UrlEncode(BCC);
                    values["ReturnReceiptTo"] = HttpUtility.UrlEncode(string.IsNullOrEmpty(ReturnReceiptTo) ? "" : ReturnReceiptTo);
                    values["DispositionNotificationTo"] = HttpUtility.UrlEncode(string.IsNullOrEmpty(DispositionNotificationTo) ? "" : DispositionNotificationTo);

                    // The signed string uses the raw, unencoded values in this fixed order, joined
                    // by ';' and ending with the secret. Any change in order, separator or content
                    // changes the hash, and the action field is not part of it.
                    string data = sender.ToMailAddress().ToString() + ";" + To + ";" + Subject + ";" + Body + ";" + ApplicationId.ToString() + ";" + CC + ";" + BCC + ";" + (string.IsNullOrEmpty(ReturnReceiptTo) ? "" : ReturnReceiptTo) + ";" + (string.IsNullOrEmpty(DispositionNotificationTo) ? "" : DispositionNotificationTo) + ";" + ConfigurationManager.AppSettings["WelsalorSigningSecret"];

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
