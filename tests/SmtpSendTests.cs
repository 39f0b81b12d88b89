/*
 * Runs xUnit tests that send mail through SimpleMailerSmtp and SimpleMailer to local Python SMTP
 * servers, then read the stored messages back with MimeKit. SmtpServers is one class fixture
 * shared by every test in SmtpSendTests: it starts a plain server and a login-requiring server,
 * each writing under one temporary root. Received finds a stored message by its subject. That is
 * why each sending test puts a new Guid in its subject, so messages from other tests in the same
 * folder never match. Disposing the fixture stops both servers and then removes the root.
 */
using MimeKit;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using Welsalor;
using Welsalor.Models;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Two aiosmtpd servers (tests/smtp_server.py): a plain one, and one that offers AUTH and takes
    /// only the login in App.config.
    /// </summary>
    public sealed class SmtpServers : IDisposable
    {
        /// <summary>
        /// A new Guid folder per fixture keeps runs apart. It is created as the field initializes,
        /// before the constructor builds server paths from it.
        /// </summary>
        public readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "smtp-" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly LocalServer Plain, Auth;

        public SmtpServers()
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smtp_server.py");
            // The lambda gets the port LocalServer uses and builds the script's command line:
            // script, port and store folder, quoted so paths with spaces survive.
            Plain = new LocalServer("/usr/bin/python3", port => $"\"{script}\" {port} \"{Root}/plain\"");
            // The two extra arguments are the only login this server accepts; App.config holds the
            // same pair.
            Auth = new LocalServer("/usr/bin/python3", port => $"\"{script}\" {port} \"{Root}/auth\" config-user config-pass");
        }

        /// <summary>
        /// The server stores a message before it accepts the data, so a sent message is already here.
        /// </summary>
        public MimeMessage Received(string server, string subject)
        {
            // Every stored file is loaded on each call. Single throws when no message, or more
            // than one, has the subject, so subjects must be unique.
            return Directory.GetFiles(Path.Combine(Root, server, "new")).Select(f => MimeMessage.Load(f)).Single(m => m.Subject == subject);
        }

        public void Dispose()
        {
            Plain.Dispose();
            Auth.Dispose();
            // Deletes recursively, after both servers are disposed, since they write into this
            // tree.
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// With IClassFixture, xUnit builds SmtpServers once for the class and passes the same instance
    /// to each test's constructor.
    /// </summary>
    public class SmtpSendTests : IClassFixture<SmtpServers>
    {
        private readonly SmtpServers _servers;

        public SmtpSendTests(SmtpServers servers)
        {
            _servers = servers;
        }

        private static string Addresses(InternetAddressList list) => string.Join(",", list.Mailboxes.Select(m => m.Address));

        private static string Content(MimeEntity entity)
        {
            // Casting to MimePart throws for multipart entities. DecodeTo undoes the transfer
            // encoding, such as base64, so the text compares as it was sent.
            using (var stream = new MemoryStream())
            {
                ((MimePart)entity).Content.DecodeTo(stream);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Reads back a message sent from "From Name" with To, Cc, Bcc, Reply-To, high priority and
        /// both receipt headers, as the two full tests send it.
        /// </summary>
        private MimeMessage ReceivedWithEveryHeader(string subject, string html)
        {
            var got = _servers.Received("plain", subject);
            Assert.Equal("From Name", got.From.Mailboxes.Single().Name);
            Assert.Equal("from@example.test", Addresses(got.From));
            Assert.Equal("to@example.test", Addresses(got.To));
            Assert.Equal("cc@example.test", Addresses(got.Cc));
            Assert.Equal("reply@example.test", Addresses(got.ReplyTo));
            // Bcc is delivered to but not written into the message.
            Assert.Empty(got.Bcc);
            // Bcc shows up only in this stored header. It must list all three envelope recipients,
            // in this order and separated by ", ".
            Assert.Equal("to@example.test, cc@example.test, bcc@example.test", got.Headers["X-RcptTo"]);
            Assert.Contains(html, got.HtmlBody);
            // The high priority both callers set reads back through MimeKit as Urgent.
            Assert.Equal(MessagePriority.Urgent, got.Priority);
            Assert.Equal("receipt@example.test", got.Headers["Return-Receipt-To"]);
            Assert.Equal("notify@example.test", got.Headers["Disposition-Notification-To"]);
            return got;
        }

        [Fact]
        public void SimpleMailerSmtp_Send_DeliversEveryField()
        {
            string file = Path.Combine(_servers.Root, "file.txt");
            File.WriteAllText(file, "from a file");
            // Plain server, no login; the From and Sender differ here so both headers can be
            // checked apart.
            var mailer = new SimpleMailerSmtp("127.0.0.1", _servers.Plain.Port, false)
            {
                Subject = "Full " + Guid.NewGuid(),
                Body = "<p>Hello</p>",
                Priority = WelsalorEmailMessagePriority.High,
                ReturnReceiptTo = "receipt@example.test",
                DispositionNotificationTo = "notify@example.test",
            };
            mailer.AddFrom("from@example.test", "From Name");
            mailer.AddSender("sender@example.test");
            mailer.AddRecipient("to@example.test", "To Name");
            mailer.AddCopyRecipient("cc@example.test");
            mailer.AddBlindRecipient("bcc@example.test");
            mailer.AddReplyTo("reply@example.test");
            mailer.AddAttachment(new WelsalorEmailAttachment("bytes.csv", Encoding.UTF8.GetBytes("a;b"), "text/csv"));
            // A null content type leaves the type to be inferred from the ".pdf" name, as asserted
            // below.
            mailer.AddAttachment(new WelsalorEmailAttachment("stream.pdf", new MemoryStream(Encoding.UTF8.GetBytes("from a stream")), null));
            mailer.AddAttachment(new WelsalorEmailAttachment("file.txt", file));

            // On failure, the assert message carries the mailer's last exception text.
            Assert.True(mailer.Send(), mailer.GetLastException());

            var got = ReceivedWithEveryHeader(mailer.Subject, "<p>Hello</p>");
            Assert.Equal("sender@example.test", got.Sender.Address);
            // Without a content type MimeKit takes one from the name.
            Assert.Equal(new[] { "bytes.csv text/csv a;b", "stream.pdf application/pdf from a stream", "file.txt application/octet-stream from a file" },
                got.Attachments.Select(a => ((MimePart)a).FileName + " " + a.ContentType.MimeType + " " + Content(a)));

            // The Message-Id the mailer generated must be the one stored, and must also be
            // recorded as the sent message's ExternalId.
            Assert.Equal(got.MessageId, mailer.LastSentMessage.MessageId);
            Assert.Equal(got.MessageId, mailer.SentMessage.ExternalId);
            // One attachment from bytes, one from a stream, one from a file path.
            Assert.Equal(3, mailer.SentMessage.Attachments.Count);
        }

        [Fact]
        public void SimpleMailerSmtp_CallersMessageId_IsTheOnlyOne_AndPlainBodyStaysPlain()
        {
            // A caller-supplied MessageId, and HTML turned off so the markup in Body must arrive
            // as literal text.
            var mailer = new SimpleMailerSmtp("127.0.0.1", _servers.Plain.Port, false)
            {
                Subject = "Plain " + Guid.NewGuid(),
                Body = "plain <b>text</b>",
                IsBodyHtml = false,
                MessageId = Guid.NewGuid().ToString("N") + "@example.test",
            };
            mailer.AddFrom("from@example.test");
            mailer.AddRecipient("to@example.test");

            Assert.True(mailer.Send(), mailer.GetLastException());

            var got = _servers.Received("plain", mailer.Subject);
            // Exactly one Message-Id header, so the mailer must not add its own beside the
            // caller's.
            Assert.Single(got.Headers, h => h.Id == HeaderId.MessageId);
            Assert.Equal(mailer.MessageId, got.MessageId);
            Assert.Equal(mailer.MessageId, mailer.SentMessage.ExternalId);
            Assert.Null(got.HtmlBody);
            // TrimEnd drops trailing line breaks added when the text part is written.
            Assert.Equal("plain <b>text</b>", got.TextBody.TrimEnd());
            // With no sender the From address is the sender too.
            Assert.Equal("from@example.test", got.Sender.Address);
        }

        [Fact]
        public void SimpleMailerSmtp_NothingListening_GivesFalseAndTheReason()
        {
            // FreePort gives a port nobody listens on, so the connect is refused.
            var mailer = new SimpleMailerSmtp("127.0.0.1", LocalServer.FreePort(), false) { Subject = "s", Body = "b" };
            mailer.AddFrom("from@example.test");
            mailer.AddRecipient("to@example.test");

            Assert.False(mailer.Send());
            // IsAssignableFrom also accepts subclasses of SocketException.
            Assert.IsAssignableFrom<SocketException>(mailer.LastException);
            Assert.Contains("refused", mailer.GetLastException(), StringComparison.OrdinalIgnoreCase);
            // A failed send leaves no last sent message.
            Assert.Null(mailer.LastSentMessage);
        }

        [Fact]
        public void SimpleMailerSmtp_Port587WithoutStartTls_FailsBeforeTheLogin()
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smtp_server.py");
            string dir = Path.Combine(_servers.Root, "submission");
            // Fixed port 587 with its own login, in a folder of its own; the server is disposed at
            // the end of the using block.
            using (new LocalServer("/usr/bin/python3", port => $"\"{script}\" {port} \"{dir}\" user pass", 587))
            {
                var mailer = new SimpleMailerSmtp("127.0.0.1", 587, null, "user", "pass") { Subject = "s", Body = "b" };
                mailer.AddFrom("from@example.test");
                mailer.AddRecipient("to@example.test");

                Assert.False(mailer.Send());
                // Send reports the failure as false with a NotSupportedException rather than
                // throwing.
                Assert.IsType<NotSupportedException>(mailer.LastException);
                // No logins file means the server never saw an AUTH attempt.
                Assert.False(File.Exists(Path.Combine(dir, "logins")));
            }
        }

        [Fact]
        public void SimpleMailer_SmtpMode_DeliversThroughSystemNetMail()
        {
            string file = Path.Combine(_servers.Root, "report.txt");
            File.WriteAllText(file, "from a file");
            // Null user and password, so any login would come from the config section.
            var mailer = SimpleMailer.CreateSmtp("127.0.0.1", _servers.Plain.Port, null, null, false);
            mailer.Subject = "Legacy " + Guid.NewGuid();
            mailer.Body = "<b>Hi</b>";
            mailer.MailPriority = MailPriority.High;
            mailer.ReturnReceiptTo = "receipt@example.test";
            mailer.DispositionNotificationTo = "notify@example.test";
            // In this API AddSender fills From, which is checked as "From Name" below.
            mailer.AddSender("from@example.test", "From Name");
            mailer.AddRecipient("to@example.test");
            mailer.AddCopyRecipient("cc@example.test");
            mailer.AddBlindRecipient("bcc@example.test");
            mailer.AddReplyTo("reply@example.test");
            mailer.AddAttachment(file);
            mailer.AddAttachment(new MemoryStream(Encoding.UTF8.GetBytes("from a stream")), "data.bin");

            // App.config turns the section login on, but this server offers no AUTH, so none is sent.
            Assert.True(mailer.Send());

            var got = ReceivedWithEveryHeader(mailer.Subject, "<b>Hi</b>");
            // Attachments come back in the order they were added, named after the file or the
            // given name.
            Assert.Equal(new[] { "report.txt from a file", "data.bin from a stream" },
                got.Attachments.Select(a => ((MimePart)a).FileName + " " + Content(a)));
        }

        [Fact]
        public void SimpleMailer_QuickSend_LogsInWithTheConfigSection_UnlessItHasItsOwnLogin()
        {
            string subject = "Quick " + Guid.NewGuid();
            // This mailer has no login of its own, so it must log in with the config section's
            // pair.
            var mailer = SimpleMailer.CreateSmtp("127.0.0.1", _servers.Auth.Port, null, null, false);

            Assert.True(mailer.QuickSend("from@example.test", "to@example.test", subject, "<p>quick</p>"));

            var got = _servers.Received("auth", subject);
            Assert.Equal("from@example.test", Addresses(got.From));
            Assert.Equal("to@example.test", got.Headers["X-RcptTo"]);
            Assert.Contains("<p>quick</p>", got.HtmlBody);
            // The server records each login as a line ending in the user name.
            Assert.Contains(File.ReadAllLines(Path.Combine(_servers.Root, "auth", "logins")), l => l.EndsWith(" config-user"));

            // A login set on the mailer wins over the section; this server takes only the section's.
            var own = SimpleMailer.CreateSmtp("127.0.0.1", _servers.Auth.Port, "own-user", "own-pass", false);
            // The rejected login comes out of QuickSend as a thrown SmtpException, not as a false
            // result.
            Assert.Throws<SmtpException>(() => own.QuickSend("from@example.test", "to@example.test", "Own " + Guid.NewGuid(), "b"));
        }
    }
}
