/*
 * Exercises three data-side pieces: storing and removing credential backups through
 * CredentialsService, pulling a page title out of HTML, and mapping Microsoft Graph Message
 * objects onto WelsalorEmailMessage. The credentials test writes real data, so it finds its own
 * entry by a unique name and deletes it in the same run. The mapping tests only build Graph
 * objects in memory and compare the mapped fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleNex.Data;
using JalleNex.Data.ApiData;
using JalleNex.Data.Services;
using Microsoft.Graph.Models;
using Welsalor.Models;
using Xunit;

namespace Tests
{
    public class JalleNexServiceTests
    {
        [Fact]
        public void CredentialsService_SavesABackup_ListsItBackWithItsValues_AndDeletesIt()
        {
            var service = new CredentialsService();
            // A Guid-based name keeps this backup apart from any other entries LoadData returns,
            // including those from parallel runs.
            string name = "backup-" + Guid.NewGuid().ToString("N");
            var credentials = new CredentialsData
            {
                Type = CredentialsData.CredentialType.Smtp,
                SmtpServer = "smtp.example.com",
                SmtpPort = 587,
                SmtpEnableSsl = true,
                SmtpLogin = "user",
                SmtpPassword = "secret",
                SendingMockedMaxDelaySeconds = 3
            };

            service.SaveData(credentials, name);
            // Single fails the test if the save produced no entry, or more than one, under this
            // name.
            var item = service.LoadData().Single(x => x.Name == name);

            Assert.Equal(CredentialsData.CredentialType.Smtp, item.CredentialsData.Type);
            Assert.Equal("smtp.example.com", item.CredentialsData.SmtpServer);
            Assert.Equal(587, item.CredentialsData.SmtpPort);
            Assert.True(item.CredentialsData.SmtpEnableSsl);
            Assert.Equal("secret", item.CredentialsData.SmtpPassword);
            Assert.Equal(3, item.CredentialsData.SendingMockedMaxDelaySeconds);

            Assert.True(service.DeleteData(item.FileName));
            Assert.DoesNotContain(service.LoadData(), x => x.Name == name);
            // A second delete of the same file returns false, so DeleteData reports whether
            // anything was actually removed.
            Assert.False(service.DeleteData(item.FileName));
        }

        [Fact]
        public void HtmlService_GetTitle_ReadsTheTagWithAttributesAndSpaces_OrGivesNull()
        {
            // The tag is found regardless of case and attributes, &amp; is decoded to &, and
            // leading, trailing and inner spaces are kept as they are.
            Assert.Equal("  Spring sale &  news ", HtmlService.GetTitle("<html><head><TITLE lang=\"cs\">  Spring sale &amp;  news </TITLE></head></html>"));
            // The title text may span a line break; a document with no title element gives null.
            Assert.Equal("Line\nbreak", HtmlService.GetTitle("<title>Line\nbreak</title>"));
            Assert.Null(HtmlService.GetTitle("<html><body>no title</body></html>"));
        }

        [Fact]
        public void CreateFromMicrosoftMessage_MapsEveryField()
        {
            // Builds a Graph Recipient wrapping an EmailAddress, to keep the setup short.
            Recipient R(string address, string name) => new Recipient { EmailAddress = new EmailAddress { Address = address, Name = name } };
            var sent = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(1));
            var message = new Message
            {
                Id = "id-1",
                Subject = "Offer",
                Body = new ItemBody { ContentType = BodyType.Html, Content = "<p>Hi</p>" },
                BodyPreview = "Hi",
                Importance = Importance.High,
                ConversationId = "conv",
                From = R("shop@example.com", "Shop"),
                Sender = R("robot@example.com", null),
                ToRecipients = new List<Recipient> { R("jan@example.com", "Jan"), null, new Recipient() },
                CcRecipients = new List<Recipient> { R("eva@example.com", "Eva") },
                BccRecipients = new List<Recipient> { R("boss@example.com", "Boss") },
                ReplyTo = new List<Recipient> { R("reply@example.com", "Reply") },
                SentDateTime = sent,
                Attachments = new List<Attachment>
                {
                    new FileAttachment { Id = "a1", Name = "offer.pdf", ContentType = "application/pdf", Size = 1234, IsInline = false },
                    null,
                    new FileAttachment { Id = "a2", Name = "logo.png", ContentType = "image/png", IsInline = true }
                }
            };

            var msg = WelsalorEmailMessageHelper.CreateFromMicrosoftMessage(message);

            Assert.Equal("id-1", msg.ExternalId);
            Assert.Equal("Offer", msg.Subject);
            Assert.Equal("<p>Hi</p>", msg.Body);
            // An Html body type sets IsHtml.
            Assert.True(msg.IsHtml);
            Assert.Equal(WelsalorEmailMessagePriority.High, msg.Priority);
            Assert.Equal("conv", msg.ConversationId);
            Assert.Equal("Shop", msg.FromAddress.Name);
            Assert.Equal("robot@example.com", msg.SenderAddress.Email);
            // A null Graph display name becomes an empty string, not null.
            Assert.Equal("", msg.SenderAddress.Name);
            Assert.Equal("jan@example.com", msg.ToAddresses.Single().Email);
            Assert.Equal("Eva", msg.CcAddresses.Single().Name);
            Assert.Equal("boss@example.com", msg.BccAddresses.Single().Email);
            Assert.Equal("reply@example.com", msg.ReplyToAddresses.Single().Email);
            // 03:04:05 at +01:00 is 02:04:05 UTC, so the offset is converted, not dropped.
            Assert.Equal(sent.UtcDateTime, msg.SentDateTimeUtc);
            Assert.Null(msg.ReceivedDateTimeUtc);
            Assert.Equal(new[] { "offer.pdf", "logo.png" }, msg.Attachments.Select(a => a.Name));
            Assert.Equal(1234, msg.Attachments[0].Size);
            // logo.png had no Size, which maps to 0.
            Assert.Equal(0, msg.Attachments[1].Size);
            Assert.True(msg.Attachments[1].IsInline);
            Assert.Equal("image/png", msg.Attachments[1].ContentType);
        }

        [Fact]
        public void CreateFromMicrosoftMessage_GraphNulls_GiveEmptyValues()
        {
            // A Message with every property unset: strings come back empty, single addresses and
            // dates null, lists empty, and priority Normal.
            var msg = WelsalorEmailMessageHelper.CreateFromMicrosoftMessage(new Message());

            Assert.Equal("", msg.ExternalId);
            Assert.Equal("", msg.Subject);
            Assert.Equal("", msg.Body);
            Assert.False(msg.IsHtml);
            Assert.Equal(WelsalorEmailMessagePriority.Normal, msg.Priority);
            Assert.Null(msg.FromAddress);
            Assert.Null(msg.SenderAddress);
            Assert.Empty(msg.ToAddresses);
            Assert.Empty(msg.ReplyToAddresses);
            Assert.Null(msg.SentDateTimeUtc);
            Assert.Empty(msg.Attachments);
        }
    }
}
