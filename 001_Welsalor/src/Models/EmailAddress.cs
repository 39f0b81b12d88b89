using Welsalor.Helpers;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Welsalor.Models
{
    /// <summary>
    /// A display name paired with an address, with a pipe- and semicolon-delimited text form and
    /// conversions to both System.Net.Mail and MimeKit address types.
    /// </summary>
    public class WelsalorEmailAddress
    {
        /// <summary>
        /// The display name for the email address
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The email address
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Both parts default to empty strings rather than null, so the text form of a default
        /// instance is a bare "|".
        /// </summary>
        public WelsalorEmailAddress() : this("", "")
        {
        }
        public WelsalorEmailAddress(string email) : this(email, "")
        {
        }
        public WelsalorEmailAddress(string email, string name)
        {
            Email = email;
            Name = name;
        }

        /// <summary>
        /// Gets the display name in the formats: "Name &lt;email&gt;" or "email"
        /// </summary>
        public virtual string DisplayName
        {
            get
            {
                // A blank name gives just the address. For example, Name "Sales" with Email "s@x"
                // gives "Sales <s@x>".
                if (string.IsNullOrWhiteSpace(Name))
                {
                    return Email;
                }
                // A name that only repeats the address, ignoring case, is dropped so the address
                // does not appear twice.
                if (Name.Equals(Email, StringComparison.InvariantCultureIgnoreCase))
                {
                    return Email;
                }
                return $"{Name} <{Email}>";
            }
        }

        /// <summary>
        /// Serializes this object to a string, escaping certain characters
        /// </summary>
        /// <returns></returns>
        public virtual string SerializeCsv()
        {
            // Pipes become "%7C" because '|' separates address from name, and semicolons are
            // removed from the name because ';' separates entries. For example, Email "a|b" with
            // Name "X;Y" gives "a%7Cb|XY".
            return $"{Email?.Replace("|", "%7C")}|{Name?.Replace("|", "%7C").Replace(";", "")}";
        }

        /// <summary>
        /// Serializes a single instance of this object to a string, escaping certain characters
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static string SerializeCsv(WelsalorEmailAddress address)
        {
            if (address == null)
            {
                return "";
            }
            return address.SerializeCsv();
        }

        /// <summary>
        /// Serializes a single instance of this object to a string, escaping certain characters
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static string SerializeCsv<T>(T address)
            where T : WelsalorEmailAddress
        {
            // For a reference type, default is null, so a null address gives an empty string, as
            // in the non-generic overload.
            if (address == default)
            {
                return "";
            }
            return address.SerializeCsv();
        }


        /// <summary>
        /// Serializes a list of this object to a string, escaping certain characters
        /// </summary>
        /// <param name="addresses"></param>
        /// <returns></returns>
        public static string SerializeCsv(List<WelsalorEmailAddress> addresses)
        {
            // Both a null list and an empty list give an empty string; ParseCsv turns that back
            // into an empty list, not null.
            if (addresses == null || addresses.Count == 0)
            {
                return "";
            }
            List<string> values = new List<string>();
            foreach (WelsalorEmailAddress address in addresses)
            {
                values.Add(address.SerializeCsv());
            }
            // For example, two entries give "a@x|A;b@x|B".
            return string.Join(";", values);
        }

        /// <summary>
        /// Serializes a list of this object to a string, escaping certain characters
        /// </summary>
        /// <param name="addresses"></param>
        /// <returns></returns>
        public static string SerializeCsv<T>(List<T> addresses)
            where T : WelsalorEmailAddress
        {
            if (addresses == null || addresses.Count == 0)
            {
                return "";
            }
            List<string> values = new List<string>();
            foreach (T address in addresses)
            {
                values.Add(address.SerializeCsv());
            }
            return string.Join(";", values);
        }

        /// <summary>
        /// Deserializes a string to a list of this object
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static List<WelsalorEmailAddress> ParseCsv(string value)
        {
            // A null, empty or whitespace input gives an empty list, never null.
            List<WelsalorEmailAddress> items = new List<WelsalorEmailAddress>();
            if (string.IsNullOrWhiteSpace(value))
            {
                return items;
            }
            string altPipe = "%7C";
            string pipe = "|";
            // Splitting on ';' assumes no address contains a semicolon, because SerializeCsv
            // strips semicolons only from names.
            foreach (string email in value.Split(';'))
            {
                string[] values = email.Split(new[] { '|' });
                string emailValue = "";
                string nameValue = "";
                if (values.Length > 0)
                {
                    // Any literal "%7C" in the text is also turned into '|', so a value that
                    // really contained "%7C" does not round-trip unchanged.
                    emailValue = values[0].Replace(altPipe, pipe);
                    if (values.Length > 1)
                    {
                        // Parts after the second pipe are ignored, and an entry without a pipe
                        // gets an empty name. Empty segments, as from a trailing ';', still add an
                        // entry with empty strings.
                        nameValue = values[1].Replace(altPipe, pipe);
                    }
                    items.Add(new WelsalorEmailAddress(emailValue, nameValue));
                }
            }

            return items;
        }

        /// <summary>
        /// Deserializes a string to a list of this object
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static List<T> ParseCsv<T>(string value)
            where T : WelsalorEmailAddress, new()
        {
            List<T> items = new List<T>();
            if (string.IsNullOrWhiteSpace(value))
            {
                return items;
            }
            string altPipe = "%7C";
            string pipe = "|";
            foreach (string email in value.Split(';'))
            {
                string[] values = email.Split(new[] { '|'});
                string emailValue = "";
                string nameValue = "";
                if (values.Length > 0)
                {
                    emailValue = values[0].Replace(altPipe, pipe);
                    if (values.Length > 1)
                    {
                        nameValue = values[1].Replace(altPipe, pipe);
                    }
                    // The same parsing rules apply here; only the element type differs, which is
                    // why T needs a parameterless constructor.
                    items.Add(new T()
                    {
                        Email = emailValue,
                        Name = nameValue
                    });
                }
            }

            return items;
        }

        /// <summary>
        /// Returns true if the email address matches the address object
        /// </summary>
        /// <param name="address"></param>
        /// <param name="email"></param>
        /// <returns></returns>
        public static bool IsEmailMatch(WelsalorEmailAddress address, string email)
        {
            // A null address, or a blank value on either side, never matches.
            if (address == null)
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(address.Email))
            {
                return false;
            }

            // Surrounding whitespace and letter case are ignored; the display name plays no part.
            if (email.Trim().Equals(address.Email.Trim(), StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Returns true if one of the email addresses in the list matches the address object
        /// </summary>
        /// <param name="address"></param>
        /// <param name="emails"></param>
        /// <returns></returns>
        public static bool IsEmailMatch(WelsalorEmailAddress address, List<string> emails)
        {
            if (address == null)
            {
                return false;
            }
            if(emails == null || emails.Count == 0)
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(address.Email))
            {
                return false;
            }
            foreach (var email in emails)
            {
                // Each list entry is trimmed here, so the list must not contain null strings.
                if (email.Trim().Equals(address.Email.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns true if the email address is one of the objects in the list
        /// </summary>
        /// <param name="addresses"></param>
        /// <param name="email"></param>
        /// <returns></returns>
        public static bool IsEmailMatch(List<WelsalorEmailAddress> addresses, string email)
        {
            if (addresses == null || addresses.Count == 0)
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }
            foreach (var address in addresses)
            {
                if (IsEmailMatch(address, email))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns true if one of the email addresses in the email list matches one of the objects in the address list
        /// </summary>
        /// <param name="addresses"></param>
        /// <param name="emails"></param>
        /// <returns></returns>
        public static bool IsEmailMatch(List<WelsalorEmailAddress> addresses, List<string> emails)
        {
            // Returns true on the first pair that matches, in the same trimmed, case-insensitive
            // way as the single-address overload.
            if (emails == null || emails.Count == 0)
            {
                return false;
            }
            if (addresses == null || addresses.Count == 0)
            {
                return false;
            }

            foreach (string email in emails)
            {
                foreach (var address in addresses)
                {
                    if (IsEmailMatch(address, email))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Initializes a new instance of this class from a MailAddress instance
        /// </summary>
        /// <param name="mailAddress"></param>
        /// <returns></returns>
        public static WelsalorEmailAddress CreateFromMailAddress(System.Net.Mail.MailAddress mailAddress)
        {
            // A null input gives null rather than an empty address, so callers must check for
            // null.
            if (mailAddress == null)
            {
                return null;
            }

            return new WelsalorEmailAddress(mailAddress.Address, mailAddress.DisplayName);
        }

        /// <summary>
        /// Initializes a new list of instances of this class from a MailAddressCollection instance
        /// </summary>
        /// <param name="mailAddresses"></param>
        /// <returns></returns>
        public static List<WelsalorEmailAddress> CreateFromMailAddresses(System.Net.Mail.MailAddressCollection mailAddresses)
        {
            if(mailAddresses == null)
            {
                return null;
            }
            // A null collection gives null, but an empty collection gives an empty list.
            return CreateFromMailAddresses(mailAddresses.ToList());
        }

        /// <summary>
        /// Initializes a new list of instances of this class from a List of MailAddress instances
        /// </summary>
        /// <param name="mailAddresses"></param>
        /// <returns></returns>
        public static List<WelsalorEmailAddress> CreateFromMailAddresses(List<System.Net.Mail.MailAddress> mailAddresses)
        {
            List<WelsalorEmailAddress> emails = new List<WelsalorEmailAddress>();
            if (mailAddresses == null)
            {
                return null;
            }
            foreach (System.Net.Mail.MailAddress mailAddress in mailAddresses)
            {
                // Entries must not be null, because each one is read without a check.
                emails.Add(new WelsalorEmailAddress(mailAddress.Address, mailAddress.DisplayName));
            }
            return emails;
        }

        /// <summary>
        /// Converts this object to a MailAddress instance
        /// </summary>
        /// <returns></returns>
        public System.Net.Mail.MailAddress ToMailAddress()
        {
            // A blank name gives an address with no display name; a malformed Email makes the
            // MailAddress constructor throw.
            if (string.IsNullOrWhiteSpace(Name))
            {
                return new System.Net.Mail.MailAddress(Email);
            }
            return new System.Net.Mail.MailAddress(Email, Name);
        }

        /// <summary>
        /// Converts this object to a MailboxAddress instance
        /// </summary>
        /// <returns></returns>
        public MailboxAddress ToMailboxAddress()
        {
            // A blank name is passed as an empty string, so the mailbox is written as the bare
            // address.
            if (string.IsNullOrWhiteSpace(Name))
            {
                return new MailboxAddress("", Email) { Address = Email };
            }
            var address = new MailboxAddress(Name, Email) { Address = Email };
            address.Name = Name;
            return address;
        }
    }

    /// <summary>
    /// An attachment whose content comes from exactly one source: a byte array, a stream, or a file
    /// path, depending on the constructor used.
    /// </summary>
    public class WelsalorEmailAttachment
    {
        /// <summary>
        /// The file name of the attachment
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The content type of the attachment with a default of "application/octet-stream"
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// Real bytes from either the byte array, the stream, or the file path, depending on which constructor is used.
        /// Depending on the constructor, another object property will be set as well; but this one will always be filled in.
        /// </summary>
        internal byte[] RealContentBytes
        {
            get
            {
                // Sources are checked in a fixed order: bytes, then file path, then stream. If
                // none is set, the result is null.
                if(ContentBytes != null)
                {
                    return ContentBytes;
                }
                if(!string.IsNullOrWhiteSpace(FilePath))
                {
                    // The file is read again on every access, so changes to the file between reads
                    // are picked up.
                    return System.IO.File.ReadAllBytes(FilePath);
                }
                if(ContentStream != null)
                {
                    byte[] buffer;
                    using (var memoryStream = new System.IO.MemoryStream())
                    {
                        // Copying starts at the stream's current position and leaves the stream at
                        // its end, so a later read returns only what remains.
                        ContentStream.CopyTo(memoryStream);
                        buffer = memoryStream.ToArray();
                    }
                    return buffer;
                }
                return null;
            }
        }

        /// <summary>
        /// The file buffer of the attachment (if this is set then the other attachment properties are null)
        /// </summary>
        public byte[] ContentBytes { get; set; }

        /// <summary>
        /// The file stream of the attachment (if this is set then the other attachment properties are null)
        /// </summary>
        public System.IO.Stream ContentStream { get; set; }

        /// <summary>
        /// The path of the attachment (if this is set then the other attachment properties are null)
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Initializes a new instance of this using a content byte array
        /// </summary>
        /// <param name="name"></param>
        /// <param name="contentBytes"></param>
        /// <param name="contentType"></param>
        public WelsalorEmailAttachment(string name, byte[] contentBytes, string contentType = "application/octet-stream")
        {
            Name = name;
            ContentType = contentType;
            ContentBytes = contentBytes;
            ContentStream = null;
            FilePath = null;
        }

        /// <summary>
        /// Initializes a new instance of this using a content stream
        /// </summary>
        /// <param name="name"></param>
        /// <param name="contentStream"></param>
        /// <param name="contentType"></param>
        public WelsalorEmailAttachment(string name, System.IO.Stream contentStream, string contentType = "application/octet-stream")
        {
            Name = name;
            ContentType = contentType;
            ContentBytes = null;
            ContentStream = contentStream;
            FilePath = null;
        }

        /// <summary>
        /// Initializes a new instance of this using a file path
        /// </summary>
        /// <param name="name"></param>
        /// <param name="filePath"></param>
        /// <param name="contentType"></param>
        public WelsalorEmailAttachment(string name, string filePath, string contentType = "application/octet-stream")
        {
            Name = name;
            ContentType = contentType;
            ContentBytes = null;
            ContentStream = null;
            FilePath = filePath;
        }

        /// <summary>
        /// Converts this object to a MailAttachment object
        /// </summary>
        /// <returns></returns>
        public System.Net.Mail.Attachment ToMailAttachment()
        {
            // This method checks the stream first, then the path, then the bytes, which is not the
            // same order as RealContentBytes. It also shares the caller's stream rather than
            // copying it.
            if(ContentStream != null)
            {
                return new System.Net.Mail.Attachment(ContentStream, Name)
                {
                    ContentType = new System.Net.Mime.ContentType(ContentType)
                };
            }
            if (!string.IsNullOrWhiteSpace(FilePath))
            {
                return new System.Net.Mail.Attachment(FilePath)
                {
                    Name = Name,
                    ContentType = new System.Net.Mime.ContentType(ContentType)
                };
            }
            // When only bytes are set they are wrapped in a new MemoryStream. A null ContentType
            // makes the ContentType constructor throw.
            return new System.Net.Mail.Attachment(new System.IO.MemoryStream(RealContentBytes), Name)
            {
                ContentType = new System.Net.Mime.ContentType(ContentType)
            };
        }

        /// <summary>
        /// Converts this object to a MessageAttachment object
        /// </summary>
        /// <returns></returns>
        public WelsalorEmailMessageAttachment ToWelsalorEmailMessageAttachment()
        {
            // RealContentBytes must not be null here, because Size reads its length.
            var buffer = RealContentBytes;
            return new WelsalorEmailMessageAttachment()
            {
                ContentId = "",
                ContentBytes = buffer,
                Size = buffer.Length,
                ContentType = ContentType,
                IsInline = false,
                Name = Name,
                ExternalId = ""
            };
        }
    }

    /// <summary>
    /// Used for genering EmailMessage objects in email clients as drafts
    /// </summary>
    public class WelsalorEmailMessageHeader
    {
        /// <summary>
        /// The original sender of the message
        /// </summary>
        public WelsalorEmailAddress SenderAddress { get; set; }

        /// <summary>
        /// The from address of the message
        /// </summary>
        public WelsalorEmailAddress FromAddress { get; set; }

        /// <summary>
        /// The PRIMARY receipients of the message that must act on it
        /// </summary>
        public List<WelsalorEmailAddress> ToAddresses { get; set; }

        /// <summary>
        /// The secondary optional addressess for the email that are copied
        /// updates, discussions, etc. should all go to these addresses
        /// </summary>
        public List<WelsalorEmailAddress> CcAddresses { get; set; }

        /// <summary>
        /// These addresses are those who should be hidden from other recipients
        /// </summary>
        public List<WelsalorEmailAddress> BccAddresses { get; set; }

        /// <summary>
        /// Reply to specific addresses that are not FROM (otherwise hit Reply All)
        /// </summary>
        public List<WelsalorEmailAddress> ReplyToAddresses { get; set; }

        /// <summary>
        /// Initalizes a new instance of this class from the specified mailmessage
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static WelsalorEmailMessageHeader CreateFromMailMessage(System.Net.Mail.MailMessage message)
        {
            // Any failure, including a null message, gives null instead of an exception.
            try
            {
                return new WelsalorEmailMessageHeader()
                {
                    FromAddress = WelsalorEmailAddress.CreateFromMailAddress(message.From),
                    SenderAddress = WelsalorEmailAddress.CreateFromMailAddress(message.Sender),
                    ToAddresses = WelsalorEmailAddress.CreateFromMailAddresses(message.To),
                    CcAddresses = WelsalorEmailAddress.CreateFromMailAddresses(message.CC),
                    BccAddresses = WelsalorEmailAddress.CreateFromMailAddresses(message.Bcc),
                    ReplyToAddresses = WelsalorEmailAddress.CreateFromMailAddresses(message.ReplyToList)
                };
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Generic email message object for emails regardless how they're loaded
    /// </summary>
    public class WelsalorEmailMessage
    {
        /// <summary>
        /// The original sender of the message
        /// </summary>
        public WelsalorEmailAddress SenderAddress { get; set; }

        /// <summary>
        /// The from address of the message
        /// </summary>
        public WelsalorEmailAddress FromAddress { get; set; }

        /// <summary>
        /// The PRIMARY receipients of the message that must act on it
        /// </summary>
        public List<WelsalorEmailAddress> ToAddresses { get; set; }

        /// <summary>
        /// The secondary optional addressess for the email that are copied
        /// updates, discussions, etc. should all go to these addresses
        /// </summary>
        public List<WelsalorEmailAddress> CcAddresses { get; set; }

        /// <summary>
        /// These addresses are those who should be hidden from other recipients
        /// </summary>
        public List<WelsalorEmailAddress> BccAddresses { get; set; }

        /// <summary>
        /// Reply to specific addresses that are not FROM (otherwise hit Reply All)
        /// </summary>
        public List<WelsalorEmailAddress> ReplyToAddresses { get; set; }

        /// <summary>
        /// The attachments
        /// </summary>
        public List<WelsalorEmailMessageAttachment> Attachments { get; set; } = new List<WelsalorEmailMessageAttachment>();

        /// <summary>
        /// Contains the received date/time of the message
        /// </summary>
        public DateTime? ReceivedDateTimeUtc { get; set; }

        /// <summary>
        /// Contains the sent date/time of the message
        /// </summary>
        public DateTime? SentDateTimeUtc { get; set; }

        /// <summary>
        /// True if the body is HTML
        /// </summary>
        public bool IsHtml { get; set; }

        /// <summary>
        /// The email subject line
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// If this is a response an identifier is possible to thread emails
        /// </summary>
        public string ConversationId { get; set; }

        /// <summary>
        /// The leading text of the html body extracted for previews
        /// </summary>
        public string BodyPreview { get; set; }

        /// <summary>
        /// The email body as HTML or plain text
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// Gets (and sets) the Priority of the email.
        /// </summary>
        public WelsalorEmailMessagePriority Priority { get; set; } = WelsalorEmailMessagePriority.Normal;

        /// <summary>
        /// The unique external id of the message from its email client
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// True if the message is saved as draft
        /// </summary>
        public bool? IsDraft { get; set; } = null;


        /// <summary>
        /// Initalizes a new instance of this class from the specified mailmessage
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static WelsalorEmailMessage CreateFromMailMessage(System.Net.Mail.MailMessage message)
        {
            // Any failure, including a null message, gives null instead of an exception.
            try
            {
                return new WelsalorEmailMessage()
                {
                    ExternalId = "",
                    Body = message.Body ?? "",
                    IsHtml = message.IsBodyHtml,
                    BodyPreview = "",
                    Priority = WelsalorEmailMessagePriorityExtensions.Parse(message.Priority),
                    ConversationId = "",
                    Subject = message.Subject ?? "",
                    FromAddress = WelsalorEmailAddress.CreateFromMailAddress(message.From),
                    SenderAddress = WelsalorEmailAddress.CreateFromMailAddress(message.Sender),
                    ToAddresses = WelsalorEmailAddress.CreateFromMailAddresses(message.To),
                    CcAddresses = WelsalorEmailAddress.CreateFromMailAddresses(message.CC),
                    BccAddresses = WelsalorEmailAddress.CreateFromMailAddresses(message.Bcc),
                    ReplyToAddresses = WelsalorEmailAddress.CreateFromMailAddresses(message.ReplyToList),
                    ReceivedDateTimeUtc = null,
                    SentDateTimeUtc = DateTime.UtcNow,
                    IsDraft = null,
                    Attachments = WelsalorEmailMessageAttachment.CreateFromMailMessage(message.Attachments)
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets a unique hash of the email itself (including recipients, attachments, body, et al)
        /// Useful for email clients to see if they already have a copy of this email and or to merge two email records into one (perhaps with a different FromAddress?)
        /// </summary>
        /// <returns></returns>
        public string GetMessageHash()
        {
            // Only the From address, To and Cc addresses, subject, reduced body and attachment
            // names go into the hash. Sender, Bcc, Reply-To, dates and attachment contents are
            // left out.
            StringBuilder sb = new StringBuilder();
            sb.Append("from:");
            if(FromAddress != null)
            {
                sb.Append(FromAddress.Email);
            }
            sb.Append(";to:");
            if (ToAddresses != null)
            {
                // Recipient order is kept, so the same recipients listed in a different order give
                // a different hash.
                var ToAddressesList = ToAddresses.Where(x => x != null).Select(x => x.Email);
                sb.Append(string.Join(",", ToAddressesList));
            }
            sb.Append(";cc:");
            if (CcAddresses != null)
            {
                var CcAddressesList = CcAddresses.Where(x => x != null).Select(x => x.Email);
                sb.Append(string.Join(",", CcAddressesList));
            }
            sb.Append(";subject:");
            sb.Append(Subject);
            sb.Append(";body:");
            // The body is passed through these helpers in turn before hashing, so only their
            // combined output affects the result.
            var bodyContent = WelsalorUtilsMailing.MessageUtils.ExtractBodyContent(Body);
            bodyContent = WelsalorUtilsMailing.MessageUtils.StripHtmlTags(bodyContent);
            bodyContent = WelsalorUtilsMailing.MessageUtils.GetAlphaNumericString(bodyContent);
            sb.Append(bodyContent);
            sb.Append(";");
            sb.Append("attachments:");
            if (Attachments != null)
            {
                // Names are sorted so that attachment order does not change the hash.
                sb.Append(string.Join(",", Attachments.Where(x => x != null).OrderBy(x => x.Name).Select(x => x.Name)));
            }
            sb.Append(";");

            // All whitespace is removed only after the whole string is assembled, so spacing
            // differences in the subject, body or names do not change the hash.
            var signatureString = sb.ToString();
            // remove all whitespace
            signatureString = System.Text.RegularExpressions.Regex.Replace(signatureString, @"\s+", string.Empty);

            var hash = "";
            using (var sha512 = System.Security.Cryptography.SHA512.Create())
            {
                var shaData = sha512.ComputeHash(System.Text.Encoding.UTF8.GetBytes(signatureString));
                StringBuilder hex = new StringBuilder();
                for (int i = 0; i < shaData.Length; i++)
                {
                    // Each of the 64 SHA-512 bytes becomes two lowercase hex digits, giving 128
                    // characters.
                    hex.Append(shaData[i].ToString("x2"));
                }
                hash = hex.ToString();
            }

            // include the version string in case the hashing algorithm changes
            hash = "v1:" + hash;

            // The result is always 131 characters: "v1:" followed by 128 hex digits.
            return hash;
        }
    }

    /// <summary>
    /// Generic email message attachment object
    /// </summary>
    public class WelsalorEmailMessageAttachment
    {
        /// <summary>
        /// The name of the attachment
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// True if the attachment should be rendered inline (for example a logo or signature graphic)
        /// </summary>
        public bool IsInline { get; set; }

        /// <summary>
        /// The size of the attachment in bytes
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// The unique external id of the attachment from its email client
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// The content type of the attachment
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// The bytes of the attachment
        /// </summary>
        public byte[] ContentBytes { get; set; }

        /// <summary>
        /// The content ID of the attachment
        /// </summary>
        public string ContentId { get; set; }


        /// <summary>
        /// Initalizes a new list of instances of this class from the specified attachment collection
        /// </summary>
        /// <param name="attachments"></param>
        /// <returns></returns>
        public static List<WelsalorEmailMessageAttachment> CreateFromMailMessage(System.Net.Mail.AttachmentCollection attachments)
        {
            List<WelsalorEmailMessageAttachment> messageAttachments = new List<WelsalorEmailMessageAttachment>();
            // A null or empty collection gives an empty list, never null.
            if (attachments == null || attachments.Count == 0)
            {
                return messageAttachments;
            }
            foreach (var attachment in attachments)
            {
                if(attachment != null)
                {
                    var messageAttachment = new WelsalorEmailMessageAttachment
                    {
                        Name = attachment.Name ?? "",
                        ContentType = attachment.ContentType?.ToString() ?? "",
                        ExternalId = "",
                        Size = 0,
                        IsInline = false,
                        ContentId = attachment.ContentId ?? "",
                        ContentBytes = null
                    };
                    try
                    {
                        // Length throws on streams that cannot seek; the size then stays 0 and is
                        // set from the copied bytes below.
                        messageAttachment.Size = attachment.ContentStream?.Length ?? 0;
                    }
                    catch (Exception) { }
                    try
                    {
                        if (attachment.ContentStream != null)
                        {
                            using (var ms = new System.IO.MemoryStream())
                            {
                                // The attachment's own stream stays open and, where it can seek,
                                // goes back to where copying started, so the source attachment can
                                // still be sent or read. Copying starts at its current position.
                                System.IO.Stream sourceStream = attachment.ContentStream;
                                long start = sourceStream.CanSeek ? sourceStream.Position : 0;
                                sourceStream.CopyTo(ms);
                                if (sourceStream.CanSeek) sourceStream.Position = start;
                                messageAttachment.ContentBytes = ms.ToArray();
                            }
                        }
                    }
                    catch (Exception) { }

                    if (messageAttachment.Size == 0 && messageAttachment.ContentBytes != null)
                    {
                        messageAttachment.Size = messageAttachment.ContentBytes.Length;
                    }

                    messageAttachments.Add(messageAttachment);
                }
            }
            return messageAttachments;
        }
    }

    /// <summary>
    /// The priority of an email message
    /// </summary>
    public enum WelsalorEmailMessagePriority
    {
        /// <summary>
        /// ref: https://learn.microsoft.com/en-us/dotnet/api/system.net.mail.mailpriority?view=netframework-4.8
        /// </summary>
        Low = -1,
        /// <summary>
        /// ref: https://learn.microsoft.com/en-us/dotnet/api/system.net.mail.mailpriority?view=netframework-4.8
        /// </summary>
        Normal = 0,
        /// <summary>
        /// ref: https://learn.microsoft.com/en-us/dotnet/api/system.net.mail.mailpriority?view=netframework-4.8
        /// </summary>
        High = 1
    }


    /// <summary>
    /// Converts the <see cref="System.Net.Mail.MailPriority"></see> enumeration to another value.
    /// </summary>
    public static class WelsalorEmailMessagePriorityExtensions
    {
        /// <summary>
        /// Converts the given <see cref="System.Net.Mail.MailPriority"/> to a <see cref="WelsalorEmailMessagePriority"/>.
        /// </summary>
        /// <param name="messageImportance">The mail priority.</param>
        /// <returns>A <see cref="WelsalorEmailMessagePriority"/>.</returns>
        public static WelsalorEmailMessagePriority Parse(System.Net.Mail.MailPriority messageImportance)
        {
            switch (messageImportance)
            {
                case System.Net.Mail.MailPriority.Normal:
                    return WelsalorEmailMessagePriority.Normal;
                case System.Net.Mail.MailPriority.Low:
                    return WelsalorEmailMessagePriority.Low;
                case System.Net.Mail.MailPriority.High:
                    return WelsalorEmailMessagePriority.High;
                // Any value outside the three known ones is treated as Normal.
                default:
                    return WelsalorEmailMessagePriority.Normal;
            }
        }
    }
}
