/*
 * Tests template loading and text helpers of SimpleMailer and SimpleMailerSmtp. Each test loads
 * subject and body from welcome.xml and fills "[field]" placeholders with SetField. It also
 * appends a date stamp to HTML bodies.
 */
using System;
using System.IO;
using Welsalor;
using Xunit;

namespace Tests
{
    public class TemplateTests
    {
        [Fact]
        public void LoadTemplate_DesktopMode_ReadsFileBesideAssembly_AndMissingFileGivesFalse()
        {
            var mailer = new SimpleMailer();
            // A bare file name resolves beside the assembly, in the same MailerTemplates folder
            // the next test names in full.
            Assert.True(mailer.LoadTemplate("welcome.xml"));
            Assert.Equal("Hello [name]", mailer.Subject);
            Assert.Contains("Dear [name]", mailer.Body);

            // SetField replaces the placeholder in subject and body alike, and leaves other
            // placeholders such as "[code]" untouched.
            mailer.SetField("name", "Jan");
            Assert.Equal("Hello Jan", mailer.Subject);
            Assert.Contains("Dear Jan, your code is [code].", mailer.Body);

            Assert.False(new SimpleMailer().LoadTemplate("missing.xml"));
        }

        [Fact]
        public void LoadTemplateFullPath_FillsSubjectAndBody_AndKeepsThemForMissingFile()
        {
            var mailer = new SimpleMailerSmtp("localhost", 25, false);
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MailerTemplates", "welcome.xml");
            Assert.True(mailer.LoadTemplateFullPath(path));
            mailer.SetField("code", "42");
            Assert.Equal("Hello [name]", mailer.Subject);
            Assert.Contains("your code is 42.", mailer.Body);

            // A missing file returns false and keeps the subject loaded before.
            Assert.False(mailer.LoadTemplateFullPath(path + ".missing"));
            Assert.Equal("Hello [name]", mailer.Subject);
        }

        [Fact]
        public void AddDateTimeStamp_StampsOnlyBeforeClosingHtml()
        {
            var html = new SimpleMailerSmtp("localhost", 25, false) { Subject = "s", Body = "<html><p>x</p></html>" };
            html.AddDateTimeStamp();
            // The stamp starts with the current short date and a space, with more text after it,
            // so only the start is matched.
            string stamp = "<p><small>" + DateTime.Now.ToShortDateString() + " ";
            Assert.StartsWith("<html><p>x</p>" + stamp, html.Body);
            Assert.EndsWith("</small></p></html>", html.Body);

            // A body with no subject, as a template without a subject node leaves it.
            var noSubject = new SimpleMailerSmtp("localhost", 25, false) { Body = "<html></html>" };
            noSubject.AddDateTimeStamp();
            Assert.StartsWith("<html>" + stamp, noSubject.Body);
            // Stamping does not invent a subject.
            Assert.Null(noSubject.Subject);

            var plain = new SimpleMailer { Body = "plain text" };
            plain.AddDateTimeStamp();
            // Without a closing html tag the body stays unchanged.
            Assert.Equal("plain text", plain.Body);

            var legacy = new SimpleMailer { Body = "<html></html>" };
            legacy.AddDateTimeStamp();
            Assert.StartsWith("<html>" + stamp, legacy.Body);
        }
    }
}
