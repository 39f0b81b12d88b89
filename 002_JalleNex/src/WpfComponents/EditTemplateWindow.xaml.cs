using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CefSharp;
using JalleNex.Data;
using JalleNex.Data.Services;

namespace JalleNex.WpfComponents
{
    /// <summary>
    /// Interaction logic for EditTemplateWindow.xaml
    /// </summary>
    public partial class EditTemplateWindow
    {
        /// <summary>
        /// Set only when the page sends the editor_ready message; until then all content goes
        /// through the source editor.
        /// </summary>
        private bool _isWysiwygReady = false;
        /// <summary>
        /// Marks that the visual editor has to be filled with the source text as soon as it reports
        /// ready.
        /// </summary>
        private bool _wysiwygNeedsUpdate = false;

        public EditTemplateWindow(string htmlTemplateText)
        {
            InitializeComponent();

            TboEditHtml.Text = htmlTemplateText ?? "";
            ICSharpCode.AvalonEdit.Search.SearchPanel.Install(TboEditHtml);

            WysiwygBrowser.JavascriptMessageReceived += WysiwygBrowser_JavascriptMessageReceived;

            // Loads the visual editor right away only when the visual tab is the one initially
            // selected.
            if (TabEditor.SelectedItem is TabItem item && item == TabVisual)
            {
                LoadWysiwygEditor();
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Handled)
                return;

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Alt+0 opens the visual editor's help, but only when the visual tab is active and the
            // editor is ready.
            if ((key == Key.D0 || key == Key.NumPad0) &&
                (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                if (TabEditor.SelectedItem != TabVisual || !_isWysiwygReady)
                    return;

                WysiwygBrowser.ExecuteScriptAsync("if (window.editorInstance) { editorInstance.execCommand('mceHelp'); }");
                e.Handled = true;
            }
        }

        private void ChbWordWrap_Changed(object sender, RoutedEventArgs e)
        {
            TboEditHtml.WordWrap = ChbWordWrap.IsChecked.GetValueOrDefault();
            TboEditHtml.HorizontalScrollBarVisibility = TboEditHtml.WordWrap
                ? ScrollBarVisibility.Disabled
                : ScrollBarVisibility.Auto;
        }

        #region WYSIWYG Editor Methods

        private void WysiwygBrowser_JavascriptMessageReceived(object sender, CefSharp.JavascriptMessageReceivedEventArgs e)
        {
            // The message comes from a CEF thread, so the reload is posted to the UI dispatcher.
            if (e.Message?.ToString() == "editor_ready")
            {
                _isWysiwygReady = true;

                // If the user switched to the visual tab before the editor finished loading,
                // update the content now.
                if (_wysiwygNeedsUpdate)
                {
                    _wysiwygNeedsUpdate = false;
                    Dispatcher.BeginInvoke(new Action(() => 
                    {
                        LoadContentToWysiwyg();
                    }));
                }
            }
        }

        private void LoadContentToWysiwyg()
        {
            // Empty source is not pushed, so the visual editor keeps whatever content it already
            // has.
            if (!_isWysiwygReady || string.IsNullOrEmpty(TboEditHtml.Text))
                return;
            
            try 
            {
                string escapedContent = EscapeForJavaScript(TboEditHtml.Text);
                WysiwygBrowser.ExecuteScriptAsync($"setEditorContent(\"{escapedContent}\")");
            }
            catch (Exception)
            {
                // Ignore errors.
            }
        }

        /// <summary>
        /// Calls back on the UI thread with the editor's HTML, or with the source text when the
        /// editor is not ready or the script fails.
        /// </summary>
        private void GetContentFromWysiwyg(Action<string> callback)
        {
            if (!_isWysiwygReady)
            {
                callback(TboEditHtml.Text);
                return;
            }

            try 
            {
                WysiwygBrowser.EvaluateScriptAsync("getEditorContent()").ContinueWith(t =>
                {
                    if (t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && t.Result.Success && t.Result.Result != null)
                    {
                        Dispatcher.BeginInvoke(new Action(() => 
                        {
                            callback(t.Result.Result.ToString());
                        }));
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(new Action(() => 
                        {
                            callback(TboEditHtml.Text);
                        }));
                    }
                });
            }
            catch 
            {
                callback(TboEditHtml.Text);
            }
        }

        private string EscapeForJavaScript(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            var sb = new System.Text.StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\t') sb.Append("\\t");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < ' ') sb.AppendFormat("\\u{0:X4}", (int)c);
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private void TabEditor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from child selectors, so events that do not come from
            // the tab control itself are ignored.
            if (e.Source != TabEditor) return;

            var selectedTab = TabEditor.SelectedItem as TabItem;
            if (selectedTab == TabVisual)
            {
                // The first visit to the visual tab loads the editor page, and the content is sent
                // later when the page reports ready.
                if (WysiwygBrowser.Address == "about:blank")
                {
                    LoadWysiwygEditor();
                }
                else if (_isWysiwygReady)
                {
                    LoadContentToWysiwyg();
                }
                else
                {
                    _wysiwygNeedsUpdate = true;
                }
            }
            else if (selectedTab == TabSource && _isWysiwygReady)
            {
                // Switch from visual tab back to source tab.
                GetContentFromWysiwyg(html => 
                {
                    TboEditHtml.Text = html;
                });
            }
        }

        private void LoadWysiwygEditor()
        {
            string editorPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "HugeRTE", "editor.html");
            if (File.Exists(editorPath))
            {
                // Set before the address changes, so the ready message triggers the initial
                // content load.
                _wysiwygNeedsUpdate = true;
                WysiwygBrowser.Address = new Uri(editorPath).AbsoluteUri;
            }
            else
            {
                MessageBox.Show("Vizuální editor (HugeRTE) nebyl nalezen.", "Chyba", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #endregion

        private void BtnSave_OnClick(object sender, RoutedEventArgs e)
        {
            SaveAndExecute();
        }

        private void BtnSaveAndClose_OnClick(object sender, RoutedEventArgs e)
        {
            SaveAndExecute(() => Close());
        }

        private void SaveAndExecute(Action afterSave = null)
        {
            var selectedTab = TabEditor.SelectedItem as TabItem;
            // When the visual tab is active its HTML is the current text, so it is copied back
            // before saving. The save then finishes asynchronously, after the callback runs.
            if (selectedTab == TabVisual && _isWysiwygReady)
            {
                GetContentFromWysiwyg(html => 
                {
                    TboEditHtml.Text = html;
                    DoSave();
                    afterSave?.Invoke();
                });
            }
            else
            {
                DoSave();
                afterSave?.Invoke();
            }
        }

        private void DoSave()
        {
            AppGlobals.MainWindowRef.TemplateUpdated(TboEditHtml.Text);
            // A non-null title from the HTML also replaces the subject.
            var titleText = HtmlService.GetTitle(TboEditHtml.Text);
            if (titleText != null)
            {
                AppGlobals.MainWindowRef.SetSubject(titleText.Trim());
            }
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
