namespace JalleNex.Data.ApiData
{
    /// <summary>
    /// Sending settings: the method and the fields each method reads. The campaign server answers
    /// a credentials code with this object as JSON, and named backups store it.
    /// </summary>
    public class CredentialsData
    {
        public enum CredentialType
        {
            GraphDirect,
            GraphDirectUsingDraft,
            GraphWelsalorApi,
            Smtp,
            GoogleSmtpOAuth
        }

        public CredentialType Type { get; set; }

        public string WelsalorGraphMailingApiUrl { get; set; }
        public string GraphTenantId { get; set; }
        public string GraphClientId { get; set; }
        public string GraphClientSecret { get; set; }

        public string SmtpServer { get; set; }
        public string SmtpLogin { get; set; }
        public string SmtpPassword { get; set; }
        public int SmtpPort { get; set; }
        public bool SmtpEnableSsl { get; set; }

        public string GoogleSmtpOAuthClientId { get; set; }
        public string GoogleSmtpOAuthClientSecret { get; set; }
        public string GoogleSmtpOAuthEmail { get; set; }
        public string GoogleSmtpOAuthRefreshToken { get; set; }

        /// <summary>Upper bound of the random pause between two campaign messages, in seconds.</summary>
        public int SendingMockedMaxDelaySeconds { get; set; }
    }

    public static class CredentialTypeExtensions
    {
        /// <summary>The name the sending settings window shows for the method.</summary>
        public static string GetFriendlyName(this CredentialsData.CredentialType type)
        {
            switch (type)
            {
                case CredentialsData.CredentialType.GraphDirect:
                    return "Microsoft Graph (přímo)";
                case CredentialsData.CredentialType.GraphDirectUsingDraft:
                    return "Microsoft Graph (přímo, přes koncept)";
                case CredentialsData.CredentialType.GraphWelsalorApi:
                    return "Microsoft Graph přes Welsalor API";
                case CredentialsData.CredentialType.Smtp:
                    return "SMTP";
                case CredentialsData.CredentialType.GoogleSmtpOAuth:
                    return "Gmail (SMTP s OAuth)";
                default:
                    return type.ToString();
            }
        }
    }
}
