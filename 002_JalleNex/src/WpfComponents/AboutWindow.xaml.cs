using System.Windows;

namespace JalleNex.WpfComponents
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only closes the window; the window holds no state to save.
        /// </summary>
        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
