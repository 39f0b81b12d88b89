using System.Windows;

namespace JalleNex.WpfComponents
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow
    {
        public HelpWindow(string helpText)
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Owned by the main window and kept topmost so the help stays above the application
            // windows.
            Owner = Application.Current.MainWindow;
            Topmost = true;

            TbHelp.Text = helpText;
        }
    }
}
