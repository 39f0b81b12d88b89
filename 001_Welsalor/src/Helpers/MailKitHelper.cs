/*
 * Converts mail between MimeKit/MailKit types and the Welsalor email models, in both directions.
 * For incoming mail, CreateWelsalorEmailMessage takes a MimeMessage and fills the model from
 * GetBody, GetAttachments, GetPriority and the GetWelsalorAddress overloads.
 * CreateWelsalorEmailMessageHeader does the same for addresses only, working from a MailKit
 * Envelope. For outgoing mail, CreateMimeMessage builds a MimeMessage from the model using
 * GetMailboxAddress and the reverse GetPriority overload. Every member is static and no state is
 * kept between calls.
 */
using Welsalor.Models;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Welsalor.Helpers
{

    /// <summary>
    /// Helper for MailKit compilation
    /// </summary>
    public static class MailKitHelper
    {
        public static WelsalorEmailMessage CreateWelsalorEmailMessage(MimeMessage message)
        {
            // GetBody both returns the body and reports through isHtml which of the two bodies it
            // chose, so IsHtml below matches Body.
            var body = GetBody(message, out bool isHtml);
           

            // ConversationId, BodyPreview, SentDateTimeUtc and IsDraft are set to fixed empty or
            // null values. ReceivedDateTimeUtc is the Date header converted to UTC, so 10:00 at
            // offset +02:00 becomes 08:00.
            return new WelsalorEmailMessage
            {
                Subject = message.Subject,
                SenderAddress = GetWelsalorAddress(message.Sender),
                FromAddress = GetWelsalorAddress(message.From)?.FirstOrDefault(),
                ToAddresses = GetWelsalorAddress(message.To),
                CcAddresses = GetWelsalorAddress(message.Cc),
                Priority = GetPriority(message.Priority),
                BccAddresses = GetWelsalorAddress(message.Bcc),
                Body = body,
                ExternalId = message.MessageId,
                IsHtml = isHtml,
                ConversationId = string.Empty,
                ReceivedDateTimeUtc = message.Date.UtcDateTime,
                ReplyToAddresses = GetWelsalorAddress(message.ReplyTo),
                SentDateTimeUtc = null,
                Attachments = GetAttachments(message),
                BodyPreview = string.Empty,
                IsDraft = null
            };
        }

        /// <summary>
        /// Envelope holds Sender as an address list, so the first entry is taken, while To, Cc, Bcc
        /// and ReplyTo stay lists. No body, subject or attachments are read here.
        /// </summary>
        public static WelsalorEmailMessageHeader CreateWelsalorEmailMessageHeader(MailKit.Envelope message)
        {
            return new WelsalorEmailMessageHeader
            {
                SenderAddress = GetWelsalorAddress(message.Sender).FirstOrDefault(),
                FromAddress = GetWelsalorAddress(message.From).FirstOrDefault(),
                ToAddresses = GetWelsalorAddress(message.To),
                CcAddresses = GetWelsalorAddress(message.Cc),
                BccAddresses = GetWelsalorAddress(message.Bcc),
                ReplyToAddresses = GetWelsalorAddress(message.ReplyTo),
            };
        }

        /// <summary>
        /// Collects two kinds of parts into one list: the message's attachment entries, then body
        /// parts that are inline and carry a Content-ID, such as images an HTML body refers to.
        /// Each part's content is decoded into ContentBytes.
        /// </summary>
        public static List<WelsalorEmailMessageAttachment> GetAttachments(MimeMessage message)
        {
            var attach = message.Attachments;

            var attachments = new List<WelsalorEmailMessageAttachment>();
            if (attach == null)
            {
                return null;
            }

            // Entries that are not MimePart, such as attached messages, are skipped.
            foreach (var m in attach)
            {
                if (m != null && m is MimePart)
                {
                    var attachment = (MimePart)m;
                    var messageAttachment = new WelsalorEmailMessageAttachment()
                    {
                        Name = attachment.FileName,
                        ContentType = attachment.ContentType?.MimeType ?? "",
                        ExternalId = attachment.ContentId ?? "",
                        IsInline = !attachment.IsAttachment,
                        Size = attachment.ContentDisposition?.Size ?? 0,
                        ContentId = attachment.ContentId ?? "",
                        ContentBytes = null,
                    };

                    // DecodeTo undoes the transfer encoding (for example base64), so ContentBytes
                    // holds the raw file bytes rather than the encoded text.
                    using (var ms = new MemoryStream())
                    {
                        attachment.Content.DecodeTo(ms);
                        messageAttachment.ContentBytes = ms.ToArray();
                    }

                    // Size comes from the Content-Disposition size parameter when present. Without
                    // it, a part that decodes to 2048 bytes gets Size 2048.
                    if (messageAttachment.Size == 0 && messageAttachment.ContentBytes != null)
                    {
                        messageAttachment.Size = messageAttachment.ContentBytes.Length;
                    }
                    attachments.Add(messageAttachment);

                }
            }

            // This second pass looks at every MimePart in the body tree and keeps only those whose
            // disposition is inline and that have a Content-ID.
            var inline = message.BodyParts.OfType<MimePart>();
            foreach (var part in inline)
            {
                // The disposition comparison ignores case, so "INLINE" matches as well.
                if (!string.IsNullOrEmpty(part.ContentId) && string.Equals(part.ContentDisposition?.Disposition, "inline", StringComparison.OrdinalIgnoreCase))
                {
                    var messageAttachment = new WelsalorEmailMessageAttachment()
                    {
                        Name = part.FileName,
                        ContentType = part.ContentType?.MimeType ?? "",
                        ExternalId = part.ContentId ?? "",
                        IsInline = true,
                        Size = part.ContentDisposition?.Size ?? 0,
                        ContentBytes = null,
                        ContentId = part.ContentId ?? "",
                      
                    };

                    using (var ms = new MemoryStream())
                    {
                        part.Content.DecodeTo(ms);
                        messageAttachment.ContentBytes = ms.ToArray();
                    }

                    if (messageAttachment.Size == 0 && messageAttachment.ContentBytes != null)
                    {
                        messageAttachment.Size = messageAttachment.ContentBytes.Length;
                    }
                    attachments.Add(messageAttachment);
                }
            }
            return attachments;
        }

        /// <summary>
        /// Prefers the HTML body. For a message with both an HTML and a plain-text part, the HTML
        /// string is returned with isHtml true. If HTML is missing or whitespace only, TextBody is
        /// returned, which may be null, and isHtml is false.
        /// </summary>
        public static string GetBody(MimeMessage message, out bool isHtml)
        {
            var html = message.HtmlBody;
            var txt = message.TextBody;

            if (!string.IsNullOrWhiteSpace(html))
            {
                isHtml = true;
                return html;

            }

            isHtml = false;
            return txt;
        }

        /// <summary>
        /// Maps MimeKit priority to the model's three levels; any value not listed falls back to
        /// Normal.
        /// </summary>
        public static WelsalorEmailMessagePriority GetPriority(MessagePriority messagePriority)
        {
            switch (messagePriority)
            {
                case MessagePriority.NonUrgent: return WelsalorEmailMessagePriority.Low;
                case MessagePriority.Normal: return WelsalorEmailMessagePriority.Normal;
                case MessagePriority.Urgent: return WelsalorEmailMessagePriority.High;
                default:
                    return WelsalorEmailMessagePriority.Normal;
            }
        }

        /// <summary>
        /// Inverse of the mapping above, used by CreateMimeMessage; unlisted values give Normal.
        /// </summary>
        public static MessagePriority GetPriority(WelsalorEmailMessagePriority messagePriority)
        {
            switch (messagePriority)
            {
                case WelsalorEmailMessagePriority.Low:
                    return MessagePriority.NonUrgent;
                case WelsalorEmailMessagePriority.Normal:
                    return MessagePriority.Normal;
                case WelsalorEmailMessagePriority.High:
                    return MessagePriority.Urgent;
                default:
                    return MessagePriority.Normal;
            }
        }

        /// <summary>
        /// Maps System.Net.Mail priority to MimeKit's; unlisted values give Normal.
        /// </summary>
        public static MessagePriority GetPriority(System.Net.Mail.MailPriority messagePriority)
        {
            switch (messagePriority)
            {
                case System.Net.Mail.MailPriority.Normal: return MessagePriority.Normal;
                case System.Net.Mail.MailPriority.Low: return MessagePriority.NonUrgent;
                case System.Net.Mail.MailPriority.High: return MessagePriority.Urgent;
                default:
                    return MessagePriority.Normal;
            }
        }

        /// <summary>
        /// A null list gives null rather than an empty list, so callers must allow for both. Null
        /// entries are dropped, and so is any entry the single-address overload turns into null.
        /// </summary>
        public static List<WelsalorEmailAddress> GetWelsalorAddress(InternetAddressList address)
        {
            if (address == null)
            {
                return null;
            }

            var result = new List<WelsalorEmailAddress>();
            foreach (var addr in address)
            {
                if (addr != null)
                {
                    var welsalorAddress = GetWelsalorAddress(addr);
                    if (welsalorAddress != null)
                    {
                        result.Add(welsalorAddress);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Mailbox addresses carry an email. Any other address kind, such as a group, keeps only
        /// its display name and gets an empty Email.
        /// </summary>
        public static WelsalorEmailAddress GetWelsalorAddress(InternetAddress address)
        {
            if (address == null)
            {
                return null;
            }

            if (address is MailboxAddress)
            {

                return GetWelsalorAddress((MailboxAddress)address);
            }
            return new WelsalorEmailAddress { Email = string.Empty, Name = address.Name, };

        }

        public static WelsalorEmailAddress GetWelsalorAddress(MailboxAddress address)
        {
            if (address == null)
            {
                return null;
            }


            // A null Address becomes an empty string, so Email is never null in the result.
            return new WelsalorEmailAddress { Email = address.Address ?? string.Empty, Name = address.Name, };
        }


        /// <summary>
        /// Builds an outgoing MimeMessage. From and Sender are set only when present, and null or
        /// empty recipient lists add nothing.
        /// </summary>
        public static MimeMessage CreateMimeMessage(WelsalorEmailMessage msg)
        {
            var message = new MimeMessage();
            if (msg.FromAddress is not null)
            {
                message.From.Add(GetMailboxAddress(msg.FromAddress));
            }


            if (msg.SenderAddress is not null)
            {
                message.Sender = GetMailboxAddress(msg.SenderAddress);
            }


            if (msg.ToAddresses != null && msg.ToAddresses.Count > 0)
            {
                foreach (var to in msg.ToAddresses)
                {
                    message.To.Add(GetMailboxAddress(to));
                }
            }

            if (msg.CcAddresses != null && msg.CcAddresses.Count > 0)
            {
                foreach (var cc in msg.CcAddresses)
                {
                    message.Cc.Add(GetMailboxAddress(cc));
                }
            }

            if (msg.BccAddresses != null && msg.BccAddresses.Count > 0)
            {
                foreach (var bcc in msg.BccAddresses)
                {
                    message.Bcc.Add(GetMailboxAddress(bcc));
                }
            }

            message.Subject = msg.Subject;
            message.Priority = GetPriority(msg.Priority);

            if (msg.SentDateTimeUtc.HasValue)
            {
                // The stored value is treated as UTC by giving it a zero offset; without a value,
                // the Date header is left as MimeMessage sets it.
                message.Date = new DateTimeOffset(msg.SentDateTimeUtc.Value, TimeSpan.Zero);
            }

            // The body type follows IsHtml: text/html when true, text/plain otherwise.
            TextPart textPart;
            if (msg.IsHtml)
            {
                textPart = new TextPart("html")
                {
                    Text = msg.Body
                };
            }
            else
            {
                textPart = new TextPart("plain")
                {
                    Text = msg.Body
                };
            }

            // With attachments, the body becomes multipart/mixed with the text part first, so mail
            // clients show it as the message body. Without attachments, the text part alone is the
            // body.
            if (msg.Attachments != null && msg.Attachments.Count > 0)
            {
                Multipart multipart = new Multipart("mixed")
                {
                    textPart
                };

                foreach (var attachFile in msg.Attachments)
                {
                    // Each attachment goes out as application/octet-stream with an attachment
                    // disposition, whatever its ContentType or IsInline value.
                    // ContentEncoding.Default marks the bytes as not yet encoded, and base64 is
                    // applied when the message is written.
                    MimePart part = new MimePart("application", "octet-stream")
                    {
                        Content = new MimeContent(new MemoryStream(attachFile.ContentBytes), ContentEncoding.Default),
                        ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                        ContentTransferEncoding = ContentEncoding.Base64,
                        FileName = attachFile.Name,
                        IsAttachment = true
                    };
                    // The size parameter is written only for positive sizes, so a zero Size leaves
                    // the header without one.
                    if (attachFile.Size > 0)
                    {
                        part.ContentDisposition.Size = attachFile.Size;
                    }
                    multipart.Add(part);
                }

                message.Body = multipart;
            }
            else
            {
                message.Body = textPart;
            }


            return message;
        }

        /// <summary>
        /// Model addresses map one-to-one onto MimeKit mailboxes, name first and then email.
        /// </summary>
        private static MailboxAddress GetMailboxAddress(WelsalorEmailAddress address)
        {
            return new MailboxAddress(address.Name, address.Email);
        }
    }

}
