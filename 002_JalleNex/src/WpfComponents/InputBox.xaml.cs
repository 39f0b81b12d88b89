using System.Windows;

namespace JalleNex.WpfComponents
{
    /// <summary>
    /// Asks for one line of text. Cancel (or closing the window) leaves OutputConfirmed false.
    /// </summary>
    public partial class InputBox
    {
        public bool OutputConfirmed { get; private set; }

        public InputBox(string prompt)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            LblPrompt.Content = prompt;
        }

        /// <summary>Shows the box modally and returns the typed text.</summary>
        public new string ShowDialog()
        {
            base.ShowDialog();
            return TboInput.Text;
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            OutputConfirmed = true;
            Close();
        }
    }
}
