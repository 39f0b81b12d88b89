using System;
using System.Windows;
using System.Windows.Controls;
using JalleNex.Data;
using JalleNex.Data.ApiData;
using JalleNex.Data.Services;

namespace JalleNex.WpfComponents
{
    /// <summary>
    /// Interaction logic for CredentialsWindow.xaml
    /// </summary>
    public partial class CredentialsWindow
    {
        public CredentialsWindow()
        {
            InitializeComponent();

            ReInit();
        }

        /// <summary>
        /// Rebuilds every field from AppGlobals, so it can be called again after stored credentials
        /// are loaded to refresh an open window.
        /// </summary>
        public void ReInit()
        {
            // All panels start hidden so that, when no enum value matches
            // AppGlobals.CredentialsType, nothing is left visible.
            GridWelsalorGraphApi.Visibility = Visibility.Hidden;
            GridGraphApi.Visibility = Visibility.Hidden;
            GridSmtp.Visibility = Visibility.Hidden;
            GridGoogleSmtpOAuth.Visibility = Visibility.Hidden;

            // Cleared first so that repeated calls do not add the credential types twice.
            CbCredentialType.Items.Clear();
            foreach (var credentialsType in (CredentialsData.CredentialType[])Enum.GetValues(typeof(CredentialsData.CredentialType)))
            {
                var newItem = new CredentialsTypeCbItem(credentialsType);
                CbCredentialType.Items.Add(newItem);
                // Leaves the combo box empty when the stored type matches no enum value; SaveData
                // then refuses to save.
                if (newItem.CredentialType == AppGlobals.CredentialsType)
                {
                    CbCredentialType.SelectedItem = newItem;
                }
            }

            // The relay-service panel and the direct Graph panel are filled from the same
            // AppGlobals Graph values, so both show the same IDs.
            TboWelsalorGraphMailingApiUrl.Text = AppGlobals.WelsalorGraphMailingApiUrl;
            TboWelsalorGraphClientId.Text = AppGlobals.GraphClientId;
            TboWelsalorGraphClientSecret.Password = AppGlobals.GraphClientSecret;
            TboWelsalorGraphTenantId.Text = AppGlobals.GraphTenantId;

            TboGraphClientId.Text = AppGlobals.GraphClientId;
            TboGraphClientSecret.Password = AppGlobals.GraphClientSecret;
            TboGraphTenantId.Text = AppGlobals.GraphTenantId;

            TboSmtpServer.Text = AppGlobals.SmtpServer;
            TboSmtpPassword.Password = AppGlobals.SmtpPassword;
            TboSmtpLogin.Text = AppGlobals.SmtpLogin;
            TboSmtpPort.Text = AppGlobals.SmtpPort.ToString();
            ChbSmtpEnableSsl.IsChecked = AppGlobals.SmtpEnableSsl;

            TboGoogleSmtpOAuthClientId.Text = AppGlobals.GoogleSmtpOAuthClientId;
            TboGoogleSmtpOAuthClientSecret.Text = AppGlobals.GoogleSmtpOAuthClientSecret;
            TboGoogleSmtpOAuthEmail.Text = AppGlobals.GoogleSmtpOAuthEmail;
            TboGoogleSmtpOAuthRefreshToken.Password = AppGlobals.GoogleSmtpOAuthRefreshToken;

            // The delay is shown in whole seconds and is read back with int.TryParse in SaveData.
            TboSendingDelay.Text = AppGlobals.SendingMockedMaxDelaySeconds.ToString();

            ShowSelectedGrid();
        }

