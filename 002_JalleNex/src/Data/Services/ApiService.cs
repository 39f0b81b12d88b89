using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using JalleNex.Data.ApiData;
using JalleNex.Properties;
using Newtonsoft.Json;

namespace JalleNex.Data.Services
{
    /// <summary>
    /// Client of the campaign server. Reads are GETs answered with JSON; reports are POSTs of form
    /// values: g (campaign Guid), r (recipient Guid) and e (error text), each only where it applies.
    /// </summary>
    public class ApiService
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// GET {CampaignServerUrl}?code=...; null when the server does not know the code (404 or an
        /// empty answer).
        /// </summary>
        public CredentialsData GetCredentials(string code)
        {
            return Get<CredentialsData>(Settings.Default.CampaignServerUrl + "?code=" + Uri.EscapeDataString(code), true);
        }

        public TemplateData GetTemplate(string url)
        {
            return Get<TemplateData>(url, false);
        }

        public List<RecipientData> GetRecipients(string url)
        {
            return Get<List<RecipientData>>(url, false);
        }

        public void ReportCampaignStarted(string url, string campaignGuid)
        {
            Post(url, campaignGuid, null, null);
        }

        public void ReportRecipientSent(string url, string campaignGuid, string recipientGuid)
        {
            Post(url, campaignGuid, recipientGuid, null);
        }

        public void ReportRecipientFailed(string url, string campaignGuid, string recipientGuid, string error)
        {
            Post(url, campaignGuid, recipientGuid, error);
        }

        public void ReportCampaignSent(string url, string campaignGuid)
        {
            Post(url, campaignGuid, null, null);
        }

        private static T Get<T>(string url, bool notFoundGivesNull) where T : class
        {
            using (var response = Client.GetAsync(url).GetAwaiter().GetResult())
            {
                if (notFoundGivesNull && response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }

                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }

        /// <summary>
        /// A blank address (the link gave none) sends nothing; a refused report throws.
        /// </summary>
        private static void Post(string url, string campaignGuid, string recipientGuid, string error)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            var values = new Dictionary<string, string> { ["g"] = campaignGuid };
            if (recipientGuid != null)
            {
                values["r"] = recipientGuid;
            }
            if (error != null)
            {
                values["e"] = error;
            }

            using (var response = Client.PostAsync(url, new FormUrlEncodedContent(values)).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
