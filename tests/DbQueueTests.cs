using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Welsalor;
using Xunit;

namespace Tests
{
    public class DbQueueTests
    {
        /// <summary>
        /// Runs stubs/SqlServerStub (built beside the tests) on a free loopback port and reads the
        /// INSERTs it recorded.
        /// </summary>
        private sealed class SqlServer : IDisposable
        {
            /// <summary>
            /// GetTempFileName creates the file empty, so Inserts reads an empty list, not a
            /// missing file, when nothing was recorded.
            /// </summary>
            private readonly string records = Path.GetTempFileName();
            private readonly LocalServer server;
            public string ConnectionString { get; }

            public SqlServer()
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServerStub.exe");
                server = new LocalServer("mono", port => $"\"{exe}\" {port} \"{records}\"");
                ConnectionString = Connection(server.Port);
            }

            /// <summary>
            /// The file is read again on every access, so each call sees all INSERTs recorded so
            /// far, one JObject per line.
            /// </summary>
            public List<JObject> Inserts => File.ReadAllLines(records).Select(JObject.Parse).ToList();

            public void Dispose()
            {
                server.Dispose();
                File.Delete(records);
            }
        }

        private static string Connection(int port, int timeout = 10) =>
            $"Server=127.0.0.1,{port};Database=mail;User Id=mailer;Password=secret;Pooling=false;Connect Timeout={timeout}";

        [Fact]
        public void SimpleMailerDb_Send_QueuesOneRowInEmails()
        {
            using (var server = new SqlServer())
            {
                var mailer = new SimpleMailerDb(server.ConnectionString, 7)
                {
                    Subject = "Order 42",
                    Body = "<p>Thanks</p>",
                    Priority = 3,
                    ReturnReceiptTo = "receipt@example.com",
                    DispositionNotificationTo = "notify@example.com"
                };
                mailer.AddFrom("shop@example.com", "Shop");
                mailer.AddSender("queue@example.com", "Shop Queue");
                mailer.AddRecipient("jan@example.com");
                mailer.AddRecipient("eva@example.com", "Eva");
                mailer.AddCopyRecipient("cc@example.com");
                mailer.AddBlindRecipient("bcc@example.com");

                // The last exception is passed as the message, so a failing Send shows why it
                // failed.
                Assert.True(mailer.Send(), mailer.GetLastException());

                var insert = Assert.Single(server.Inserts);
                // statusId goes in as the literal 1, and every other column is a named parameter.
                Assert.Equal("INSERT INTO emails (statusId, sender, recipient, subject, body, applicationId, priority, cc, bcc, returnReceiptTo, dispositionNotificationTo) " +
                             "VALUES (1, @sender, @recipient, @subject, @body, @applicationId, @priority, @cc, @bcc, @returnReceiptTo, @dispositionNotificationTo)",
                             (string)insert["statement"]);
                var p = insert["parameters"];
                // Both AddFrom and AddSender were called, and the sender column holds the
                // AddSender address with its display name quoted in front of it.
                Assert.Equal("\"Shop Queue\" <queue@example.com>", (string)p["@sender"]);
                // Recipients are joined with ";"; one without a display name stays bare, and a
                // named one becomes "Name" <address>.
                Assert.Equal("jan@example.com;\"Eva\" <eva@example.com>", (string)p["@recipient"]);
                Assert.Equal("cc@example.com", (string)p["@cc"]);
                Assert.Equal("bcc@example.com", (string)p["@bcc"]);
                Assert.Equal("Order 42", (string)p["@subject"]);
                Assert.Equal("<p>Thanks</p>", (string)p["@body"]);
                // The application id given to the constructor (7) arrives as an integer parameter,
                // recorded as its text.
                Assert.Equal("7", (string)p["@applicationId"]);
                Assert.Equal("3", (string)p["@priority"]);
                Assert.Equal("receipt@example.com", (string)p["@returnReceiptTo"]);
                Assert.Equal("notify@example.com", (string)p["@dispositionNotificationTo"]);
            }
        }

