using System;
using System.Diagnostics;
using System.Web;
using System.Windows;
using JalleNex.Data;
using JalleNex.Data.Services;
using ApiData = JalleNex.Data.ApiData;

namespace JalleNex
{
    /// <summary>
    /// Interaction logic for Application (App)
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Handles the Startup event of the Application control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="StartupEventArgs"/> instance containing the event data.</param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Apply the persisted theme (Light by default) before any window opens
            ThemeManager.Apply(ThemeManager.LoadPreferred());

            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                AppGlobals.QuittingApp = true;
                MessageBox.Show("Program již běží. Před spuštěním nové instance starou zavřete.");
                Application.Current.Shutdown();
                CefSharp.Cef.Shutdown();
                return;
            }

            Application.Current.DispatcherUnhandledException += CurrentOnDispatcherUnhandledException;

            AppGlobals.CredentialsOrigin = "Nenastaveno";

            if (e.Args.Length > 0)
            {
                string appLink = e.Args[0];
                appLink = appLink.Substring(("fmmmailer://").Length, appLink.Length - ("fmmmailer://").Length);

                if (appLink.EndsWith("/") == true)
                {
                    appLink = appLink.TrimEnd('/');
                }

                string urlFriendlyBase64 = appLink;

                urlFriendlyBase64 = urlFriendlyBase64.Replace('-', '+').Replace('_', '/');

                int modulo4 = urlFriendlyBase64.Length % 4;

                switch (modulo4)
                {
                    case 2:
                        urlFriendlyBase64 += "==";
                        break;
                    case 3:
                        urlFriendlyBase64 += "=";
                        break;
                }

                var bytes = Convert.FromBase64String(urlFriendlyBase64);
                appLink = System.Text.Encoding.UTF8.GetString(bytes);

                string[] args = HttpUtility.UrlDecode(appLink).Split('|');

                string credentialsCode = null;
                string version = "";

                foreach (string s in args)
                {
                    if (s.StartsWith("v=") == true)
                    {
                        version = s.Substring(2, s.Length - 2);
                        if (AppGlobals.RequestedApiVersion != version)
                        {
                            MessageBox.Show("Program byl spuštěn s jinou verzí protokolu/API. Vyžadovaná verze: " + AppGlobals.RequestedApiVersion + ". Získaná verze: " + version + ". Program bude ukončen.", "Nesprávná verze API", MessageBoxButton.OK, MessageBoxImage.Error);
                            System.Windows.Application.Current.Shutdown();
                            AppGlobals.TemplateUrl = "";
                            AppGlobals.RecipientsUrl = "";
                            return;
                        }
                        continue;
                    }

                    if (s.StartsWith("g=") == true)
                    {
                        AppGlobals.CampaignGuid = s.Substring(2, (s.Length - 2));
                        continue;
                    }

                    if (s.StartsWith("r=") == true)
                    {
                        AppGlobals.RecipientsUrl = s.Substring(2, (s.Length - 2));
                        continue;
                    }

                    if (s.StartsWith("t=") == true)
                    {
                        AppGlobals.TemplateUrl = s.Substring(2, (s.Length - 2));
                        continue;
                    }

                    if (s.StartsWith("c=") == true)
                    {
                        credentialsCode = s.Substring(2, (s.Length - 2));
                        continue;
                    }

                    if (s.StartsWith("r1=") == true)
                    {
                        AppGlobals.RecipientPictureRedirectUrl = s.Substring(3, (s.Length - 3));
                        continue;
                    }

                    if (s.StartsWith("r2=") == true)
                    {
                        AppGlobals.RecipientLinkRedirectUrl = s.Substring(3, (s.Length - 3));
                        continue;
                    }

                    if (s.StartsWith("m=") == true)
                    {
                        AppGlobals.CampaignReportCreateUrl = s.Substring(2, (s.Length - 2));
                        continue;
                    }

                    if (s.StartsWith("m1=") == true)
                    {
                        AppGlobals.CampaignRecipientSentReportUrl = s.Substring(3, (s.Length - 3));
                        continue;
                    }

                    if (s.StartsWith("m2=") == true)
                    {
                        AppGlobals.CampaignReportSentUrl = s.Substring(3, (s.Length - 3));
                        continue;
                    }

                    if (s.StartsWith("me=") == true)
                    {
                        AppGlobals.CampaignRecipientSentErrorUrl = s.Substring(3, (s.Length - 3));
                        continue;
                    }
                }


                if (string.IsNullOrWhiteSpace(version) == true)
                {
                    AppGlobals.TemplateUrl = "";
                    AppGlobals.RecipientsUrl = "";
                    MessageBox.Show("Program nenalezl v požadavku správnou verzi protokolu/API a bude ukončen. " + version, "Nesprávná verze api", MessageBoxButton.OK, MessageBoxImage.Error);
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                if (string.IsNullOrWhiteSpace(credentialsCode) == false)
                {
                    ApiService apiService = new ApiService();
                    ApiData.CredentialsData credentialsData = apiService.GetCredentials(credentialsCode);

                    if (credentialsData != null)
                    {
                        AppGlobals.IsCredentialsFromApi = true;
                        AppGlobals.FillAppGlobalsFromCredentials(credentialsData, "API");
                    }
                }
            }

            var mainWindow = new MainWindow();
            mainWindow.Show();
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Application.Exit" /> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.Windows.ExitEventArgs" /> that contains the event data.</param>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }

        /// <summary>
        /// Handles the OnDispatcherUnhandledException event of the CurrentOnDispatcherUnhandledException control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Threading.DispatcherUnhandledExceptionEventArgs"/> instance containing the event data.</param>
        private void CurrentOnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message);
        }
    }
}
