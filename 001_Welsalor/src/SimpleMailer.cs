using Welsalor.Helpers;
using Welsalor.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;
using System.IO;
using System.Net.Mail;

namespace Welsalor
{
    public class SimpleMailer
    {
        protected MailMessage Message;
        /// <summary>
        /// Read once per instance; it is null when the "welsalor/welsalor.simplemailer" section is
        /// absent, and Send checks for that before using it.
        /// </summary>
        protected readonly WelsalorSimpleMailer ConfigSection = ConfigurationManager.GetSection("welsalor/welsalor.simplemailer") as WelsalorSimpleMailer;

        public string Subject { get; set; }
        public string Body { get; set; }
        public string Server { get; private set; }
        public string ServerLogin { get; set; }
        public string ServerPassword { get; set; }
        public string PickupDirectory { get; set; }
        private string _templatePath;

        public string TemplatePath
        {
            get
            {
                return _templatePath;
            }
            set
            {
                _templatePath = value;
            }
        }

        public SmtpDeliveryMethod DeliveryMethod { get; set; }
        public MailPriority MailPriority { get; set; }
        public bool IsBodyHtml { get; set; }
        public MODE Mode { get; set; }
        public string ConnectionString { get; set; }
        public string ApiBaseUrl { get; set; }
        public int ApplicationId { get; set; }
        public int Priority { get; set; }
        public string ReturnReceiptTo { get; set; }
        public string DispositionNotificationTo { get; set; }

        public int? Port { get; set; }
        public bool? EnableSsl { get; set; }
        public List<MailAddress> ReplyToList { get; set; }
        public Exception lastException;
        public string GraphTenantId { get; set; }
        public string GraphClientId { get; set; }
        public string GraphClientSecret { get; set; }
        public bool GraphClientSaveToSentItems { get; set; }

        /// <summary>
        /// The "smtp" server and Network method are only placeholders, because GRAPHAPI mode never
        /// opens an SMTP client; ApiBaseUrl must still be set before Send, since SendGraphApi reads
        /// it.
        /// </summary>
        public static SimpleMailer CreateMicrosoftCloud(string tenantId, string clientId, string clientSecret, bool saveToSentItems = true)
        {
            return new SimpleMailer("smtp", System.Net.Mail.SmtpDeliveryMethod.Network)
            {
                Mode = MODE.GRAPHAPI,
                GraphTenantId = tenantId,
                GraphClientId = clientId,
                GraphClientSecret = clientSecret,
                GraphClientSaveToSentItems = saveToSentItems
            };
        }

        public static SimpleMailer CreateSmtp(string smtpServer, int? port, string smtpLogin, string smtpPassword, bool? enableSsl)
        {
            // A port of zero or less becomes null, so SmtpClient keeps its default port instead of
            // getting an invalid value.
            var ret = new SimpleMailer(smtpServer, SmtpDeliveryMethod.Network)
            {
                ServerLogin = smtpLogin,
                ServerPassword = smtpPassword,
                Port = port != null && port > 0 ? port : null,
                EnableSsl = enableSsl,
                Mode = MODE.SMTP,
            };
            return ret;
        }

        public static SimpleMailer CreateSmtpDevelopment()
        {
            return new SimpleMailer("localhost", SmtpDeliveryMethod.Network) { Mode = MODE.SMTP };
        }

        /// <summary>
        /// Subject and Body start empty rather than null so that SetField and the stamp methods can
        /// call Replace before a template is loaded.
        /// </summary>
        public SimpleMailer(string server = "smtp", SmtpDeliveryMethod deliveryMethod = SmtpDeliveryMethod.Network)
        {
            Message = new MailMessage();
            Subject = Body = string.Empty;
            Server = server;
            DeliveryMethod = deliveryMethod;
            // priority
            MailPriority = MailPriority.Normal;
            // format těla emailu je HTML
            IsBodyHtml = true;
            // Written as a site-relative path for MapPath; in desktop mode LoadTemplate converts
            // it to a relative file path.
            TemplatePath = @"/MailerTemplates/";
            Mode = MODE.SMTP;
            ApplicationId = 0;
            Priority = 10;
        }