        /// <summary>
        /// Shows exactly one panel for the selected type and leaves the current state as it is when
        /// nothing is selected.
        /// </summary>
        private void ShowSelectedGrid()
        {
            if (!(CbCredentialType.SelectedItem is CredentialsTypeCbItem credentialsTypeCbItem))
            {
                return;
            }

            GridWelsalorGraphApi.Visibility = Visibility.Hidden;
            GridGraphApi.Visibility = Visibility.Hidden;
            GridSmtp.Visibility = Visibility.Hidden;
            GridGoogleSmtpOAuth.Visibility = Visibility.Hidden;

            switch (credentialsTypeCbItem.CredentialType)
            {
                case CredentialsData.CredentialType.GraphDirect:
                    GridGraphApi.Visibility = Visibility.Visible;
                    break;
                // Both direct Graph variants use the same input panel.
                case CredentialsData.CredentialType.GraphDirectUsingDraft:
                    GridGraphApi.Visibility = Visibility.Visible;
                    break;
                case CredentialsData.CredentialType.GraphWelsalorApi:
                    GridWelsalorGraphApi.Visibility = Visibility.Visible;
                    break;
                case CredentialsData.CredentialType.Smtp:
                    GridSmtp.Visibility = Visibility.Visible;
                    break;
                case CredentialsData.CredentialType.GoogleSmtpOAuth:
                    GridGoogleSmtpOAuth.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void CbCredentialType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowSelectedGrid();
        }

        /// <summary>
        /// The window stays open when validation fails so the user can correct the input.
        /// </summary>
        private void BtnSaveCredentials_OnClick(object sender, RoutedEventArgs e)
        {
            if (!SaveData()) return;
            Close();
        }

        private void BtnSaveAndCreateBackup_OnClick(object sender, RoutedEventArgs e)
        {
            if (!SaveData()) return;

            // The backup is written from AppGlobals, so SaveData has to run first to copy the form
            // values into AppGlobals.
            var inputBox = new InputBox("Zadejte název zálohy nastavení");
            var result = inputBox.ShowDialog();
            // Cancelling the prompt keeps the already applied settings but skips the backup and
            // leaves the window open.
            if (!inputBox.OutputConfirmed) return;

            var credentialsService = new CredentialsService();
            var creds = AppGlobals.FillCredentialsFromAppGlobals();
            credentialsService.SaveData(creds, result);
            Close();
        }

        /// <summary>
        /// Copies only the fields of the selected type into a new CredentialsData, leaving the
        /// other types' fields at their defaults, and applies the result to AppGlobals. Returns
        /// false, without applying anything, on a missing type or a non-integer port or delay.
        /// </summary>
        private bool SaveData()
        {
            if (!(CbCredentialType.SelectedItem is CredentialsTypeCbItem credentialsTypeCbItem))
            {
                MessageBox.Show("Nejprve vyberte metodu odesílání.", "Neplatné nastavení", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            var credentials = new CredentialsData();

            if (credentialsTypeCbItem.CredentialType == CredentialsData.CredentialType.GraphWelsalorApi)
            {
                credentials.WelsalorGraphMailingApiUrl = TboWelsalorGraphMailingApiUrl.Text.Trim();
                credentials.GraphClientId = TboWelsalorGraphClientId.Text.Trim();
                credentials.GraphClientSecret = TboWelsalorGraphClientSecret.Password.Trim();
                credentials.GraphTenantId = TboWelsalorGraphTenantId.Text.Trim();
            }
            else if (credentialsTypeCbItem.CredentialType == CredentialsData.CredentialType.GraphDirect || credentialsTypeCbItem.CredentialType == CredentialsData.CredentialType.GraphDirectUsingDraft)
            {
                credentials.GraphClientId = TboGraphClientId.Text.Trim();
                credentials.GraphClientSecret = TboGraphClientSecret.Password.Trim();
                credentials.GraphTenantId = TboGraphTenantId.Text.Trim();
            }
            else if (credentialsTypeCbItem.CredentialType == CredentialsData.CredentialType.Smtp)
            {
                // A port that is not an integer stops the save before any SMTP field is assigned.
                if (!int.TryParse(TboSmtpPort.Text.Trim(), out var portInt))
                {
                    MessageBox.Show("Port musí být celé číslo.", "Neplatné nastavení", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }
                credentials.SmtpLogin = TboSmtpLogin.Text.Trim();
                credentials.SmtpServer = TboSmtpServer.Text.Trim();
                credentials.SmtpPassword = TboSmtpPassword.Password.Trim();
                // An indeterminate check box counts as SSL enabled.
                credentials.SmtpEnableSsl = ChbSmtpEnableSsl.IsChecked.GetValueOrDefault(true);
                credentials.SmtpPort = portInt;
            }
            else if (credentialsTypeCbItem.CredentialType == CredentialsData.CredentialType.GoogleSmtpOAuth)
            {
                credentials.GoogleSmtpOAuthClientId = TboGoogleSmtpOAuthClientId.Text.Trim();
                credentials.GoogleSmtpOAuthClientSecret = TboGoogleSmtpOAuthClientSecret.Text.Trim();
                credentials.GoogleSmtpOAuthEmail = TboGoogleSmtpOAuthEmail.Text.Trim();
                credentials.GoogleSmtpOAuthRefreshToken = TboGoogleSmtpOAuthRefreshToken.Password.Trim();
            }

            // Checked for every type, so an invalid delay blocks saving even when the other fields
            // are valid.
            if (!int.TryParse(TboSendingDelay.Text.Trim(), out var sendingDelayInt))
            {
                MessageBox.Show("Prodleva odesílání musí být celé číslo.", "Neplatné nastavení", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            credentials.SendingMockedMaxDelaySeconds = sendingDelayInt;

            // The type is set last, after every validation step has passed.
            credentials.Type = credentialsTypeCbItem.CredentialType;
            AppGlobals.FillAppGlobalsFromCredentials(credentials, "CUSTOM");
            return true;
        }

        private void BtnLoad_OnClick(object sender, RoutedEventArgs e)
        {
            // The selection window receives this window, presumably so it can call ReInit after
            // loading.
            var selectWindow = new SelectCredentialsDataWindow(this)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
            };
            selectWindow.ShowDialog();
        }

        /// <summary>
        /// Combo box entry whose display text is the enum's friendly name.
        /// </summary>
        private class CredentialsTypeCbItem
        {
            public CredentialsData.CredentialType CredentialType { get; set; }

            public CredentialsTypeCbItem(CredentialsData.CredentialType credentialType)
            {
                CredentialType = credentialType;
            }

            public override string ToString()
            {
                return CredentialType.GetFriendlyName();
            }
        }
    }
}
