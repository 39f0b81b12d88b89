/*
 * Checks the Welsalor model layer: address serialization and matching, conversion between
 * System.Net.Mail, MimeKit and WelsalorEmailMessage, the content hash used to compare messages,
 * and the mappings among the three priority types. The hash tests depend on MessageUtils
 * reductions, which take the body element, strip tags and keep only letters, digits and
 * underscores. MessageUtils_ReduceTheBodyAsTheHashUsesIt pins each of those steps separately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using MimeKit;
using Welsalor;
using Welsalor.Helpers;
using Welsalor.Models;
using Xunit;

namespace Tests
{
    public class AddressTests
    {
        [Fact]
        public void SerializeCsv_EscapesPipesAndDropsSemicolonsInNames_AndParseCsvReadsItBack()
        {
            var list = new List<WelsalorEmailAddress>
            {
                new WelsalorEmailAddress("a|b@example.com", "X;Y|Z"),
                new WelsalorEmailAddress("plain@example.com")
            };
            string csv = WelsalorEmailAddress.SerializeCsv(list);
            // Each address is written as email|name, and entries are joined by ';'. A '|' inside
            // either part becomes %7C and the ';' in the name is removed, so 'X;Y|Z' turns into
            // 'XY%7CZ'. An empty name still leaves the trailing '|'.
            Assert.Equal("a%7Cb@example.com|XY%7CZ;plain@example.com|", csv);

            // ParseCsv reverses the %7C escape but cannot restore the dropped semicolon, so the
            // name reads back as XY|Z.
            var parsed = WelsalorEmailAddress.ParseCsv(csv);
            Assert.Equal(2, parsed.Count);
            Assert.Equal("a|b@example.com", parsed[0].Email);
            Assert.Equal("XY|Z", parsed[0].Name);
            Assert.Equal("plain@example.com", parsed[1].Email);
            Assert.Equal("", parsed[1].Name);

            // A null list serializes to an empty string, and a whitespace-only input parses to an
            // empty list.
            Assert.Equal("", WelsalorEmailAddress.SerializeCsv((List<WelsalorEmailAddress>)null));
            Assert.Empty(WelsalorEmailAddress.ParseCsv(" "));
            // An entry with no '|' is read as an email with no name.
            Assert.Equal("only@example.com", WelsalorEmailAddress.ParseCsv<WelsalorEmailAddress>("only@example.com").Single().Email);
        }

        [Fact]
        public void IsEmailMatch_IgnoresCaseAndSpaces_AndNeverMatchesBlanks()
        {
            // Surrounding spaces and capitals, in either the stored email or the candidate, do not
            // stop a match.
            var address = new WelsalorEmailAddress(" Jan@Example.com ", "Jan");
            Assert.True(WelsalorEmailAddress.IsEmailMatch(address, "jan@example.com "));
            Assert.False(WelsalorEmailAddress.IsEmailMatch(address, "eva@example.com"));
            // A blank candidate never matches, nor does an empty stored email, nor a null address.
            Assert.False(WelsalorEmailAddress.IsEmailMatch(address, " "));
            Assert.False(WelsalorEmailAddress.IsEmailMatch(new WelsalorEmailAddress(""), ""));
            Assert.False(WelsalorEmailAddress.IsEmailMatch((WelsalorEmailAddress)null, "jan@example.com"));

            // The list overloads match when any candidate agrees with any address; with no pair in
            // common the result is false.
            Assert.True(WelsalorEmailAddress.IsEmailMatch(address, new List<string> { "x@example.com", "JAN@example.com" }));
            Assert.True(WelsalorEmailAddress.IsEmailMatch(new List<WelsalorEmailAddress> { new WelsalorEmailAddress("x@y.cz"), address }, "jan@example.com"));
            Assert.False(WelsalorEmailAddress.IsEmailMatch(new List<WelsalorEmailAddress> { address }, new List<string> { "x@example.com" }));
        }

        [Fact]
        public void ToMailAddressAndToMailboxAddress_KeepTheNameOnlyWhenGiven()
        {
            var named = new WelsalorEmailAddress("jan@example.com", "Jan Novák");
            // A whitespace-only name counts as no name, so both converters produce a bare address.
            var bare = new WelsalorEmailAddress("eva@example.com", " ");

            Assert.Equal("Jan Novák", named.ToMailAddress().DisplayName);
            Assert.Equal("jan@example.com", named.ToMailAddress().Address);
            Assert.Equal("", bare.ToMailAddress().DisplayName);
            Assert.Equal("eva@example.com", bare.ToMailAddress().ToString());

            Assert.Equal("Jan Novák", named.ToMailboxAddress().Name);
            Assert.Equal("jan@example.com", named.ToMailboxAddress().Address);
            Assert.Equal("eva@example.com", bare.ToMailboxAddress().ToString());
            // DisplayName joins name and email as 'Name <email>'.
            Assert.Equal("Jan Novák <jan@example.com>", named.DisplayName);
        }
    }

    public class MessageTests
    {
        /// <summary>
        /// Builds a message whose only varying parts are the body and the attachment names; every
        /// attachment holds the same single byte.
        /// </summary>
        private static WelsalorEmailMessage Message(string body, params string[] attachmentNames)
        {
            return new WelsalorEmailMessage
            {
                FromAddress = new WelsalorEmailAddress("shop@example.com", "Shop"),
                ToAddresses = new List<WelsalorEmailAddress> { new WelsalorEmailAddress("jan@example.com") },
                CcAddresses = new List<WelsalorEmailAddress>(),
                Subject = "Order shipped",
                Body = body,
                Attachments = attachmentNames.Select(n => new WelsalorEmailMessageAttachment { Name = n, ContentBytes = new byte[] { 1 } }).ToList()
            };
        }

        [Fact]
        public void CreateFromMailMessage_CopiesAddressesPriorityAndAttachmentBytes()
        {
            byte[] content = { 1, 2, 3, 4, 5 };
            var mail = new MailMessage(new MailAddress("shop@example.com", "Shop"), new MailAddress("jan@example.com"))
            {
                Subject = "Invoice",
                Body = "<p>Hi</p>",
                IsBodyHtml = true,
                Priority = MailPriority.High
            };
            mail.CC.Add("eva@example.com");
            mail.Bcc.Add("boss@example.com");
            mail.ReplyToList.Add("reply@example.com");
            // Size is later taken from the five bytes copied out of this stream.
            mail.Attachments.Add(new Attachment(new MemoryStream(content), "invoice.pdf", "application/pdf"));

            var msg = WelsalorEmailMessage.CreateFromMailMessage(mail);

            Assert.Equal("Shop", msg.FromAddress.Name);
            Assert.Equal("jan@example.com", msg.ToAddresses.Single().Email);
            Assert.Equal("eva@example.com", msg.CcAddresses.Single().Email);
            Assert.Equal("boss@example.com", msg.BccAddresses.Single().Email);
            Assert.Equal("reply@example.com", msg.ReplyToAddresses.Single().Email);
            Assert.Equal(WelsalorEmailMessagePriority.High, msg.Priority);
            Assert.True(msg.IsHtml);
            var attachment = Assert.Single(msg.Attachments);
            Assert.Equal("invoice.pdf", attachment.Name);
            // StartsWith allows for parameters that System.Net.Mail may append after the media
            // type.
            Assert.StartsWith("application/pdf", attachment.ContentType);
            Assert.Equal(content, attachment.ContentBytes);
            Assert.Equal(5, attachment.Size);
            // The source message's attachment can still be read in full.
            var again = new MemoryStream();
            mail.Attachments[0].ContentStream.CopyTo(again);
            Assert.Equal(content, again.ToArray());

            // A null MailMessage gives null instead of throwing.
            Assert.Null(WelsalorEmailMessage.CreateFromMailMessage(null));
        }

        [Fact]
        public void GetMessageHash_IgnoresAttachmentOrderAndWhitespace_ButNotTheBodyText()
        {
            string hash = Message("<html><body><p>Your order shipped</p></body></html>", "a.pdf", "b.pdf").GetMessageHash();
            Assert.StartsWith("v1:", hash);
            // The length is the three characters of 'v1:' plus 128, which is a 64-byte digest in
            // hex, the size ComputeSha512Hash returns.
            Assert.Equal(131, hash.Length);

            // Reordered attachments and extra spaces, tabs and newlines in the body leave the hash
            // unchanged.
            Assert.Equal(hash, Message("<html><body>\n  <p>Your   order\tshipped</p>\n</body></html>", "b.pdf", "a.pdf").GetMessageHash());
            // The head and its title lie outside the body, the p and div tags are stripped, and
            // '!' is not alphanumeric, so this body reduces to the same text.
            Assert.Equal(hash, Message("<html><head><title>t</title></head><body><div>Your order shipped!</div></body></html>", "a.pdf", "b.pdf").GetMessageHash());
            // Changed wording changes the hash.
            Assert.NotEqual(hash, Message("<html><body><p>Your order was lost</p></body></html>", "a.pdf", "b.pdf").GetMessageHash());
            // Dropping an attachment changes it too, so attachment names take part in the hash.
            Assert.NotEqual(hash, Message("<html><body><p>Your order shipped</p></body></html>", "a.pdf").GetMessageHash());
        }

        [Fact]
        public void MessageUtils_ReduceTheBodyAsTheHashUsesIt()
        {
            // The body element is found regardless of tag case and attributes, and only its inner
            // content is returned.
            Assert.Equal("<b>x</b>", WelsalorUtilsMailing.MessageUtils.ExtractBodyContent("<html><BODY class='a'><b>x</b></BODY></html>"));
            // Text without a body element comes back unchanged.
            Assert.Equal("no body here", WelsalorUtilsMailing.MessageUtils.ExtractBodyContent("no body here"));
            Assert.Equal("Hi there", WelsalorUtilsMailing.MessageUtils.StripHtmlTags("<p>Hi <b>there</b></p>"));
            // The ë, the hyphen, the space and the '!' are dropped while the underscore stays, so
            // only ASCII letters, digits and '_' survive.
            Assert.Equal("Zo1_a", WelsalorUtilsMailing.MessageUtils.GetAlphaNumericString("Zoë-1 _a!"));
            Assert.Null(WelsalorUtilsMailing.MessageUtils.GetAlphaNumericString(null));

            // The digest comes back as 128 lowercase hex characters.
            Assert.Equal("ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f",
                WelsalorUtilsMailing.CryptoUtils.ComputeSha512Hash("abc"));
            Assert.Throws<ArgumentNullException>(() => WelsalorUtilsMailing.CryptoUtils.ComputeSha512Hash(""));
        }

        [Fact]
        public void GetWelsalorEmailMessage_TakesTheMailersFieldsAndConvertsAttachments()
        {
            // This mailer only supplies fields and Send is never called, so the host and port do
            // not matter.
            var mailer = new SimpleMailerSmtp("localhost", 25, false) { Subject = "S", Body = "B", IsBodyHtml = false, Priority = WelsalorEmailMessagePriority.Low };
            mailer.AddFrom("shop@example.com", "Shop");
            mailer.AddSender("robot@example.com");
            mailer.AddRecipient("jan@example.com");
            mailer.AddReplyTo("reply@example.com");
            mailer.AddAttachment(new WelsalorEmailAttachment("data.bin", new MemoryStream(new byte[] { 9, 8, 7 })));

            var msg = mailer.GetWelsalorEmailMessage();

            Assert.Equal("Shop", msg.FromAddress.Name);
            Assert.Equal("robot@example.com", msg.SenderAddress.Email);
            // The recipient list is the mailer's own instance, not a copy, so a later change to
            // either one shows in both.
            Assert.Same(mailer.ToRecipients, msg.ToAddresses);
            Assert.Equal("reply@example.com", msg.ReplyToAddresses.Single().Email);
            Assert.False(msg.IsHtml);
            Assert.Equal(WelsalorEmailMessagePriority.Low, msg.Priority);
            var attachment = Assert.Single(msg.Attachments);
            Assert.Equal(new byte[] { 9, 8, 7 }, attachment.ContentBytes);
            Assert.Equal(3, attachment.Size);
            // An attachment made from a stream with no content type gets application/octet-stream,
            // and its Size is the stream's three bytes.
            Assert.Equal("application/octet-stream", attachment.ContentType);
        }
    }

    public class MailKitHelperTests
    {
        [Fact]
        public void CreateMimeMessage_AndCreateWelsalorEmailMessage_RoundTripWithAttachments()
        {
            // Kind is Utc so the date read back can be compared exactly.
            var sent = new DateTime(2026, 5, 4, 3, 2, 1, DateTimeKind.Utc);
            var original = new WelsalorEmailMessage
            {
                FromAddress = new WelsalorEmailAddress("shop@example.com", "Shop"),
                SenderAddress = new WelsalorEmailAddress("robot@example.com"),
                ToAddresses = new List<WelsalorEmailAddress> { new WelsalorEmailAddress("jan@example.com", "Jan") },
                CcAddresses = new List<WelsalorEmailAddress> { new WelsalorEmailAddress("eva@example.com") },
                BccAddresses = new List<WelsalorEmailAddress> { new WelsalorEmailAddress("boss@example.com") },
                Subject = "Report",
                Body = "<p>See attached</p>",
                IsHtml = true,
                Priority = WelsalorEmailMessagePriority.High,
                SentDateTimeUtc = sent,
                Attachments = new List<WelsalorEmailMessageAttachment>
                {
                    new WelsalorEmailMessageAttachment { Name = "a.txt", ContentBytes = new byte[] { 65, 66 }, Size = 2 },
                    new WelsalorEmailMessageAttachment { Name = "b.bin", ContentBytes = new byte[] { 0, 255, 7 } }
                }
            };

            var mime = MailKitHelper.CreateMimeMessage(original);
            var stream = new MemoryStream();
            // Writing the message out and loading it again checks what survives the MIME text, not
            // just the in-memory objects.
            mime.WriteTo(stream);
            stream.Position = 0;
            var back = MailKitHelper.CreateWelsalorEmailMessage(MimeMessage.Load(stream));

            Assert.Equal("Shop", back.FromAddress.Name);
            Assert.Equal("robot@example.com", back.SenderAddress.Email);
            Assert.Equal("Jan", back.ToAddresses.Single().Name);
            Assert.Equal("eva@example.com", back.CcAddresses.Single().Email);
            Assert.Equal("boss@example.com", back.BccAddresses.Single().Email);
            Assert.Equal("Report", back.Subject);
            Assert.Equal("<p>See attached</p>", back.Body);
            Assert.True(back.IsHtml);
            Assert.Equal(WelsalorEmailMessagePriority.High, back.Priority);
            // The Date set from SentDateTimeUtc is read back as ReceivedDateTimeUtc.
            Assert.Equal(sent, back.ReceivedDateTimeUtc);
            Assert.Equal(new[] { "a.txt", "b.bin" }, back.Attachments.Select(a => a.Name));
            Assert.Equal(new byte[] { 0, 255, 7 }, back.Attachments[1].ContentBytes);
            // b.bin had no Size set; the Size read back equals its three bytes.
            Assert.Equal(3, back.Attachments[1].Size);
            // Equal hashes show the round trip keeps everything the hash reads.
            Assert.Equal(original.GetMessageHash(), back.GetMessageHash());

            original.IsHtml = false;
            original.Attachments.Clear();
            // Without serialization, a plain-text message keeps the HTML markup as literal body
            // text, and IsHtml stays false.
            var plain = MailKitHelper.CreateWelsalorEmailMessage(MailKitHelper.CreateMimeMessage(original));
            Assert.False(plain.IsHtml);
            Assert.Equal("<p>See attached</p>", plain.Body);
            Assert.Empty(plain.Attachments);
        }

        [Fact]
        public void PriorityMappings_AgreeInEveryDirection()
        {
            // The mappings pair Low with NonUrgent, Normal with Normal and High with Urgent.
            Assert.Equal(WelsalorEmailMessagePriority.Low, MailKitHelper.GetPriority(MessagePriority.NonUrgent));
            Assert.Equal(WelsalorEmailMessagePriority.Normal, MailKitHelper.GetPriority(MessagePriority.Normal));
            Assert.Equal(WelsalorEmailMessagePriority.High, MailKitHelper.GetPriority(MessagePriority.Urgent));
            Assert.Equal(MessagePriority.NonUrgent, MailKitHelper.GetPriority(WelsalorEmailMessagePriority.Low));
            Assert.Equal(MessagePriority.Normal, MailKitHelper.GetPriority(WelsalorEmailMessagePriority.Normal));
            Assert.Equal(MessagePriority.Urgent, MailKitHelper.GetPriority(WelsalorEmailMessagePriority.High));
            Assert.Equal(MessagePriority.NonUrgent, MailKitHelper.GetPriority(MailPriority.Low));
            Assert.Equal(MessagePriority.Urgent, MailKitHelper.GetPriority(MailPriority.High));
            Assert.Equal(WelsalorEmailMessagePriority.Low, WelsalorEmailMessagePriorityExtensions.Parse(MailPriority.Low));
            // An out-of-range MailPriority value falls back to Normal.
            Assert.Equal(WelsalorEmailMessagePriority.Normal, WelsalorEmailMessagePriorityExtensions.Parse((MailPriority)42));
        }
    }
}
