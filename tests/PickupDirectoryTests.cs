/*
 * Sends through SimpleMailer's pickup-directory delivery, then reads the written .eml back with
 * MimeKit. It checks the addresses, field substitution and receipt headers.
 */
using System;
using System.IO;
using System.Net.Mail;
using MimeKit;
using Welsalor;
using Xunit;

namespace Tests
{
    public class PickupDirectoryTests
    {
        [Fact]
        public void SimpleMailer_SmtpPickupDirectory_WritesEmlWithAddressesSubjectBodyAndReceipt()
        {
            // A fresh temporary directory per run means the single .eml found later can only come
            // from this send; the finally block removes it.
            string dir = Path.Combine(Path.GetTempPath(), "pickup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // With SpecifiedPickupDirectory delivery, the message is written as a file into
                // PickupDirectory, so the host name is not contacted.
                var mailer = new SimpleMailer("localhost", SmtpDeliveryMethod.SpecifiedPickupDirectory) { PickupDirectory = dir };
                mailer.AddSender("shop@example.com", "Shop");
                mailer.AddRecipient("jan@example.com");
                mailer.AddCopyRecipient("eva@example.com", "Eva");
                mailer.Subject = "Order [id]";
                mailer.Body = "<html><p>Order [id] shipped</p></html>";
                // SetField fills the [id] placeholder, which then shows in both the subject and
                // the body as 'Order 77'.
                mailer.SetField("id", "77");
                mailer.ReturnReceiptTo = "receipts@example.com";
                mailer.DispositionNotificationTo = "read@example.com";

                Assert.True(mailer.Send());

                // Assert.Single fails if the send produced no file or several.
                string eml = Assert.Single(Directory.GetFiles(dir, "*.eml"));
                var message = MimeMessage.Load(eml);
                Assert.Equal("shop@example.com", ((MailboxAddress)message.From[0]).Address);
                Assert.Equal("Shop", message.From[0].Name);
                Assert.Equal("jan@example.com", ((MailboxAddress)message.To[0]).Address);
                Assert.Equal("eva@example.com", ((MailboxAddress)message.Cc[0]).Address);
                Assert.Equal("Order 77", message.Subject);
                Assert.Contains("Order 77 shipped", message.HtmlBody);
                Assert.Equal("receipts@example.com", message.Headers["Return-Receipt-To"]);
                Assert.Equal("read@example.com", message.Headers["Disposition-Notification-To"]);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