        [Fact]
        public void SimpleMailer_DbMode_QueuesRowWithAttachmentsJson()
        {
            using (var server = new SqlServer())
            {
                var mailer = new SimpleMailer
                {
                    Mode = MODE.DB,
                    ConnectionString = server.ConnectionString,
                    ApplicationId = 5,
                    Priority = 1,
                    Subject = "Invoice",
                    Body = "See attachment",
                    DispositionNotificationTo = "notify@example.com"
                };
                mailer.AddSender("shop@example.com", "Shop");
                mailer.AddRecipient("jan@example.com");
                mailer.AddRecipient("eva@example.com");
                mailer.AddCopyRecipient("cc1@example.com");
                mailer.AddCopyRecipient("cc2@example.com");
                mailer.AddBlindRecipient("bcc@example.com", "Boss");
                byte[] content = Encoding.UTF8.GetBytes("invoice body");
                mailer.AddAttachment(new MemoryStream(content), "invoice.txt");

                Assert.True(mailer.Send());

                var insert = Assert.Single(server.Inserts);
                // StartsWith is used because this statement adds an attachments column after
                // dispositionNotificationTo.
                Assert.StartsWith("INSERT INTO emails (statusId, sender, recipient, subject, body, applicationId, priority, cc, bcc, returnReceiptTo, dispositionNotificationTo, attachments) VALUES (1, @sender,",
                                  (string)insert["statement"]);
                var p = insert["parameters"];
                Assert.Equal("\"Shop\" <shop@example.com>", (string)p["@sender"]);
                Assert.Equal("jan@example.com;eva@example.com", (string)p["@recipient"]);
                Assert.Equal("cc1@example.com;cc2@example.com", (string)p["@cc"]);
                Assert.Equal("\"Boss\" <bcc@example.com>", (string)p["@bcc"]);
                Assert.Equal("Invoice", (string)p["@subject"]);
                Assert.Equal("See attachment", (string)p["@body"]);
                Assert.Equal("5", (string)p["@applicationId"]);
                Assert.Equal("1", (string)p["@priority"]);
                Assert.Equal("", (string)p["@returnReceiptTo"]);
                Assert.Equal("notify@example.com", (string)p["@dispositionNotificationTo"]);
                // The attachments parameter is a JSON array with one object per attachment,
                // holding the file name and the content bytes as Base64.
                var attachment = Assert.Single(JArray.Parse((string)p["@attachments"]));
                Assert.Equal("invoice.txt", (string)attachment["filename"]);
                Assert.Equal(Convert.ToBase64String(content), (string)attachment["content"]);
            }
        }

        [Fact]
        public void SimpleMailerDb_SenderAndFromFallBackToEachOther_AndNeitherGivesFalse()
        {
            using (var server = new SqlServer())
            {
                // With only AddFrom called, the from address fills the sender column.
                var fromOnly = new SimpleMailerDb(server.ConnectionString, 1) { Subject = "s", Body = "b" };
                fromOnly.AddFrom("from@example.com");
                fromOnly.AddRecipient("to@example.com");
                Assert.True(fromOnly.Send(), fromOnly.GetLastException());

                var senderOnly = new SimpleMailerDb(server.ConnectionString, 1) { Subject = "s", Body = "b" };
                senderOnly.AddSender("sender@example.com");
                senderOnly.AddRecipient("to@example.com");
                Assert.True(senderOnly.Send(), senderOnly.GetLastException());

                var neither = new SimpleMailerDb(server.ConnectionString, 1) { Subject = "s", Body = "b" };
                neither.AddRecipient("to@example.com");
                Assert.False(neither.Send());
                Assert.IsType<NullReferenceException>(neither.LastException);

                // Only the first two mailers left records, in the order they were sent.
                Assert.Equal(new[] { "from@example.com", "sender@example.com" },
                             server.Inserts.Select(i => (string)i["parameters"]["@sender"]));
            }
        }

        [Fact]
        public void NothingListening_BothMailersReturnFalse()
        {
            // FreePort gives a port with nothing listening, and the one-second timeout makes both
            // connection attempts fail quickly.
            string connection = Connection(LocalServer.FreePort(), 1);

            var db = new SimpleMailerDb(connection, 1) { Subject = "s", Body = "b" };
            db.AddFrom("from@example.com");
            db.AddRecipient("to@example.com");
            Assert.False(db.Send());
            // The failed connection is kept as a SqlException instead of being thrown out of Send.
            Assert.IsType<SqlException>(db.LastException);

            var legacy = new SimpleMailer { Mode = MODE.DB, ConnectionString = connection };
            legacy.AddSender("from@example.com");
            legacy.AddRecipient("to@example.com");
            // The legacy mailer in DB mode is checked only for returning false.
            Assert.False(legacy.Send());
        }
    }
}
