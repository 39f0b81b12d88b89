/*
 * Pins three behaviours: when an OAuth token counts as stale, what refresh-token renewal gives for
 * blank input, and how the Gmail OAuth mailer turns its fields into a MimeKit message. Each test
 * builds its own objects and reads the results back, so no test depends on shared state or call
 * order.
 */
using System;
using System.IO;
using System.Linq;
using MimeKit;
using Welsalor;
using Welsalor.Models;
using Xunit;

namespace Tests
{
    public class GoogleOAuthTests
    {
        [Fact]
        public void IsStale_FalseWhenFresh_TrueInsideRefreshWindowOrWithoutLifetime()
        {
            // Issued just now with a 3600-second lifetime, the whole lifetime is left, so the
            // token is not stale.
            var fresh = new OAuthToken { AccessToken = "t", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow };
            Assert.False(fresh.IsStale);

            // Issued 3400 seconds ago, this token has 200 seconds left; counting it as stale shows
            // the refresh window is longer than 200 seconds.
            var refreshing = new OAuthToken { AccessToken = "t", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow.AddSeconds(-3400) };
            Assert.True(refreshing.IsStale);

            // Without ExpiresInSeconds the token's age cannot be judged, and it counts as stale.
            var noLifetime = new OAuthToken { AccessToken = "t", IssuedUtc = DateTime.UtcNow };
            Assert.True(noLifetime.IsStale);

            // A service account's answer gives the expiry as a time instead of a lifetime.
            var expiry = DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ");
            var serviceAccount = Newtonsoft.Json.JsonConvert.DeserializeObject<OAuthToken>("{\"accessToken\":\"t\",\"expireTime\":\"" + expiry + "\"}");
            // The format drops fractional seconds and some time passes before deserializing, so
            // the lifetime derived from expireTime lands slightly under 3600, hence the ten-second
            // range.
            Assert.InRange(serviceAccount.ExpiresInSeconds.Value, 3590, 3600);
            Assert.False(serviceAccount.IsStale);
        }

        [Fact]
        public void RenewToken_BlankRefreshToken_GivesNull()
        {
            // A refresh token of only whitespace yields null.
            Assert.Null(SimpleMailerSmtpGoogleOAuth.RenewToken("client", "secret", " "));
        }

        [Fact]
        public void GetAsMimeMessage_UsesSenderAsFrom_AndCarriesRecipientsHeadersAndAttachments()
        {
            var mailer = new SimpleMailerSmtpGoogleOAuth("me@gmail.com", "token")
            {
                Subject = "Hi",
                Body = "plain words",
                IsBodyHtml = false,
                Priority = WelsalorEmailMessagePriority.Low,
                ReturnReceiptTo = "rr@example.com",
                DispositionNotificationTo = "dn@example.com"
            };
            mailer.AddSender("me@gmail.com", "Me");
            mailer.AddRecipient("jan@example.com");
            mailer.AddCopyRecipient("eva@example.com");
            mailer.AddBlindRecipient("boss@example.com");
            mailer.AddReplyTo("reply@example.com");
            mailer.AddAttachment(new WelsalorEmailAttachment("a.txt", new byte[] { 65 }, null));
            mailer.AddAttachment(new WelsalorEmailAttachment("b.csv", new MemoryStream(new byte[] { 66 }), "text/csv"));

            var message = mailer.GetAsMimeMessage();

            // Only AddSender gave a display name, yet From carries "Me", so the sender also fills
            // From.
            Assert.Equal("me@gmail.com", message.Sender.Address);
            Assert.Equal("Me", message.From.Mailboxes.Single().Name);
            Assert.Equal("jan@example.com", message.To.Mailboxes.Single().Address);
            Assert.Equal("eva@example.com", message.Cc.Mailboxes.Single().Address);
            Assert.Equal("boss@example.com", message.Bcc.Mailboxes.Single().Address);
            Assert.Equal("reply@example.com", message.ReplyTo.Mailboxes.Single().Address);
            // Low maps to MimeKit's NonUrgent.
            Assert.Equal(MessagePriority.NonUrgent, message.Priority);
            Assert.Equal("plain words", message.TextBody);
            Assert.Null(message.HtmlBody);
            Assert.Equal("rr@example.com", message.Headers["Return-Receipt-To"]);
            Assert.Equal("dn@example.com", message.Headers["Disposition-Notification-To"]);
            var parts = message.Attachments.OfType<MimePart>().ToList();
            Assert.Equal(new[] { "a.txt", "b.csv" }, parts.Select(p => p.FileName));
            // The first attachment was given a null content type and ends as text/plain; the
            // second keeps its explicit text/csv.
            Assert.Equal("text/plain", parts[0].ContentType.MimeType);
            Assert.Equal("text/csv", parts[1].ContentType.MimeType);

            Assert.Throws<NullReferenceException>(() => new SimpleMailerSmtpGoogleOAuth("me@gmail.com", "t") { Body = "" }.GetAsMimeMessage());
        }
    }
}
