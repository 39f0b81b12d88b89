/*
 * Holds the shared state of an outgoing e-mail (From, Sender, To/Cc/Bcc/Reply-To lists, subject,
 * body, priority and attachments) and leaves delivery to subclasses through the abstract Send.
 * Callers fill the state with the Add* helpers or by setting properties. They can first load
 * subject and body from an XML template, then call SetField for each [name] placeholder, and
 * finally call Send. Each subclass reads these same properties when it sends, and
 * GetWelsalorEmailMessage maps them into a WelsalorEmailMessage model. The subclasses in this
 * program catch failures in Send, store them in LastException and return false.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using Welsalor.Models;

namespace Welsalor
{
    #region Base
    
    public abstract class SimpleMailerBase
    {
        /// <summary>
        /// Each subclass returns a fixed MODE value for its transport; nothing in this class reads
        /// it.
        /// </summary>
        protected abstract MODE Mode { get; }
        
        public abstract bool Send();

        public Exception LastException { get; set; }
        /// <summary>
        /// Returns the message of the last stored failure, or an empty string when none was stored.
        /// No Send here clears LastException after a success, so check the result of Send before
        /// reading this.
        /// </summary>
        public string GetLastException() { return LastException == null ? "" : LastException.Message; }

        public WelsalorEmailMessage SentMessage { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Read only by the SMTP mailer, which wraps it in angle brackets when needed or generates
        /// an id when it is blank.
        /// </summary>
        public string MessageId { get; set; }
        public WelsalorEmailAddress FromAddress { get; set; }
        /// <summary>
        /// When only one of FromAddress and SenderAddress is set, each Send implementation uses
        /// that one for both.
        /// </summary>
        public WelsalorEmailAddress SenderAddress { get; set; }

        /// <summary>
        /// The From and Sender setters replace the previous value instead of adding to it, and
        /// their bool result is always true.
        /// </summary>
        public bool AddFrom(string address)
        {
            FromAddress = new WelsalorEmailAddress(address);
            return true;
        }

        /// <summary>
        /// A null, empty or whitespace display name falls back to the address-only constructor, so
        /// a blank name is never passed on.
        /// </summary>
        public bool AddFrom(string address, string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                FromAddress = new WelsalorEmailAddress(address);
            else
                FromAddress = new WelsalorEmailAddress(address, displayName);
            return true;
        }

        public bool AddFrom(WelsalorEmailAddress address)
        {
            FromAddress = address;
            return true;
        }

        public bool AddSender(string address)
        {
            SenderAddress = new WelsalorEmailAddress(address);
            return true;
        }

        public bool AddSender(string address, string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                SenderAddress = new WelsalorEmailAddress(address);
            else
                SenderAddress = new WelsalorEmailAddress(address, displayName);
            return true;
        }

        public bool AddSender(WelsalorEmailAddress address)
        {
            SenderAddress = address;
            return true;
        }

        /// <summary>
        /// HTML is the default. The SMTP mailer puts Body into the HTML part when this is true and
        /// into the text part otherwise.
        /// </summary>
        public bool IsBodyHtml { get; set; } = true;
        public WelsalorEmailMessagePriority Priority { get; set; } = WelsalorEmailMessagePriority.Normal;


        /// <summary>
        /// The list is created with the instance, so the Add* methods work at once; the list setter
        /// allows replacing it, and the Add* methods then add to the new list.
        /// </summary>
        public List<WelsalorEmailAddress> ToRecipients { get; set; } = new List<WelsalorEmailAddress>();
        public bool AddRecipient(string address)
        {
            ToRecipients.Add(new WelsalorEmailAddress(address));
            return true;
        }

        /// <summary>
        /// Uses the same blank-display-name rule as AddFrom. Duplicates are not checked, so adding
        /// an address twice lists it twice.
        /// </summary>
        public bool AddRecipient(string address, string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                ToRecipients.Add(new WelsalorEmailAddress(address));
            else
                ToRecipients.Add(new WelsalorEmailAddress(address, displayName));
            return true;
        }

        public bool AddRecipient(WelsalorEmailAddress address)
        {
            ToRecipients.Add(address);
            return true;
        }

        /// <summary>
        /// Stops at the first address AddRecipient rejects. The single-address overload always
        /// returns true, so every address is added and the result is true.
        /// </summary>
        public bool AddRecipients(List<WelsalorEmailAddress> addresses)
        {
            foreach (var address in addresses)
            {
                if (!AddRecipient(address))
                    return false;
            }
            return true;
        }

        public void ClearRecipients()
        {
            ToRecipients.Clear();
        }


        public List<WelsalorEmailAddress> CcRecipients { get; set; } = new List<WelsalorEmailAddress>();
        public bool AddCopyRecipient(string address)
        {
            CcRecipients.Add(new WelsalorEmailAddress(address));
            return true;
        }

        public bool AddCopyRecipient(string address, string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                CcRecipients.Add(new WelsalorEmailAddress(address));
            else
                CcRecipients.Add(new WelsalorEmailAddress(address, displayName));
            return true;
        }

        public bool AddCopyRecipient(WelsalorEmailAddress address)
        {
            CcRecipients.Add(address);
            return true;
        }

        public bool AddCopyRecipient(List<WelsalorEmailAddress> addresses)
        {
            foreach (var address in addresses)
            {
                if (!AddCopyRecipient(address))
                    return false;
            }
            return true;
        }

        public void ClearCopyRecipients()
        {
            CcRecipients.Clear();
        }


        public List<WelsalorEmailAddress> BccRecipients { get; set; } = new List<WelsalorEmailAddress>();

        public bool AddBlindRecipient(string address)
        {
            BccRecipients.Add(new WelsalorEmailAddress(address));
            return true;
        }

        public bool AddBlindRecipient(string address, string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                BccRecipients.Add(new WelsalorEmailAddress(address));
            else
                BccRecipients.Add(new WelsalorEmailAddress(address, displayName));
            return true;
        }

        public bool AddBlindRecipient(WelsalorEmailAddress address)
        {
            BccRecipients.Add(address);
            return true;
        }

        public bool AddBlindRecipient(List<WelsalorEmailAddress> addresses)
        {
            foreach (var address in addresses)
            {
                if (!AddBlindRecipient(address))
                    return false;
            }
            return true;
        }

        public void ClearBlindRecipients()
        {
            BccRecipients.Clear();
        }

        public List<WelsalorEmailAddress> ReplyToAddresses { get; set; } = new List<WelsalorEmailAddress>();

        public bool AddReplyTo(string address)
        {
            ReplyToAddresses.Add(new WelsalorEmailAddress(address));
            return true;
        }

        public bool AddReplyTo(string address, string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                ReplyToAddresses.Add(new WelsalorEmailAddress(address));
            else
                ReplyToAddresses.Add(new WelsalorEmailAddress(address, displayName));
            return true;
        }

        public bool AddReplyTo(WelsalorEmailAddress address)
        {
            ReplyToAddresses.Add(address);
            return true;
        }

        public bool AddReplyTo(List<WelsalorEmailAddress> addresses)
        {
            foreach (var address in addresses)
            {
                if (!AddReplyTo(address))
                    return false;
            }
            return true;
        }

        public void ClearReplyTo()
        {
            ReplyToAddresses.Clear();
        }

        /// <summary>
        /// Empties To, Cc and Bcc only; Reply-To addresses are kept until ClearReplyTo is called.
        /// </summary>
        public void ClearAllRecipients()
        {
            ClearRecipients();
            ClearCopyRecipients();
            ClearBlindRecipients();
        }

        /// <summary>
        /// Returns false only when the file does not exist. A file that is not well-formed XML
        /// makes XmlDocument.Load throw, and nothing here catches it.
        /// </summary>
        public bool LoadTemplateFullPath(string templateFilePath)
        {
            if (!File.Exists(templateFilePath))
                return false;

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(templateFilePath);

            if (xmlDocument.DocumentElement != null)
            {
                // The XPath starts with //, so it finds the first mailer/template/subject path
                // anywhere in the document, whatever the root element is. A missing node leaves
                // the current Subject or Body unchanged.
                XmlNode subject = xmlDocument.DocumentElement.SelectSingleNode("//mailer/template/subject");
                if (subject != null)
                    this.Subject = subject.InnerText;

                XmlNode body = xmlDocument.DocumentElement.SelectSingleNode("//mailer/template/body");
                if (body != null)
                    this.Body = body.InnerText;
            }
            // Also true when neither node was found, so true does not mean Subject or Body were
            // set.
            return true;

        }

        /// <summary>
        /// Replaces every occurrence of the bracketed name, e.g. field "name" turns "[name]" into
        /// the value. A Body or Subject that was never set stays null.
        /// </summary>
        public void SetField(string field, string value)
        {
            this.Body = this.Body?.Replace("[" + field + "]", value);
            this.Subject = this.Subject?.Replace("[" + field + "]", value);
        }

        public void AddDateTimeStamp()
        {
            if (string.IsNullOrEmpty(this.Body))
            {
                return;
            }
            // Inserts the stamp before each closing </html> tag, matched case-sensitively; a body
            // without that tag gets no stamp. The two SetField calls then fill every [date] and
            // [time] in Body and Subject, including the caller's own, e.g. a Subject "Report
            // [date]" gets the date too.
            this.Body = this.Body.Replace("</html>", "<p><small>[date] [time]</small></p></html>");
            // Uses local time in the current culture's short formats, while
            // GetWelsalorEmailMessage records SentDateTimeUtc in UTC.
            this.SetField("date", DateTime.Now.ToShortDateString());
            this.SetField("time", DateTime.Now.ToShortTimeString());
        }

        public List<WelsalorEmailAttachment> Attachments { get; set; } = new List<WelsalorEmailAttachment>();
        public void AddAttachment(WelsalorEmailAttachment attachment)
        {
            this.Attachments.Add(attachment);
        }

        public void AddAttachments(List<WelsalorEmailAttachment> attachments)
        {
            this.Attachments.AddRange(attachments);
        }

        public void ClearAttachment()
        {
            this.Attachments.Clear();
        }

        /// <summary>
        /// Builds a model of the current state without sending anything. The sent time is the
        /// moment of this call in UTC, preview, conversation and external ids are empty, and the
        /// message is not a draft.
        /// </summary>
        public WelsalorEmailMessage GetWelsalorEmailMessage()
        {
            WelsalorEmailMessage msg = new WelsalorEmailMessage
            {
                FromAddress = this.FromAddress,
                SenderAddress = this.SenderAddress,
                Body = this.Body,
                BccAddresses = this.BccRecipients,
                BodyPreview = "",
                CcAddresses = this.CcRecipients,
                ConversationId = "",
                ExternalId = "",
                IsDraft = false,
                IsHtml = this.IsBodyHtml,
                Priority = this.Priority,
                Subject = this.Subject,
                ToAddresses = this.ToRecipients,
                ReplyToAddresses = this.ReplyToAddresses,
                SentDateTimeUtc = DateTime.UtcNow,
                ReceivedDateTimeUtc = null,
                Attachments = new List<WelsalorEmailMessageAttachment>()
            };

            // Each attachment is converted by its own ToWelsalorEmailMessageAttachment in list
            // order; an empty list leaves msg with an empty attachment list.
            if (Attachments != null && Attachments.Count > 0)
            {
                foreach (var att in this.Attachments)
                {
                    msg.Attachments.Add(att.ToWelsalorEmailMessageAttachment());
                }
            }

            return msg;
        }
    }

    #endregion
}
