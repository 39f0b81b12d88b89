using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web;
using JalleNex.Data.ApiData;
using JalleNex.Data.Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The stand-in (stubs/RelayStub) serving the campaign in tests/Campaign. JalleNex's
    /// CampaignServerUrl setting is pointed at it in memory: Mono reads application settings from
    /// the entry assembly's config, and the test host has no entry assembly.
    /// </summary>
    public sealed class CampaignServer : IDisposable
    {
        public readonly string Records = Path.Combine(Path.GetTempPath(), "campaign-" + Guid.NewGuid().ToString("N") + ".txt");
        public readonly LocalServer Server;
        public readonly string Url;

        public CampaignServer()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RelayStub.exe");
            string campaign = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Campaign");
            Server = new LocalServer("mono", port => $"\"{exe}\" {port} \"{Records}\" --campaign \"{campaign}/credentials\" \"{campaign}/template.json\" \"{campaign}/recipients.json\"");
            Url = "http://127.0.0.1:" + Server.Port;
            // The settings object is fetched by reflection and changed in memory only; nothing is
            // written back to a config file.
            var settings = (SettingsBase)typeof(ApiService).Assembly.GetType("JalleNex.Properties.Settings").GetProperty("Default").GetValue(null);
            settings["CampaignServerUrl"] = Url + "/credentials";
        }

        public NameValueCollection Report(string name, string campaignGuid)
        {
            return File.ReadAllLines(Records).Select(l => HttpUtility.ParseQueryString(l)).Single(r => r["report"] == name && r["g"] == campaignGuid);
        }

        public void Dispose()
        {
            Server.Dispose();
            File.Delete(Records);
        }
    }

    public class CampaignServerTests : IClassFixture<CampaignServer>
    {
        private readonly CampaignServer _server;
        private readonly ApiService _api = new ApiService();

        public CampaignServerTests(CampaignServer server)
        {
            _server = server;
        }

        [Fact]
        public void GetCredentials_GivesTheCodesSettings_AndNullForAnUnknownCode()
        {
            var credentials = _api.GetCredentials("SMTP-1");

            Assert.Equal(CredentialsData.CredentialType.Smtp, credentials.Type);
            Assert.Equal("smtp.example.test", credentials.SmtpServer);
            Assert.Equal(2525, credentials.SmtpPort);
            Assert.False(credentials.SmtpEnableSsl);
            Assert.Equal("pass", credentials.SmtpPassword);
            Assert.Equal(2, credentials.SendingMockedMaxDelaySeconds);

            Assert.Null(_api.GetCredentials("NO-SUCH-CODE"));
        }

        [Fact]
        public void GetTemplateAndGetRecipients_ReadTheCampaign()
        {
            var template = _api.GetTemplate(_server.Url + "/template?g=c1");
            Assert.Equal("Spring offer for [Name]", template.Subject);
            Assert.Contains("https://shop.example.test/offer", template.Body);
            Assert.Equal("Tester", template.TestSendTokens.Single(t => t.Key == "Name").Value);

            var recipients = _api.GetRecipients(_server.Url + "/recipients?g=c1");
            Assert.Equal(new[] { "r-1", "r-2" }, recipients.Select(r => r.Guid));
            Assert.Equal("jan@example.test", recipients[0].Email);
            Assert.Equal("Name=Jan;City=Brno", string.Join(";", recipients[0].Tokens.Select(t => t.Key + "=" + t.Value)));
            Assert.Empty(recipients[1].Tokens);
        }

        [Fact]
        public void Reports_PostTheCampaignRecipientAndError_AndARefusedReportThrows()
        {
            // A new Guid keeps this test's reports apart from any recorded earlier in the shared
            // file.
            string campaign = Guid.NewGuid().ToString();
            _api.ReportCampaignStarted(_server.Url + "/report/started", campaign);
            _api.ReportRecipientSent(_server.Url + "/report/recipient-sent", campaign, "r-1");
            _api.ReportRecipientFailed(_server.Url + "/report/recipient-failed", campaign, "r-2", "550 mailbox unavailable");
            _api.ReportCampaignSent(_server.Url + "/report/sent", campaign);
            _api.ReportCampaignSent(" ", campaign);

            // The started report carries only g, so its r field parses as null.
            Assert.Null(_server.Report("started", campaign)["r"]);
            Assert.Equal("r-1", _server.Report("recipient-sent", campaign)["r"]);
            var failed = _server.Report("recipient-failed", campaign);
            Assert.Equal("r-2", failed["r"]);
            Assert.Equal("550 mailbox unavailable", failed["e"]);
            Assert.Null(_server.Report("sent", campaign)["e"]);

            Assert.Throws<HttpRequestException>(() => _api.ReportCampaignSent(_server.Url + "/report/unknown", campaign));
        }

        [Fact]
        public void AddTracking_SendsLinksThroughTheRedirect_AndAddsThePicture()
        {
            string html = "<html><body><a href=\"https://shop.example.test/offer?id=1&amp;x=2\">Offer</a> <a href='mailto:a@b.test'>Mail</a></body></html>";

            string tracked = HtmlService.AddTracking(html, "https://t.example.test/go?k=1", "https://t.example.test/pixel.gif", "c 1", "r-1");

            // Worked example: the redirect keeps its own query k=1, then appends g, r and u joined
            // by &amp;; "c 1" becomes c%201, and the target's &amp; is read as &, so u ends in
            // id%3D1%26x%3D2.
            Assert.Contains("href=\"https://t.example.test/go?k=1&amp;g=c%201&amp;r=r-1&amp;u=https%3A%2F%2Fshop.example.test%2Foffer%3Fid%3D1%26x%3D2\"", tracked);
            Assert.Contains("href='mailto:a@b.test'", tracked);
            Assert.EndsWith("<img src=\"https://t.example.test/pixel.gif?g=c%201&amp;r=r-1\" width=\"1\" height=\"1\" alt=\"\" /></body></html>", tracked);
            // An empty redirect address and a null picture address leave the HTML exactly as
            // given.
            Assert.Equal(html, HtmlService.AddTracking(html, "", null, "c", "r"));
        }
    }
}
