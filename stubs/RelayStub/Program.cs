// Stands in for the Welsalor web server the mail clients post to (the mailing relay,
// /Handlers/Sender.ashx) and for the campaign server JalleNex reads its campaigns from
// (Campaign.cs). It listens on http://127.0.0.1:PORT/ and appends every message and report it
// accepts to RECORD_FILE, one line of form-encoded fields each. It checks signatures with SECRET,
// or else with the WelsalorSigningSecret of JalleNex's App.config; clients whose own setting differs
// are refused, as a relay set up with another secret would. The campaign routes answer from
// CREDENTIALS_DIR (CODE.json per credentials code),
// TEMPLATE_JSON and RECIPIENTS_JSON.
// Usage: mono RelayStub.exe PORT RECORD_FILE [SECRET]
//        mono RelayStub.exe PORT RECORD_FILE --campaign CREDENTIALS_DIR TEMPLATE_JSON RECIPIENTS_JSON
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace RelayStub
{
    internal static class Program
    {
        /// <summary>
        /// Each path maps to a handler that takes the request's form and query values and
        /// returns the JSON answer, or null when there is nothing at that address.
        /// </summary>
        private static readonly Dictionary<string, Func<NameValueCollection, string>> Routes = new Dictionary<string, Func<NameValueCollection, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["/Handlers/Sender.ashx"] = Sender.Handle,
            ["/credentials"] = Campaign.Credentials,
            ["/template"] = Campaign.Template,
            ["/recipients"] = Campaign.Recipients,
            ["/report/started"] = values => Campaign.Report("started", values),
            ["/report/recipient-sent"] = values => Campaign.Report("recipient-sent", values),
            ["/report/recipient-failed"] = values => Campaign.Report("recipient-failed", values),
            ["/report/sent"] = values => Campaign.Report("sent", values),
        };

        private static string _recordFile;

        private static void Main(string[] args)
        {
            _recordFile = args[1];
            if (args.Length > 5 && args[2] == "--campaign")
            {
                Campaign.CredentialsFolder = args[3];
                Campaign.TemplateFile = args[4];
                Campaign.RecipientsFile = args[5];
            }
            else if (args.Length > 2)
                Sender.SigningSecret = args[2];
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            // Form encoding is undone here, once; values stay as the client put them in.
            NameValueCollection values = HttpUtility.ParseQueryString(context.Request.Url.Query);
            values.Add(HttpUtility.ParseQueryString(body, Encoding.UTF8));

            string answer = null;
            if (Routes.TryGetValue(context.Request.Url.AbsolutePath, out var route))
                answer = route(values);
            if (answer == null)
            {
                context.Response.StatusCode = 404;
                answer = Result(false, "Nothing at " + context.Request.Url.PathAndQuery);
            }
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " -> " + answer);

            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The answer every handler of the real server gives: {"Success":...,"Message":"..."}.
        /// </summary>
        internal static string Result(bool success, string message)
        {
            return "{\"Success\":" + (success ? "true" : "false") + ",\"Message\":\"" + HttpUtility.JavaScriptStringEncode(message) + "\"}";
        }

        /// <summary>
        /// Appends the fields as one form-encoded line that HttpUtility.ParseQueryString reads back.
        /// </summary>
        internal static void Record(NameValueCollection fields)
        {
            var line = new StringBuilder();
            foreach (string key in fields.AllKeys)
                line.Append(line.Length == 0 ? "" : "&").Append(HttpUtility.UrlEncode(key)).Append('=').Append(HttpUtility.UrlEncode(fields[key]));
            File.AppendAllText(_recordFile, line + Environment.NewLine);
        }
    }
}