        public bool AddSender(string address)
        {
            // Throws FormatException on an invalid address instead of returning false, and the
            // same holds for every Add method that builds a MailAddress.
            Message.From = new MailAddress(address);
            return true;
        }

        public bool AddSender(string address, string displayName)
        {
            Message.From = new MailAddress(address, displayName);
            return true;
        }

        public bool AddRecipient(string address)
        {
            Message.To.Add(new MailAddress(address));
            return true;
        }

        public bool AddRecipient(string address, string displayName)
        {
            Message.To.Add(new MailAddress(address, displayName));
            return true;
        }

        public bool AddReplyTo(string address)
        {
            // Created on first use, so code that reads the list must allow for null until an
            // address is added.
            if (this.ReplyToList == null)
            {
                this.ReplyToList = new List<MailAddress>();
            }
            this.ReplyToList.Add(new MailAddress(address));

            return true;
        }

        public bool AddReplyTo(string address, string displayName)
        {
            if (this.ReplyToList == null)
            {
                this.ReplyToList = new List<MailAddress>();
            }
            this.ReplyToList.Add(new MailAddress(address, displayName));
            return true;
        }

        public void ClearReplyTo()
        {
            if (this.ReplyToList != null)
            {
                this.ReplyToList.Clear();
            }
        }

        public void ClearRecipients()
        {
            Message.To.Clear();
        }

        // Kopie (CC)
        public bool AddCopyRecipient(string address)
        {
            Message.CC.Add(new MailAddress(address));
            return true;
        }

        public bool AddCopyRecipient(string address, string displayName)
        {
            Message.CC.Add(new MailAddress(address, displayName));
            return true;
        }

        public void ClearCopyRecipients()
        {
            Message.CC.Clear();
        }

        // Skrytá kopie (BCC)
        public bool AddBlindRecipient(string address)
        {
            Message.Bcc.Add(new MailAddress(address));
            return true;
        }

        public bool AddBlindRecipient(string address, string displayName)
        {
            Message.Bcc.Add(new MailAddress(address, displayName));
            return true;
        }

        public void ClearBlindRecipients()
        {
            Message.Bcc.Clear();
        }

        public void ClearAllRecipients()
        {
            Message.To.Clear();
            Message.Bcc.Clear();
            Message.CC.Clear();
        }

