/*
 * Sends a test copy of the current message to one or more addresses the user types in, and
 * remembers that input in a text file under local application data. The click handler parses and
 * de-duplicates the addresses and builds a hidden RecipientControl for each. A background thread
 * then sends to them one by one, using the method selected by AppGlobals.CredentialsType. It
 * collects per-address errors and hands the outcome to the UI thread. There, success shows a panel
 * and closes the window after one second; failure re-enables sending and lists the errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using Welsalor.Models;
using JalleNex.Data;
using JalleNex.Data.ApiData;

namespace JalleNex.WpfComponents;

public partial class TestMessageWindow
{
    public WelsalorEmailAddress SenderEmail { get; set; }
    public WelsalorEmailAddress FromEmail { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    /// <summary>
    /// The file lives in a JalleNex folder under the user's local application data.
    /// </summary>
    private static readonly string LastTestEmailsFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalleNex", "LastTestEmails.txt");
    
    public TestMessageWindow(WelsalorEmailAddress senderEmail, WelsalorEmailAddress fromEmail, string subject, string body)
    {
        InitializeComponent();
        SenderEmail = senderEmail;
        FromEmail = fromEmail;
        Subject = subject;
        Body = body;
        // Pre-fills the address box with the previous input.
        TboEmail.Text = LoadLastTestEmails();
    }

    /// <summary>
    /// Returns an empty string when the file is missing or cannot be read.
    /// </summary>
    private static string LoadLastTestEmails()
    {
        try
        {
            if (File.Exists(LastTestEmailsFilePath))
            {
                return File.ReadAllText(LastTestEmailsFilePath).Trim();
            }
        }
        catch (Exception)
        {
        }

        return "";
    }

    /// <summary>
    /// Creates the folder on the first save. Write failures are ignored, so they never block
    /// sending.
    /// </summary>
    private static void SaveLastTestEmails(string value)
    {
        try
        {
            var dir = Path.GetDirectoryName(LastTestEmailsFilePath);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(LastTestEmailsFilePath, value);
        }
        catch (Exception)
        {
        }
    }

    private void ButtonSendTest_Click(object sender, RoutedEventArgs e)
    {
        var ms = new MailingService();

        var emails = Regex.Split(TboEmail.Text.Trim(), @"[,;\s]+")
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (emails.Count == 0)
        {
            MessageBox.Show("Zadejte alespoň jednu e-mailovou adresu.", "Chyba", MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // Saves the raw trimmed text, not the parsed list, and only after at least one address was
        // found.
        SaveLastTestEmails(TboEmail.Text.Trim());

        var tData = AppGlobals.LastTemplateData;
        var controls = new List<RecipientControl>();

        foreach (var email in emails)
        {
            var recipData = new RecipientData
            {
                Tokens = new List<RecipientData.CustomToken>(),
                Email = email,
                Guid = "JUSTTESTGUID"
            };

            // Each test recipient gets the test tokens of the last loaded template, if there is
            // one, added to its empty token list.
            if (tData?.TestSendTokens != null)
            {
                recipData.Tokens.AddRange(tData.TestSendTokens);
            }

            // Zero size keeps the control invisible; it exists because the send methods take a
            // RecipientControl for each address.
            var testRecipient = new RecipientControl(recipData, true)
            {
                Margin = new Thickness(0, 0, 0, 0),
                Width = 0,
                Height = 0
            };
            GridEmail.Children.Add(testRecipient);
            controls.Add(testRecipient);
        }

        // Stays disabled while the thread runs. It is re-enabled only on failure, because success
        // closes the window.
        BtnSend.IsEnabled = false;

        var testThread = new Thread(() =>
        {
            var allSuccess = true;
            var errorMessages = new List<string>();

            // Sends to the addresses in order. An exception for one address is recorded and the
            // loop moves on to the next.
            foreach (var recipient in controls)
            {
                var ok = false;
                var err = "";
                try
                {
                    if (AppGlobals.CredentialsType == CredentialsData.CredentialType.GraphWelsalorApi)
                    {
                        ok = ms.SendMailWelsalorGraphApi(recipient, SenderEmail, Subject, Body);
                    }
                    else if (AppGlobals.CredentialsType == CredentialsData.CredentialType.Smtp)
                    {
                        ok = ms.SendMailSmtp(recipient, SenderEmail, Subject, Body);
                    }
                    else if (AppGlobals.CredentialsType == CredentialsData.CredentialType.GraphDirect)
                    {
                        ok = ms.SendMailDirectGraphApi(recipient, SenderEmail, FromEmail, Subject, Body);
                    }
                    else if (AppGlobals.CredentialsType == CredentialsData.CredentialType.GraphDirectUsingDraft)
                    {
                        ok = ms.SendMailDirectGraphApiUsingDraft(recipient, SenderEmail, FromEmail, Subject, Body);
                    }
                    else if (AppGlobals.CredentialsType == CredentialsData.CredentialType.GoogleSmtpOAuth)
                    {
                        ok = ms.SendMailGoogleSmtpOAuth(recipient, SenderEmail, Subject, Body);
                    }
                    else
                    {
                        // An unknown credentials type counts as a failure with this message, and
                        // nothing is sent.
                        err = "Zvolená metoda odeslání není implementována.";
                    }

                    if (!ok && string.IsNullOrEmpty(err))
                    {
                        // When a send method returns false without throwing, the reason is taken
                        // from the control's LastError.
                        err = recipient.LastError;
                    }
                }
                catch (Exception ex)
                {
                    ok = false;
                    err = ex.Message;
                }

                if (!ok)
                {
                    allSuccess = false;
                    errorMessages.Add(recipient.RecipientData.Email + ": " + err);
                }
            }

            // BeginInvoke queues the result handling on the UI thread without blocking the worker,
            // which then ends.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (allSuccess)
                {
                    ShowSuccessAndClose();
                }
                else
                {
                    BtnSend.IsEnabled = true;
                    MessageBox.Show("Testovací zprávu se nepodařilo odeslat na některé adresy:\n" +
                                    string.Join("\n", errorMessages),
                        "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }));
        })
        {
            // A background thread does not keep the process alive if the app exits mid-send.
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal
        };
        testThread.Start();
    }

    private void ShowSuccessAndClose()
    {
        GridEmail.Visibility = Visibility.Collapsed;
        BtnSend.Visibility = Visibility.Collapsed;
        GridSuccess.Visibility = Visibility.Visible;
        // The timer fires once: on its first tick it stops and closes the window, one second after
        // success is shown.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        timer.Tick += (s, e) =>
        {
            timer.Stop();
            Close();
        };
        timer.Start();
    }
}
