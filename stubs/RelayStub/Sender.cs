// Stands in for the mailing relay's /Handlers/Sender.ashx: it checks the SHA-512 signature the
// Welsalor clients (SimpleMailer, SimpleMailerWelsalorApi, SimpleMailerWelsalorGraphApi) send,
// and records the message instead of queueing it or sending it through Microsoft Graph.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace RelayStub
{
    internal static class Sender
    {
        internal static string SigningSecret = "YOUR_SIGNING_SECRET";

        /// <summary>
        /// The fields each action signs, in the clients' order; the secret follows them.
        /// </summary>
        private static readonly Dictionary<string, string[]> SignedFields = new Dictionary<string, string[]>
        {
            ["AddEmailToQueue"] = new[] { "Sender", "Recipient", "Subject", "Body", "ApplicationId", "Cc", "Bcc", "ReturnReceiptTo", "DispositionNotificationTo" },
            ["SendEmailGraphApi"] = new[] { "Sender", "Recipient", "Subject", "Body", "TenantId", "ClientId", "ClientSecret" },
        };

        internal static string Handle(NameValueCollection form)
        {
            string action = form["action"];
            if (action == null || !SignedFields.TryGetValue(action, out string[] signed))
                return Program.Result(false, "Unknown action: " + action);

            // The clients URL-encode each value before the form encoding, so it is decoded once
            // more here.
            var fields = new NameValueCollection { ["action"] = action };
            foreach (string key in form.AllKeys.Where(k => k != null && k != "action" && k != "sign"))
                fields[key] = HttpUtility.UrlDecode(form[key]);

            string source = string.Join(";", signed.Select(name => fields[name] ?? "")) + ";" + SigningSecret;
            string sign = HttpUtility.UrlDecode(form["sign"] ?? "");
            if (sign != Sha512Hex(source))
                return Program.Result(false, "Signature does not match the fields of " + action);

            Program.Record(fields);
            return Program.Result(true, "Success");
        }

        private static string Sha512Hex(string data)
        {
            using (SHA512 sha512 = SHA512.Create())
                return string.Concat(sha512.ComputeHash(Encoding.UTF8.GetBytes(data)).Select(b => b.ToString("x2")));
        }
    }
}
