using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using JalleNex.Data;
using JalleNex.Data.ApiData;
using JalleNex.Data.Services;
using JalleNex.WpfComponents;
using Welsalor.Models;

namespace JalleNex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: the campaign (sender, subject, template, recipients)
    /// and the buttons to every other window.
    /// </summary>
    public partial class MainWindow
    {
        private const string HelpText =
            "JalleNex rozesílá e-mailové kampaně.\n\n" +
            "1. Nastavení odesílání: zvolte metodu (Microsoft Graph, Welsalor API, SMTP nebo Gmail), vyplňte údaje a uložte. " +
            "Nastavení lze zálohovat pod názvem a zálohy později načíst nebo smazat.\n" +
            "2. Import příjemců: vložte řádky „e-mail TAB jméno TAB příjmení“ nebo vyberte soubor .xlsx (sloupce A, B, C), " +
            "zkontrolujte náhled a příjemce přidejte ke stávajícím nebo jimi stávající nahraďte. " +
            "Klepnutím na příjemce ho lze odebrat nebo zobrazit jeho tokeny.\n" +
            "3. Šablona: importujte HTML ze souboru nebo z URL a upravte ji vizuálně nebo ve zdrojovém kódu " +
            "(Alt+0 zobrazí nápovědu vizuálního editoru). Tokeny [Name] a [Surname] se nahradí údaji příjemce.\n" +
            "4. Vyplňte odesílatele, případně adresu Od, a předmět; výsledek ověřte testovací zprávou.\n" +
            "5. Odeslat kampaň: zpráva odejde každému dosud neodeslanému příjemci, průběh ukazuje ukazatel dole.\n\n" +
            "Tlačítko Světlý / tmavý vzhled přepíná barvy a volbu si pamatuje.";

        private string _template = "";

        /// <summary>
        /// Loads the template and the recipients whose addresses the fmmmailer:// link gave.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            AppGlobals.MainWindowRef = this;
            ShowCredentialsOrigin();
            UpdateProgressbar();

            try
            {
                var api = new ApiService();
                if (!string.IsNullOrWhiteSpace(AppGlobals.TemplateUrl))
                {
                    AppGlobals.LastTemplateData = api.GetTemplate(AppGlobals.TemplateUrl);
                    TemplateUpdated(AppGlobals.LastTemplateData.Body);
                    SetSubject(AppGlobals.LastTemplateData.Subject);
                }
                if (!string.IsNullOrWhiteSpace(AppGlobals.RecipientsUrl))
                {
                    AddRecipients(api.GetRecipients(AppGlobals.RecipientsUrl), true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Kampaň se nepodařilo načíst", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private IEnumerable<RecipientControl> Rows => SpRecipients.Children.OfType<RecipientControl>();

        public void TemplateUpdated(string html)
        {
            _template = html ?? "";
            LblTemplate.Content = "Načtena, " + _template.Length + " znaků";
        }

        public void SetSubject(string subject)
        {
            TboSubject.Text = subject;
        }

        public void AddRecipients(List<RecipientData> recipients, bool deletePrevious)
        {
            if (deletePrevious)
            {
                SpRecipients.Children.Clear();
            }
            foreach (var recipient in recipients)
            {
                SpRecipients.Children.Add(new RecipientControl(recipient));
            }
            UpdateProgressbar();
        }

        public void RemoveRecipient(string guid)
        {
            SpRecipients.Children.Remove(Rows.First(x => x.RecipientData.Guid == guid));
            UpdateProgressbar();
        }

        /// <summary>Sent rows of all rows; any thread may call it.</summary>
        public void UpdateProgressbar()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                int count = SpRecipients.Children.Count;
                int sent = Rows.Count(x => x.WasSent);
                PbSending.Maximum = count;
                PbSending.Value = sent;
                TbProgress.Text = sent + " / " + count;
            }));
        }

        private void ShowCredentialsOrigin()
        {
            LblCredentialsOrigin.Content = "Nastavení: " + AppGlobals.CredentialsOrigin;
        }

        private static WelsalorEmailAddress GetAddress(TextBox box)
        {
            return string.IsNullOrWhiteSpace(box.Text) ? null : new WelsalorEmailAddress(box.Text.Trim());
        }

        /// <summary>A message needs a sender, a subject and a template.</summary>
        private bool CheckMessage()
        {
            string missing = string.IsNullOrWhiteSpace(TboSender.Text) ? "odesílatele"
                : string.IsNullOrWhiteSpace(TboSubject.Text) ? "předmět"
                : string.IsNullOrWhiteSpace(_template) ? "šablonu"
                : null;
            if (missing == null)
            {
                return true;
            }

            MessageBox.Show("Vyplňte " + missing + ".", "Chybí údaje", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        private void BtnCredentials_OnClick(object sender, RoutedEventArgs e)
        {
            new CredentialsWindow { Owner = this }.ShowDialog();
            ShowCredentialsOrigin();
        }

        private void BtnImportRecipients_OnClick(object sender, RoutedEventArgs e)
        {
            new ImportRecipientsWindow { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
        }

        private void BtnImportTemplate_OnClick(object sender, RoutedEventArgs e)
        {
            new ImportTemplateWindow { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
        }

        private void BtnEditTemplate_OnClick(object sender, RoutedEventArgs e)
        {
            new EditTemplateWindow(_template) { Owner = this }.ShowDialog();
        }

        private void BtnTestMessage_OnClick(object sender, RoutedEventArgs e)
        {
            if (!CheckMessage())
            {
                return;
            }
            new TestMessageWindow(GetAddress(TboSender), GetAddress(TboFrom), TboSubject.Text.Trim(), _template) { Owner = this }.ShowDialog();
        }

        private void BtnToggleTheme_OnClick(object sender, RoutedEventArgs e)
        {
            ThemeManager.Toggle();
        }

        private void BtnHelp_OnClick(object sender, RoutedEventArgs e)
        {
            new HelpWindow(HelpText).Show();
        }

        private void BtnAbout_OnClick(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Reports the start, then sends on a background thread to every row not sent yet, pausing
        /// a random 0 to SendingMockedMaxDelaySeconds seconds between two messages, and reports the
        /// end. A report the server refuses stops the campaign with a message.
        /// </summary>
        private void BtnSend_OnClick(object sender, RoutedEventArgs e)
        {
            if (SpRecipients.Children.Count == 0)
            {
                MessageBox.Show("Nejprve importujte příjemce.", "Chybí příjemci", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!CheckMessage())
            {
                return;
            }

            var rows = Rows.Where(x => !x.WasSent).ToList();
            var senderAddress = GetAddress(TboSender);
            var fromAddress = GetAddress(TboFrom);
            string subject = TboSubject.Text.Trim();
            string body = _template;
            BtnSend.IsEnabled = false;

            new Thread(() =>
            {
                var api = new ApiService();
                var ms = new MailingService();
                var random = new Random();
                try
                {
                    api.ReportCampaignStarted(AppGlobals.CampaignReportCreateUrl, AppGlobals.CampaignGuid);
                    for (int i = 0; i < rows.Count; i++)
                    {
                        if (i > 0)
                        {
                            Thread.Sleep(random.Next(AppGlobals.SendingMockedMaxDelaySeconds * 1000 + 1));
                        }
                        SendTo(ms, rows[i], senderAddress, fromAddress, subject, body);
                    }
                    api.ReportCampaignSent(AppGlobals.CampaignReportSentUrl, AppGlobals.CampaignGuid);
                }
                catch (Exception ex)
                {
                    AppGlobals.ShowErrorMessage(ex.Message);
                }
                Dispatcher.BeginInvoke(new Action(() => BtnSend.IsEnabled = true));
            })
            {
                IsBackground = true
            }.Start();
        }

        /// <summary>Sends through the MailingService method of the sending method in force.</summary>
        private static void SendTo(MailingService ms, RecipientControl row, WelsalorEmailAddress sender, WelsalorEmailAddress from,
            string subject, string body)
        {
            switch (AppGlobals.CredentialsType)
            {
                case CredentialsData.CredentialType.GraphDirect:
                    ms.SendMailDirectGraphApi(row, sender, from, subject, body);
                    break;
                case CredentialsData.CredentialType.GraphDirectUsingDraft:
                    ms.SendMailDirectGraphApiUsingDraft(row, sender, from, subject, body);
                    break;
                case CredentialsData.CredentialType.GraphWelsalorApi:
                    ms.SendMailWelsalorGraphApi(row, sender, subject, body);
                    break;
                case CredentialsData.CredentialType.Smtp:
                    ms.SendMailSmtp(row, sender, subject, body);
                    break;
                case CredentialsData.CredentialType.GoogleSmtpOAuth:
                    ms.SendMailGoogleSmtpOAuth(row, sender, subject, body);
                    break;
            }
        }
    }
}
