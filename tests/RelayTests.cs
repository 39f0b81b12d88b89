/*
 * Runs the Welsalor API and Graph API mail clients against local relay stub processes, both as
 * dedicated classes and as SimpleMailer's API and GRAPHAPI modes. The Relays fixture starts the
 * stubs once for the test class, and they record received messages to a shared file, one query
 * string per line. Received picks a line by subject. Tests check the exact fields each client
 * sends, and that every client returns false with its exception when the relay refuses or cannot
 * be reached.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using Welsalor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Two relay stand-ins (stubs/RelayStub): one with the clients' signing secret from App.config,
    /// and one set up with another secret, which refuses every message.
    /// </summary>
    public sealed class Relays : IDisposable
    {
        /// <summary>
        /// One records file in the temp folder, named by a Guid, is shared by both stubs and
        /// deleted in Dispose.
        /// </summary>
        public readonly string Records = Path.Combine(Path.GetTempPath(), "relay-" + Guid.NewGuid().ToString("N") + ".txt");
        public readonly LocalServer Relay, OtherSecret;

        public Relays()
        {
            // The stub runs from the test build folder under mono.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RelayStub.exe");
            // The signing secret from App.config makes Relay accept messages; OtherSecret gets a
            // different secret, so the clients' signatures fail there.
            string secret = System.Configuration.ConfigurationManager.AppSettings["WelsalorSigningSecret"];
            Relay = new LocalServer("mono", port => $"\"{exe}\" {port} \"{Records}\" {secret}");
            OtherSecret = new LocalServer("mono", port => $"\"{exe}\" {port} \"{Records}\" another-secret");
        }

        public string Url(LocalServer relay) => "http://127.0.0.1:" + relay.Port + "/";

        public NameValueCollection Received(string subject)
        {
            // Each record line parses as a query string; Single requires exactly one record with
            // this subject, which the Guid in every subject makes possible.
            return File.ReadAllLines(Records).Select(l => HttpUtility.ParseQueryString(l)).Single(r => r["Subject"] == subject);
        }

        public void Dispose()
        {
            Relay.Dispose();
            OtherSecret.Dispose();
            File.Delete(Records);
        }
    }

    /// <summary>
    /// IClassFixture gives all tests in this class one shared Relays instance, disposed after the
    /// last test.
    /// </summary>
    public class RelayTests : IClassFixture<Relays>
    {
        private readonly Relays _relays;

        public RelayTests(Relays relays)
        {
            _relays = relays;
        }

        // Characters that form and URL encoding treat specially, and a separator of the signature.
        private static string Subject(string name) => name + " 5+3 & 100% ; žluťoučký " + Guid.NewGuid();

        private static void AssertFields(NameValueCollection got, string fields)
        {
            // Each expected field is name=value, split at the first '=' only, so values such as
            // secret+&=1 stay whole. An empty expected value demands that the field be present and
            // empty, because a missing key gives null.
            foreach (string[] field in fields.Split('|').Select(f => f.Split(new[] { '=' }, 2)))
                Assert.Equal(field[1], got[field[0]]);
        }

        private static SimpleMailerWelsalorApi Api(string url, string subject)
        {
            // ApplicationId comes from the constructor argument 7.
            var mailer = new SimpleMailerWelsalorApi(url, 7) { Subject = subject, Body = "<p>Ahoj</p>", ReturnReceiptTo = "receipt@example.test" };
            mailer.AddFrom("from@example.test", "From Name");
            mailer.AddRecipient("a@example.test");
            mailer.AddRecipient("b@example.test", "B Name");
            mailer.AddCopyRecipient("cc@example.test");
            mailer.AddBlindRecipient("bcc@example.test");
            return mailer;
        }

        private static SimpleMailerWelsalorGraphApi GraphApi(string url, string subject)
        {
            // The client secret mixes +, & and = to check that it survives form encoding.
            var mailer = new SimpleMailerWelsalorGraphApi(url, "tenant-1", "client-1", "secret+&=1", false) { Subject = subject, Body = "<p>Graph</p>" };
            mailer.AddFrom("from@example.test", "From Name");
            mailer.AddRecipient("a@example.test");
            mailer.AddRecipient("b@example.test");
            return mailer;
        }

        private static SimpleMailer Legacy(MODE mode, string url, string subject)
        {
            // API mode is set up by hand with an application id; the other branch, used for
            // MODE.GRAPHAPI, comes from the CreateMicrosoftCloud factory.
            var mailer = mode == MODE.API
                ? new SimpleMailer { Mode = MODE.API, ApplicationId = 3, DispositionNotificationTo = "notify@example.test" }
                : SimpleMailer.CreateMicrosoftCloud("tenant-2", "client-2", "secret-2");
            mailer.ApiBaseUrl = url;
            mailer.Subject = subject;
            mailer.Body = "<p>Legacy</p>";
            mailer.AddSender("from@example.test", "From Name");
            mailer.AddRecipient("a@example.test");
            mailer.AddRecipient("b@example.test");
            mailer.AddCopyRecipient("cc@example.test");
            mailer.AddBlindRecipient("bcc@example.test");
            mailer.AddReplyTo("reply@example.test");
            return mailer;
        }

        [Fact]
        public void WelsalorApi_IsAccepted_AndTheRelayGetsItsFields()
        {
            var mailer = Api(_relays.Url(_relays.Relay), Subject("Api"));

            Assert.True(mailer.Send(), mailer.GetLastException());

            // Named addresses are sent as "Name" <email>, several recipients are joined by ';',
            // and DispositionNotificationTo, which was never set, is sent empty.
            AssertFields(_relays.Received(mailer.Subject), "action=AddEmailToQueue|Sender=\"From Name\" <from@example.test>|Recipient=a@example.test;\"B Name\" <b@example.test>"
                + "|Cc=cc@example.test|Bcc=bcc@example.test|Body=<p>Ahoj</p>|ApplicationId=7|ReturnReceiptTo=receipt@example.test|DispositionNotificationTo=");
        }

        [Fact]
        public void WelsalorGraphApi_IsAccepted_AndTheRelayGetsItsFields()
        {
            var mailer = GraphApi(_relays.Url(_relays.Relay), Subject("Graph"));

            Assert.True(mailer.Send(), mailer.GetLastException());

            // The Graph call sends bare addresses without names, and SaveToSentItems comes from
            // the constructor's false.
            AssertFields(_relays.Received(mailer.Subject), "action=SendEmailGraphApi|Sender=from@example.test|Recipient=a@example.test;b@example.test"
                + "|Body=<p>Graph</p>|TenantId=tenant-1|ClientId=client-1|ClientSecret=secret+&=1|SaveToSentItems=False");
        }

        [Fact]
        public void SimpleMailer_ApiMode_IsAccepted_AndTheRelayGetsItsFields()
        {
            var mailer = Legacy(MODE.API, _relays.Url(_relays.Relay), Subject("Legacy API"));

            // SimpleMailer exposes its error through the lastException field rather than a
            // GetLastException method.
            Assert.True(mailer.Send(), mailer.lastException?.Message);

            AssertFields(_relays.Received(mailer.Subject), "action=AddEmailToQueue|Sender=\"From Name\" <from@example.test>|Recipient=a@example.test;b@example.test|Cc=cc@example.test"
                + "|Bcc=bcc@example.test|ReplyTo=reply@example.test|Body=<p>Legacy</p>|ApplicationId=3|ReturnReceiptTo=|DispositionNotificationTo=notify@example.test");
        }

        [Fact]
        public void SimpleMailer_GraphApiMode_IsAccepted_AndTheRelayGetsItsFields()
        {
            var mailer = Legacy(MODE.GRAPHAPI, _relays.Url(_relays.Relay), Subject("Legacy Graph"));

            Assert.True(mailer.Send(), mailer.lastException?.Message);

            // The CreateMicrosoftCloud setup leads to SaveToSentItems=True.
            AssertFields(_relays.Received(mailer.Subject), "action=SendEmailGraphApi|Sender=from@example.test|Recipient=a@example.test;b@example.test|Cc=cc@example.test"
                + "|Bcc=bcc@example.test|Replyto=reply@example.test|Body=<p>Legacy</p>|TenantId=tenant-2|ClientId=client-2|ClientSecret=secret-2|SaveToSentItems=True");
        }

        /// <summary>
        /// Sends once with each of the four clients to the same URL, expects every send to fail,
        /// and returns their exceptions in that order.
        /// </summary>
        private static Exception[] FailedSends(string url)
        {
            var api = Api(url, "s");
            var graph = GraphApi(url, "s");
            var legacyApi = Legacy(MODE.API, url, "s");
            var legacyGraph = Legacy(MODE.GRAPHAPI, url, "s");
            Assert.False(api.Send());
            Assert.False(graph.Send());
            Assert.False(legacyApi.Send());
            Assert.False(legacyGraph.Send());
            return new[] { api.LastException, graph.LastException, legacyApi.lastException, legacyGraph.lastException };
        }

        [Fact]
        public void EveryClient_GivesFalseWithTheReason_WhenTheRelayRefusesOrIsUnreachable()
        {
            // Against the wrong-secret relay, each client's exception message carries the server's
            // success = false answer.
            Assert.All(FailedSends(_relays.Url(_relays.OtherSecret)), e => Assert.StartsWith("Server vrátil response, ale success = false", e.Message));
            // FreePort returns a port that was just released, so with nothing listening there each
            // client fails with a WebException.
            Assert.All(FailedSends("http://127.0.0.1:" + LocalServer.FreePort()), e => Assert.IsType<WebException>(e));
        }
    }
}