        public bool LoadTemplate(string templateFileName)
        {
            HttpContext current = HttpContext.Current;
            if (current != null)
            {
                #region Http mode
                // Returns false only when the file is missing; malformed XML throws from Load
                // instead.
                if (!File.Exists(current.Server.MapPath(TemplatePath + templateFileName)))
                {
                    return false;
                }

                var xmlDocument = new XmlDocument();
                xmlDocument.Load(current.Server.MapPath(TemplatePath + templateFileName));

                if (xmlDocument.DocumentElement != null)
                {
                    // The leading "//" searches the whole document, so the first matching node
                    // anywhere is used; a missing node leaves the current text unchanged.
                    var subjectNode = xmlDocument.DocumentElement.SelectSingleNode("//mailer/template/subject");
                    if (subjectNode != null) Subject = subjectNode.InnerText;

                    var bodyNode = xmlDocument.DocumentElement.SelectSingleNode("//mailer/template/body");
                    if (bodyNode != null) Body = bodyNode.InnerText;
                }

                return true;
                #endregion Http mode
            }
            else
            {
                #region Desktop mode
                // Rewrites the TemplatePath property itself, so HTTP mode sees the changed value
                // if it later runs on the same instance.
                this.TemplatePath = this._templatePath.Replace("/", @"\");
                // A leading separator would make Path.Combine treat the segment as rooted and drop
                // the application base directory.
                if (this.TemplatePath.StartsWith(@"\"))
                    this.TemplatePath = this.TemplatePath.Remove(0, 1);

                string appDomain = AppDomain.CurrentDomain.BaseDirectory;
                string pathTemplateFileName = Path.Combine(appDomain, TemplatePath, templateFileName);
                if (!File.Exists(pathTemplateFileName))
                {
                    return false;
                }

                var xmlDocument = new XmlDocument();
                xmlDocument.Load(pathTemplateFileName);

                if (xmlDocument.DocumentElement != null)
                {
                    var subjectNode = xmlDocument.DocumentElement.SelectSingleNode("//mailer/template/subject");
                    if (subjectNode != null) Subject = subjectNode.InnerText;

                    var bodyNode = xmlDocument.DocumentElement.SelectSingleNode("//mailer/template/body");
                    if (bodyNode != null) Body = bodyNode.InnerText;
                }

                return true;
                #endregion Desktop mode
            }
        }

        public void SetField(string field, string value)
        {
            // The placeholder form is "[name]"; for example, SetField("name", "Jan") turns "Hi
            // [name]" into "Hi Jan" in both the body and the subject.
            Body = Body.Replace("[" + field + "]", value);
            Subject = Subject.Replace("[" + field + "]", value);
        }

        // file attachment
        public bool AddAttachment(string sPath)
        {
            if (HttpContext.Current != null)
            {
                // Under a web request the path is site-relative and resolved through MapPath;
                // otherwise it is used as a file path as given.
                Message.Attachments.Add(new Attachment(HttpContext.Current.Server.MapPath(sPath)));
            }

            else
            {
                Message.Attachments.Add(new Attachment(sPath));
            }

            return true;
        }

        // stream attachment
        public bool AddAttachment(Stream strStream, string sName)
        {
            // The stream is read when the message is sent or serialized, so it must stay open
            // until then.
            Message.Attachments.Add(new Attachment(strStream, sName));

            return true;
        }

        // clear attachment
        public void ClearAttachment()
        {
            Message.Attachments.Clear();
        }

        public bool Send()
        {
            if (Mode == MODE.SMTP)
            {
                // All message fields are copied only here, so property changes made up to the
                // moment Send is called take effect.
                Message.Priority = MailPriority;
                Message.IsBodyHtml = IsBodyHtml;
                Message.Subject = Subject;
                Message.Body = Body;

                if (this.ReplyToList != null)
                {
                    foreach (MailAddress item in this.ReplyToList)
                    {
                        // These are appended to the addresses already on the message, so calling
                        // Send twice on one instance adds them twice.
                        Message.ReplyToList.Add(item);
                    }
                }

                if (!string.IsNullOrEmpty(ReturnReceiptTo))
                {
                    // Headers.Add also appends, so a second Send repeats these headers.
                    Message.Headers.Add("Return-Receipt-To", ReturnReceiptTo);
                }

                if (!string.IsNullOrEmpty(DispositionNotificationTo))
                {
                    Message.Headers.Add("Disposition-Notification-To", DispositionNotificationTo);
                }

                using var smtp = new SmtpClient(Server) { DeliveryMethod = DeliveryMethod };

                if (DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    smtp.PickupDirectoryLocation = PickupDirectory;
                }

                if (Port.HasValue)
                {
                    smtp.Port = Port.Value;
                }
                if (EnableSsl.HasValue)
                {
                    smtp.EnableSsl = EnableSsl.Value;
                }

                //GLOBALNI ODESILANI - autorizace u prihlaseni k serveru
                if (ConfigSection != null && ConfigSection.Autentizace.Enabled)
                {
                    var credentials = new System.Net.NetworkCredential(ConfigSection.Autentizace.UserName, ConfigSection.Autentizace.Password);
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = credentials;
                }

                if (!string.IsNullOrEmpty(ServerLogin) && !string.IsNullOrEmpty(ServerPassword))
                {
                    var credentials = new System.Net.NetworkCredential(ServerLogin, ServerPassword);
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = credentials;
                }

                smtp.Send(Message);
                return true;
            }
            if (Mode == MODE.DB)
            {
                string to = "", cc = "", bcc = "";
                for(int i = 0; i<Message.To.Count; i++)
                {
                    if (i < Message.To.Count - 1) to += Message.To[i].ToString() + ";";
                    else to += Message.To[i].ToString();
                }

                for (int i = 0; i < Message.CC.Count; i++)
                {
                    if (i < Message.CC.Count - 1) cc += Message.CC[i].ToString() + ";";
                    else cc += Message.CC[i].ToString();
                }

                for (int i = 0; i < Message.Bcc.Count; i++)
                {
                    if (i < Message.Bcc.Count - 1) bcc += Message.Bcc[i].ToString() + ";";
                    else bcc += Message.Bcc[i].ToString();
                }

                var attachments = new List<dynamic>();
                foreach (var attachment in Message.Attachments)
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        // Copies from the stream's current position, so a stream that has already
                        // been read yields empty content.
                        attachment.ContentStream.CopyTo(memoryStream);
                        var base64 = Convert.ToBase64String(memoryStream.ToArray());
                        attachments.Add(new { content = base64, filename = attachment.Name });
                    }
                }

                try
                {
                    using (var con = new SqlConnection())
                    {
                        con.ConnectionString = ConnectionString; con.Open();

                        // New rows are always inserted with statusId 1.
                        using (var cmd = new SqlCommand("INSERT INTO emails (statusId, sender, recipient, subject, body, applicationId, priority, cc, bcc, returnReceiptTo, dispositionNotificationTo, attachments) VALUES (1, @sender, @recipient, @subject, @body, @applicationId, @priority, @cc, @bcc, @returnReceiptTo, @dispositionNotificationTo, @attachments)", con))
                        {
                            // Message.From is null when no sender was added, which throws here
                            // inside the try and makes Send return false.
                            cmd.Parameters.Add("@sender", Message.From.ToString());
                            cmd.Parameters.Add("@recipient", to);
                            cmd.Parameters.Add("@subject", Subject);
                            cmd.Parameters.Add("@body", Body);
                            cmd.Parameters.Add("@applicationId", ApplicationId);
                            cmd.Parameters.Add("@priority", Priority);
                            cmd.Parameters.Add("@cc", cc);
                            cmd.Parameters.Add("@bcc", bcc);
                            cmd.Parameters.Add("@returnReceiptTo", string.IsNullOrEmpty(ReturnReceiptTo) ? "" : ReturnReceiptTo);
                            cmd.Parameters.Add("@dispositionNotificationTo", string.IsNullOrEmpty(DispositionNotificationTo) ? "" : DispositionNotificationTo);
                            cmd.Parameters.Add("@attachments", JsonConvert.SerializeObject(attachments));
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.lastException = ex;
                    return false;
                }

                
                return true;
            }
            if (Mode == MODE.API)
            {
                return this.SendViaApi();
            }
            if (Mode == MODE.GRAPHAPI)
            {
                return this.SendGraphApi();
            }

            return false;
        }

        private bool SendViaApi()
        {
            // Trims one trailing slash so the path joins with exactly one separator; a null
            // ApiBaseUrl throws here.
            if (ApiBaseUrl.EndsWith("/"))
                ApiBaseUrl = ApiBaseUrl.Substring(0, ApiBaseUrl.Length - 1);
            string url = ApiBaseUrl + "/Handlers/Sender.ashx";

            string to = "", cc = "", bcc = "";
            for (int i = 0; i < Message.To.Count; i++)
            {
                if (i < Message.To.Count - 1) to += Message.To[i].ToString() + ";";
                else to += Message.To[i].ToString();
            }

            for (int i = 0; i < Message.CC.Count; i++)
            {
                if (i < Message.CC.Count - 1) cc += Message.CC[i].ToString() + ";";
                else cc += Message.CC[i].ToString();
            }

            for (int i = 0; i < Message.Bcc.Count; i++)
            {
                if (i < Message.Bcc.Count - 1) bcc += Message.Bcc[i].ToString() + ";";
                else bcc += Message.Bcc[i].ToString();
            }

            string replyTo = "";
            if (this.ReplyToList != null)
            {
                replyTo = string.Join(";", ReplyToList.Select(s => s.Address));
            }

            using (Helpers.MyWebClient client = new Helpers.MyWebClient())
            {
                var data = new NameValueCollection();
                data["action"] = "AddEmailToQueue";
                data["Sender"] = HttpUtility.UrlEncode(Message.From.ToString());
                data["Recipient"] = HttpUtility.UrlEncode(to);
                data["Subject"] = HttpUtility.UrlEncode(Subject);
                data["Body"] = HttpUtility.UrlEncode(Body);
                data["ApplicationId"] = HttpUtility.UrlEncode(ApplicationId.ToString());
                data["Cc"] = HttpUtility.UrlEncode(cc);
                data["Bcc"] = HttpUtility.UrlEncode(bcc);
                data["ReplyTo"] = HttpUtility.UrlEncode(replyTo);
                data["ReturnReceiptTo"] = HttpUtility.UrlEncode(string.IsNullOrEmpty(ReturnReceiptTo) ? "" : ReturnReceiptTo);
                data["DispositionNotificationTo"] = HttpUtility.UrlEncode(string.IsNullOrEmpty(DispositionNotificationTo) ? "" : DispositionNotificationTo);

                // The server must rebuild this exact string to check the signature; it uses the
                // same field order and ";" separators, ends with the shared secret, and leaves out
                // ReplyTo even though it is sent.
                var sourceHash = Message.From.ToString() + ";" + to + ";" + Subject + ";" + Body + ";" + ApplicationId.ToString() + ";" + cc + ";" + bcc + ";" + (string.IsNullOrEmpty(ReturnReceiptTo) ? "" : ReturnReceiptTo) + ";" + (string.IsNullOrEmpty(DispositionNotificationTo) ? "" : DispositionNotificationTo) + ";" + ConfigurationManager.AppSettings["WelsalorSigningSecret"];
                // The value is the SHA-512 hash as 128 lowercase hex characters.
                data["sign"] = HttpUtility.UrlEncode(SimpleMailer.ComputeSha512Hash(sourceHash));
                byte[] response = null;
                try
                {
                    // Failures from the transport are stored in lastException instead of being
                    // thrown to the caller.
                    response = client.UploadValues(url, "POST", data);
                }
                catch (Exception ex)
                {
                    this.lastException = ex;
                    return false;
                }

                if (response == null || response.Length == 0)
                {
                    this.lastException = new Exception("Server nevrátil response.");
                    return false;
                }

                try
                {
                    // vrátí
                    // { "Success": true, "Message": "Success" }
                    var serverResponse = this.DeserializeToObject<ServerResponse>(Encoding.UTF8.GetString(response));
                    // DeserializeToObject returns null when it cannot parse the response, so
                    // serverResponse.Success throws here and the catch below records that as
                    // lastException.
                    if (serverResponse.Success)
                    {
                        return true;
                    }
                    else
                    {
                        this.lastException = new Exception("Server vrátil response, ale success = false " + Encoding.UTF8.GetString(response));
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    this.lastException = ex;
                    return false;
                }
            }
        }

        private bool SendGraphApi()
        {
            if (ApiBaseUrl.EndsWith("/"))
                ApiBaseUrl = ApiBaseUrl.Substring(0, ApiBaseUrl.Length - 1);
            string url = ApiBaseUrl + "/Handlers/Sender.ashx";

            string to = "";
            for (int i = 0; i < Message.To.Count; i++)
            {
                if (i < Message.To.Count - 1) to += Message.To[i].ToString() + ";";
                else to += Message.To[i].ToString();
            }

            string cc = "";
            for (int i = 0; i < Message.CC.Count; i++)
            {
                if (i < Message.CC.Count - 1) cc += Message.CC[i].ToString() + ";";
                else cc += Message.CC[i].ToString();
            }

            string bcc = "";
            for (int i = 0; i < Message.Bcc.Count; i++)
            {
                if (i < Message.Bcc.Count - 1) bcc += Message.Bcc[i].ToString() + ";";
                else bcc += Message.Bcc[i].ToString();
            }

            using (Welsalor.Helpers.MyWebClient client = new Welsalor.Helpers.MyWebClient())
            {
                var data = new System.Collections.Specialized.NameValueCollection();
                data["action"] = "SendEmailGraphApi";
                // Only the bare address is sent here, and the signature below hashes that same
                // bare address.
                data["Sender"] = HttpUtility.UrlEncode(Message.From.Address);
                data["Recipient"] = HttpUtility.UrlEncode(to);
                data["Subject"] = HttpUtility.UrlEncode(Subject);
                data["Body"] = HttpUtility.UrlEncode(Body);
                data["TenantId"] = HttpUtility.UrlEncode(GraphTenantId);
                data["ClientId"] = HttpUtility.UrlEncode(GraphClientId);
                data["ClientSecret"] = HttpUtility.UrlEncode(GraphClientSecret);
                // Passed without URL encoding, unlike the other fields.
                data["SaveToSentItems"] = GraphClientSaveToSentItems.ToString();
                data["Cc"] = HttpUtility.UrlEncode(cc);
                data["Bcc"] = HttpUtility.UrlEncode(bcc);

                if (this.ReplyToList != null)
                {
                    // The key is "Replyto", with different casing from the "ReplyTo" key used by
                    // SendViaApi.
                    data["Replyto"] = HttpUtility.UrlEncode(string.Join(";", this.ReplyToList.Select(x => x.Address).ToList()));
                }

                // This signature leaves out cc, bcc and ReplyTo, so they are not covered by it.
                var sourceHash = Message.From.Address + ";" + to + ";" + Subject + ";" + Body + ";" + GraphTenantId + ";" + GraphClientId + ";" + GraphClientSecret + ";" + ConfigurationManager.AppSettings["WelsalorSigningSecret"];
                data["sign"] = HttpUtility.UrlEncode(SimpleMailer.ComputeSha512Hash(sourceHash));
                byte[] response = null;
                try
                {
                    response = client.UploadValues(url, "POST", data);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    return false;
                }

                if (response == null || response.Length == 0)
                {
                    this.lastException = new Exception("Server nevrátil response.");
                    return false;
                }

                try
                {
                    // vrátí
                    // { "Success": true, "Message": "Success" }
                    var serverResponse = this.DeserializeToObject<ServerResponse>(Encoding.UTF8.GetString(response));
                    if (serverResponse.Success)
                    {
                        return true;
                    }
                    else
                    {
                        this.lastException = new Exception("Server vrátil response, ale success = false " + serverResponse.Message);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    return false;
                }
            }
        }

        /// <summary>
        /// Adds to the existing sender and recipients instead of replacing them, so reusing one
        /// instance adds more recipients each time.
        /// </summary>
        public bool QuickSend(string from, string to, string subject, string body)
        {
            AddSender(from);
            AddRecipient(to);
            Subject = subject;
            Body = body;

            return Send();
        }

        public void AddDateTimeStamp()
        {
            if (String.IsNullOrEmpty(Body)) return;
            // doplní na konec textu těla požadavek na naformátování datumu a času
            Body = Body.Replace("</html>", @"<p><small>[date] [time]</small></p></html>");
            // This runs SetField over the whole body and subject, so any [date] or [time]
            // placeholders written by the caller are filled as well.
            SetField("date", DateTime.Now.ToShortDateString());
            SetField("time", DateTime.Now.ToShortTimeString());
        }

        public void AddDateTimeIpStamp()
        {
            if (String.IsNullOrEmpty(Body)) return;
            // doplní na konec textu těla požadavek na naformátování datumu, časem a IP adresou
            Body = Body.Replace("</html>", @"<p><small>[ip] [date] [time]</small></p></html>");
            SetField("date", DateTime.Now.ToShortDateString());
            SetField("time", DateTime.Now.ToShortTimeString());
            if (HttpContext.Current != null)
            {
                // X-Forwarded-For is supplied by the client or a proxy and may list several
                // addresses separated by commas; it is HTML-encoded, as the body is HTML.
                string ip = HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                if (string.IsNullOrEmpty(ip)) ip = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
                // Outside a web request the [ip] placeholder stays in the body unreplaced.
                SetField("ip", HttpUtility.HtmlEncode(ip));
            }
        }

        /// <summary>
        /// Returns default(T) on null input or on any parse error, and writes the error only to the
        /// console.
        /// </summary>
        private T DeserializeToObject<T>(string data)
        {
            T output = default(T);
            if (data == null) return output;

            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                using (var stream = data.ToStream())
                {
                    output = (T)serializer.ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return output;
        }

        private static string ComputeSha512Hash(string rawData)
        {
            using (SHA512 sha512Hash = SHA512.Create())
            {
                // ComputeHash - returns byte array
                byte[] bytes = sha512Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                // Convert byte array to a string
                var builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // The "x2" format gives two lowercase hex digits per byte, so a 64-byte hash
                    // becomes 128 characters.
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }


    }

    public static class Extensions
    {
        /// <summary>
        /// Converts specified data string to Stream.
        /// </summary>
        public static Stream ToStream(this string str, Encoding enc = null)
        {
            enc = enc ?? Encoding.UTF8;
            // A null string becomes an empty stream instead of throwing.
            return new MemoryStream(enc.GetBytes(str ?? ""));
        }
    }
}
