// Stand-in for CefSharp.Wpf (Chromium embedded in WPF), which no registry here serves. It has no
// renderer: the browser shows the address it was given, runs no script and answers every
// evaluation as not successful. Only the members JalleNex calls are here.
using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace CefSharp
{
    public class JavascriptMessageReceivedEventArgs : EventArgs
    {
        public object Message { get; set; }
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    public static class Cef
    {
        /// <summary>Nothing was started, so there is nothing to shut down.</summary>
        public static void Shutdown()
        {
        }
    }
}

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl
    {
        private string _address;

        /// <summary>The page address, shown as the control's content.</summary>
        public string Address
        {
            get => _address;
            set
            {
                _address = value;
                Content = new TextBlock { Text = value, TextWrapping = System.Windows.TextWrapping.Wrap };
            }
        }

        /// <summary>Raised by a page's CefSharp.PostMessage; without a renderer no page posts.</summary>
#pragma warning disable CS0067
        public event EventHandler<JavascriptMessageReceivedEventArgs> JavascriptMessageReceived;
#pragma warning restore CS0067

        /// <summary>Without a renderer the script is not run.</summary>
        public void ExecuteScriptAsync(string script)
        {
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            return Task.FromResult(new JavascriptResponse
            {
                Success = false,
                Message = "No renderer in this stand-in to evaluate: " + script
            });
        }
    }
}
