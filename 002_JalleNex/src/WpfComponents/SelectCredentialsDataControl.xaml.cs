/*
 * Represents one row in the saved-credentials picker. Double-clicking the row applies the stored
 * credentials to AppGlobals and closes both the picker and the credentials window behind it. The
 * delete button removes the stored entry and asks the picker to rebuild its list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalleNex.Data;
using JalleNex.Data.ApiData;
using JalleNex.Data.Services;

namespace JalleNex.WpfComponents;

public partial class SelectCredentialsDataControl
{
    private readonly CredentialsWindow _credentialsWindowRef;
    private readonly CredentialsDataItem _dataItem;
    private readonly SelectCredentialsDataWindow _selectCredentialsDataWindowRef;

    public SelectCredentialsDataControl(
        CredentialsDataItem dataItem,
        SelectCredentialsDataWindow selectCredentialsDataWindowRef,
        CredentialsWindow credentialsWindowRef)
    {
        InitializeComponent();
        _credentialsWindowRef = credentialsWindowRef;
        LbCredentialsDataName.Content = dataItem.Name;
        _dataItem = dataItem;
        _selectCredentialsDataWindowRef = selectCredentialsDataWindowRef;
        MouseDoubleClick += SelectCredentialsDataControl_MouseDoubleClick;
    }

    private void SelectCredentialsDataControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The globals are filled first, then the origin is set to "CUSTOM". After that the picker
        // closes, followed by the credentials window that opened it.
        AppGlobals.FillAppGlobalsFromCredentials(_dataItem.CredentialsData, _dataItem.Name);
        AppGlobals.CredentialsOrigin = "CUSTOM";
        _selectCredentialsDataWindowRef.Close();
        _credentialsWindowRef.Close();
    }

    private void BtnDelete_OnClick(object sender, RoutedEventArgs e)
    {
        // Both No and Cancel abort the deletion; only Yes goes on.
        if (MessageBox.Show("Opravdu si přejete smazat uložený záznam " + _dataItem.Name + "?",
                "Smazat záznam?", MessageBoxButton.YesNoCancel) != MessageBoxResult.Yes)
        {
            return;
        }

        var cs = new CredentialsService();

        // The list is rebuilt only when the service reports a successful delete; otherwise the row
        // stays as it is.
        if (cs.DeleteData(_dataItem.FileName))
        {
            // reload
            _selectCredentialsDataWindowRef.ReloadData();
        }
    }
}
