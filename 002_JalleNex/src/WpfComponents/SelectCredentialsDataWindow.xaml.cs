/*
 * Lists every saved credentials entry as a SelectCredentialsDataControl row. Each row gets this
 * window and the credentials window, so it can reload the list or close both windows.
 */
using System.Windows;
using JalleNex.Data.Services;

namespace JalleNex.WpfComponents;

public partial class SelectCredentialsDataWindow
{
    private readonly CredentialsWindow _credentialsWindowRef;

    public SelectCredentialsDataWindow(CredentialsWindow credentialsWindowRef)
    {
        InitializeComponent();
        _credentialsWindowRef = credentialsWindowRef;
        ReloadData();
    }

    public void ReloadData()
    {
        // Clears the list before loading, so a reload after a deletion does not duplicate rows.
        LbCredentialsData.Items.Clear();
        var cs = new CredentialsService();
        var data = cs.LoadData();

        foreach (var item in data)
        {
            var ctrl = new SelectCredentialsDataControl(item, this, _credentialsWindowRef);
            LbCredentialsData.Items.Add(ctrl);
        }
    }
}
