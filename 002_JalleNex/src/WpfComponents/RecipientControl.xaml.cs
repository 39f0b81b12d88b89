/*
 * Shows one recipient's send status as an emoji label with a tooltip. A context menu lets the user
 * view the recipient's tokens or remove it from the main window's list. Any thread may call the
 * SetAs methods: off the UI thread, each one re-invokes itself on the dispatcher at Render
 * priority and waits before the label changes. WasSent and LastError keep the outcome for code
 * that inspects the control after sending.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using JalleNex.Data;
using JalleNex.Data.ApiData;

namespace JalleNex.WpfComponents;

public partial class RecipientControl : UserControl
{
    public RecipientData RecipientData { get; set; }
    public bool IsTestSend { get; set; }
    public bool WasSent { get; set; }
    public string LastError { get; set; }

    public RecipientControl(RecipientData data, bool isTestSend = false)
    {
        InitializeComponent();
        RecipientData = data;
        // The control starts in the waiting state and shows the recipient's email next to it.
        LblEmoji.Content = "⌛";
        LblEmoji.ToolTip = "Čekám na odeslání";
        IsTestSend = isTestSend;
        LblRecipientEmail.Content = data.Email;
    }

    /// <summary>
    /// Lets each SetAs method pass itself, together with its message, to Dispatcher.Invoke.
    /// </summary>
    private delegate void SetStatusEvent(string message);

    public void SetAsSending(string message)
    {
        try
        {
            if (!Dispatcher.CheckAccess())
            {
                var fce = new SetStatusEvent(SetAsSending);
                // Invoke is synchronous, so the calling worker thread blocks until the label has
                // been updated.
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, fce, message);
            }
            else
            {
                LblEmoji.Content = "⟳";
                LblEmoji.ToolTip = "Odesílám";
            }
        }
        catch (Exception e)
        {
            AppGlobals.ShowErrorMessage(e.Message);
        }
    }

    public void SetAsSent(string message)
    {
        try
        {
            if (!Dispatcher.CheckAccess())
            {
                var fce = new SetStatusEvent(SetAsSent);
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, fce, message);
            }
            else
            {
                WasSent = true;
                LblEmoji.Content = "✔️";
                LblEmoji.ToolTip = "Odesláno";
                // Once the message has gone out, the recipient can no longer be removed.
                MiRemoveRecipient.IsEnabled = false;
            }
        }
        catch (Exception e)
        {
            AppGlobals.ShowErrorMessage(e.Message);
        }

        // Runs outside the try, on whichever thread called, after the status change has been
        // attempted.
        AppGlobals.MainWindowRef.UpdateProgressbar();
    }

    public void SetAsError(string message)
    {
        try
        {
            if (!Dispatcher.CheckAccess())
            {
                var fce = new SetStatusEvent(SetAsError);
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, fce, message);
            }
            else
            {
                LblEmoji.Content = "❌";
                // The error text becomes the tooltip and is kept in LastError, which the test
                // window reads after a failed send.
                LblEmoji.ToolTip = message;
                LastError = message;
            }
        }
        catch (Exception e)
        {
            AppGlobals.ShowErrorMessage(e.Message);
        }
    }

    private void btnShowTokens_Click(object sender, RoutedEventArgs e)
    {
        // Shows the tokens as "key: value" pairs joined by "; ".
        System.Windows.MessageBox.Show(String.Join("; ",
            RecipientData.Tokens.Select(x => x.Key + ": " + x.Value)));
    }

    private void Row_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A left click opens the row's context menu below the row. Nothing happens if the sender
        // has no menu.
        if (sender is not FrameworkElement fe || fe.ContextMenu == null)
        {
            return;
        }

        fe.ContextMenu.PlacementTarget = fe;
        fe.ContextMenu.Placement = PlacementMode.Bottom;
        fe.ContextMenu.IsOpen = true;
    }

    private void RemoveRecipient(object sender, RoutedEventArgs e)
    {
        // Removal is handed to the main window, which identifies the recipient by its Guid.
        AppGlobals.MainWindowRef.RemoveRecipient(RecipientData.Guid);
    }
}
