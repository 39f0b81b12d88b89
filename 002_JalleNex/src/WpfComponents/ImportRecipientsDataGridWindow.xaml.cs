/*
 * Shows the parsed recipient rows for confirmation and, on Import, turns each row into a
 * RecipientData with a new GUID and Name and Surname tokens. It passes the list to the main window
 * through AppGlobals.MainWindowRef.AddRecipients, together with the add-or-replace flag chosen by
 * the caller, then closes both windows.
 */
using JalleNex.Data;
using JalleNex.Data.ApiData;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace JalleNex.WpfComponents
{
    /// <summary>
    /// Interakční logika pro ImportRecipientsDataGridWindow.xaml
    /// </summary>
    public partial class ImportRecipientsDataGridWindow : Window
    {
        public ImportRecipientsDataGridWindow(List<ImportRecipientDataItem> data, bool deletePreviousRecipients)
        {
            InitializeComponent();
            // The grid's DataContext and Data are the same list instance, so the import iterates
            // exactly the rows the grid was given.
            this.DGrid.DataContext = data;
            this.Data = data;
            this.DeletePreviousRecipients = deletePreviousRecipients;
  
        }
        public List<ImportRecipientDataItem> Data { get; set; }

        public bool DeletePreviousRecipients { get; set; }

        /// <summary>
        /// Closes only the preview; the owner window stays open so the user can change the input
        /// and check again.
        /// </summary>
        private void BtnBack_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnImport_OnClick(object sender, RoutedEventArgs e)
        {
            // Each recipient gets a 32-character hex GUID ("N" format has no hyphens). A null name
            // or surname becomes an empty string, so both tokens always carry a value.
            var recipientList = new List<RecipientData>();
            foreach (ImportRecipientDataItem recipient in this.Data)
            {
                // Create recipient
                recipientList.Add(new RecipientData()
                {
                    Email = recipient.Email,
                    Guid = Guid.NewGuid().ToString("N"),
                    Tokens = new List<RecipientData.CustomToken>()
                    {
                        new RecipientData.CustomToken()
                        {
                            Key = "Name",
                            Value = recipient.Name ?? ""
                        },
                        new RecipientData.CustomToken()
                        {
                            Key = "Surname",
                            Value = recipient.Surname ?? ""
                        }
                    }
                });
            }
            // The flag is true when CheckImport saw Replace selected or no mode at all, and false
            // only for Add.
            AppGlobals.MainWindowRef.AddRecipients(recipientList, this.DeletePreviousRecipients);
            

            // Closes the preview first, then its owner, which is expected to be the
            // ImportRecipientsWindow that opened it in CheckImport.
            this.Close();
            (this.Owner as ImportRecipientsWindow).Close();
        }
    }
}
