// Stands in for the campaign server JalleNex's ApiService talks to: the sending settings for a
// credentials code, a campaign's template and recipients, and the four campaign reports. The
// settings, template and recipients come from the files named on the command line; each report is
// recorded as it was posted.
using System.Collections.Specialized;
using System.IO;

namespace RelayStub
{
    internal static class Campaign
    {
        /// <summary>Folder with one CODE.json file of sending settings per credentials code.</summary>
        internal static string CredentialsFolder;
        internal static string TemplateFile;
        internal static string RecipientsFile;

        /// <summary>GET /credentials?code=CODE: the code's file; null (not found) for an unknown code.</summary>
        internal static string Credentials(NameValueCollection query)
        {
            string code = query["code"] ?? "";
            string file = Path.Combine(CredentialsFolder, code + ".json");
            return code.Length > 0 && Path.GetFileName(code) == code && File.Exists(file) ? File.ReadAllText(file) : null;
        }

        internal static string Template(NameValueCollection query) => File.ReadAllText(TemplateFile);

        internal static string Recipients(NameValueCollection query) => File.ReadAllText(RecipientsFile);

        /// <summary>POST of g (campaign), r (recipient) and e (error), recorded with the report's name.</summary>
        internal static string Report(string name, NameValueCollection form)
        {
            form["report"] = name;
            Program.Record(form);
            return Program.Result(true, "Recorded " + name);
        }
    }
}
