using System;
using System.Windows;
using JalleNex.Data.ApiData;

namespace JalleNex.Data
{
    /// <summary>
    /// Application-wide state: the values decoded from the fmmmailer:// link, the sending settings
    /// in force and the main window the other windows report to.
    /// </summary>
    public static class AppGlobals
    {
        /// <summary>The link's v= value must equal this.</summary>
        public const string RequestedApiVersion = "1";

        public static MainWindow MainWindowRef { get; set; }

        /// <summary>Set when another instance already runs and this one is shutting down.</summary>
        public static bool QuittingApp { get; set; }

        public static string CampaignGuid { get; set; }
        public static string TemplateUrl { get; set; }
        public static string RecipientsUrl { get; set; }
        public static string RecipientPictureRedirectUrl { get; set; }
        public static string RecipientLinkRedirectUrl { get; set; }
        public static string CampaignReportCreateUrl { get; set; }
        public static string CampaignRecipientSentReportUrl { get; set; }
        public static string CampaignRecipientSentErrorUrl { get; set; }
        public static string CampaignReportSentUrl { get; set; }

        /// <summary>The template the link's t= address gave, with its test tokens.</summary>
        public static TemplateData LastTemplateData { get; set; }

        /// <summary>Where the settings in force came from: "API", "CUSTOM" or a backup's name.</summary>
        public static string CredentialsOrigin { get; set; }
        public static bool IsCredentialsFromApi { get; set; }

        public static CredentialsData.CredentialType CredentialsType { get; set; }
        public static string WelsalorGraphMailingApiUrl { get; set; }
        public static string GraphTenantId { get; set; }
        public static string GraphClientId { get; set; }
        public static string GraphClientSecret { get; set; }
        public static string SmtpServer { get; set; }
        public static string SmtpLogin { get; set; }
        public static string SmtpPassword { get; set; }
        public static int SmtpPort { get; set; }
        public static bool SmtpEnableSsl { get; set; }
        public static string GoogleSmtpOAuthClientId { get; set; }
        public static string GoogleSmtpOAuthClientSecret { get; set; }
        public static string GoogleSmtpOAuthEmail { get; set; }
        public static string GoogleSmtpOAuthRefreshToken { get; set; }
        public static int SendingMockedMaxDelaySeconds { get; set; }

        public static void FillAppGlobalsFromCredentials(CredentialsData credentials, string origin)
        {
            CredentialsType = credentials.Type;
            WelsalorGraphMailingApiUrl = credentials.WelsalorGraphMailingApiUrl;
            GraphTenantId = credentials.GraphTenantId;
            GraphClientId = credentials.GraphClientId;
            GraphClientSecret = credentials.GraphClientSecret;
            SmtpServer = credentials.SmtpServer;
            SmtpLogin = credentials.SmtpLogin;
            SmtpPassword = credentials.SmtpPassword;
            SmtpPort = credentials.SmtpPort;
            SmtpEnableSsl = credentials.SmtpEnableSsl;
            GoogleSmtpOAuthClientId = credentials.GoogleSmtpOAuthClientId;
            GoogleSmtpOAuthClientSecret = credentials.GoogleSmtpOAuthClientSecret;
            GoogleSmtpOAuthEmail = credentials.GoogleSmtpOAuthEmail;
            GoogleSmtpOAuthRefreshToken = credentials.GoogleSmtpOAuthRefreshToken;
            SendingMockedMaxDelaySeconds = credentials.SendingMockedMaxDelaySeconds;
            CredentialsOrigin = origin;
        }

        public static CredentialsData FillCredentialsFromAppGlobals()
        {
            return new CredentialsData
            {
                Type = CredentialsType,
                WelsalorGraphMailingApiUrl = WelsalorGraphMailingApiUrl,
                GraphTenantId = GraphTenantId,
                GraphClientId = GraphClientId,
                GraphClientSecret = GraphClientSecret,
                SmtpServer = SmtpServer,
                SmtpLogin = SmtpLogin,
                SmtpPassword = SmtpPassword,
                SmtpPort = SmtpPort,
                SmtpEnableSsl = SmtpEnableSsl,
                GoogleSmtpOAuthClientId = GoogleSmtpOAuthClientId,
                GoogleSmtpOAuthClientSecret = GoogleSmtpOAuthClientSecret,
                GoogleSmtpOAuthEmail = GoogleSmtpOAuthEmail,
                GoogleSmtpOAuthRefreshToken = GoogleSmtpOAuthRefreshToken,
                SendingMockedMaxDelaySeconds = SendingMockedMaxDelaySeconds
            };
        }

        /// <summary>Shows the message on the UI thread, so any thread may call it; it does not wait for the box.</summary>
        public static void ShowErrorMessage(string message)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                MessageBox.Show(message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error)));
        }
    }
}
