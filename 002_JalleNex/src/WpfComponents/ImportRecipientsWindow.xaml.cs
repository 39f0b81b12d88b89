/*
 * Collects recipients either from tab-separated text pasted into a text box or from the first
 * worksheet of an .xlsx file, and lets the user choose whether they are added to or replace the
 * existing list. CheckImport picks the parser from the selected import type; on success it opens
 * ImportRecipientsDataGridWindow as a modal preview owned by this window. Both parsers validate
 * every e-mail, and on the first bad row they show a message and return null, which cancels the
 * whole import. For the spreadsheet path, the chosen file path is kept in SelectedExcelFile.
 * Picking or dropping a file parses it once to report the row count, and CheckImport reads the
 * file again from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using JalleNex.Data;
using JalleNex.Data.ApiData;
using Microsoft.Win32;
using OfficeOpenXml;

namespace JalleNex.WpfComponents
{
    /// <summary>
    /// Interakční logika pro ImportRecipientsWindow.xaml
    /// </summary>
    public partial class ImportRecipientsWindow : Window
    {
        public ImportRecipientsWindow()
        {
            InitializeComponent();
            // Items are added before SelectedIndex is set, so index 0 refers to an existing item:
            // Add and CopyToArea are the defaults.
            this.CbImportMode.Items.Add(new ImportModeCbItem(ImportMode.Add));
            this.CbImportMode.Items.Add(new ImportModeCbItem(ImportMode.Replace));
            this.CbImportMode.SelectedIndex = 0;

            this.CbImportType.Items.Add(new ImportTypeCbItem(ImportType.CopyToArea));
            this.CbImportType.Items.Add(new ImportTypeCbItem(ImportType.Excel));
            this.CbImportType.SelectedIndex = 0;

            // Called explicitly so the visible input panel matches the default type chosen above.
            SetActiveImportTypeGrid();
        }

        /// <summary>
        /// Stays null until a file with the .xlsx extension is chosen. With null, opening the
        /// FileStream throws, and GetDataFromExcel reports that exception and returns null.
        /// </summary>
        private string SelectedExcelFile;

        #region Xaml and logic

        public enum ImportMode
        {
            Add = 10,
            Replace = 20
        }

        private enum ImportType
        {
            CopyToArea = 10,
            Excel = 20
        }

        /// <summary>
        /// Wraps an ImportMode so that its ToString supplies the Czech label for the combo item.
        /// Any value other than the two members throws.
        /// </summary>
        private class ImportModeCbItem
        {
            public ImportMode ImportMode { get; set; }

            public ImportModeCbItem(ImportMode importMode)
            {
                this.ImportMode = importMode;
            }

            public override string ToString()
            {
                switch (this.ImportMode)
                {
                    case ImportMode.Add:
                        return "Přidat k existujícím";
                    case ImportMode.Replace:
                        return "Nahradit importovaným seznamem";
                    default:
                        throw new ArgumentException(nameof(ImportMode));
                }
            }
        }

        /// <summary>
        /// Same wrapper pattern for ImportType.
        /// </summary>
        private class ImportTypeCbItem
        {
            public ImportType ImportType { get; set; }

            public ImportTypeCbItem(ImportType importType)
            {
                this.ImportType = importType;
            }

            public override string ToString()
            {
                switch (this.ImportType)
                {
                    case ImportType.CopyToArea:
                        return "Importovat pomocí clipboardu";
                    case ImportType.Excel:
                        return "Import Excelu";
                    default:
                        throw new ArgumentException(nameof(ImportMode));
                }
            }
        }

        /// <summary>
        /// Hides both input panels first, then shows the one for the selected type. With no
        /// selection, both stay hidden.
        /// </summary>
        private void SetActiveImportTypeGrid()
        {
            var item = this.CbImportType.SelectedItem as ImportTypeCbItem;
            GridImportCopyToArea.Visibility = Visibility.Collapsed;
            GridImportExcel.Visibility = Visibility.Collapsed;
            if (item == null)
            {
                return;
            }
            switch (item.ImportType)
            {
                case ImportType.CopyToArea:
                    GridImportCopyToArea.Visibility = Visibility.Visible;
                    break;
                case ImportType.Excel:
                    GridImportExcel.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void CbImportType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetActiveImportTypeGrid();
        }

        /// <summary>
        /// Does nothing when no type is selected or the parser returned null.
        /// </summary>
        private void CheckImport(object sender, RoutedEventArgs e)
        {
            List<ImportRecipientDataItem> result = null;
            var importType = this.CbImportType.SelectedItem as ImportTypeCbItem;
            if (importType != null)
            {
                switch (importType.ImportType)
                {
                    case ImportType.CopyToArea:
                        result = ParseFromTextArea();
                        break;
                    case ImportType.Excel:
                        result = GetDataFromExcel();
                        break;
                    default:
                        return;
                }
            }

            if (result != null)
            {
           // Defaults to replace; only an explicit Add selection keeps the existing recipients.
           bool deletePreviousRecipients = true;
                var importMode = this.CbImportMode.SelectedItem as ImportModeCbItem;
                if (importMode!=null && importMode.ImportMode == ImportMode.Add)
                {
                    deletePreviousRecipients = false;
                }
                var window = new ImportRecipientsDataGridWindow(result, deletePreviousRecipients)
                {
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                    Owner = this
                };
                // Blocks until the preview closes. On import, the preview also closes this window.
                window.ShowDialog();
            }
        }

        private List<ImportRecipientDataItem> ParseFromTextArea()
        {
            List<ImportRecipientDataItem> result = new List<ImportRecipientDataItem>();

            var lines = TboAddresses.Text.Split('\n');
            foreach (var line in lines)
            {
                var parts = line.Split('\t');
                string email = parts[0].Trim();
                string name = "";
                string surname = "";

                if (!IsValidEmail(email))
                {
                    // e-mail neni validni
                    MessageBox.Show(line, "Řádka neobsahuje platný e-mail", MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return null;
                }

                if (parts.Length > 1)
                {
                    name = parts[1].Trim();
                }

                if (parts.Length > 2)
                {
                    surname = parts[2].Trim();
                }

                result.Add(new ImportRecipientDataItem()
                {
                    Email = email,
                    Name = name,
                    Surname = surname
                });
            }

            return result;
        }

        private bool IsValidEmail(string email)
        {
            string trimmedEmail = email.Trim();

            if (trimmedEmail.EndsWith("."))
            {
                return false; // suffix validation fails
            }

            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == trimmedEmail;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the first dropped file is used, and it goes through the same check as the file
        /// dialog.
        /// </summary>
        private void PanelExcel_OnDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true))
            {
                // Note that you can have more than one file.
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];

                if (files.Length == 0)
                {
                    // Nothing is here.
                    return;
                }

                // Lets assume that you only want to use the first file and load it
                ExcelFileSelected(files[0]);
            }
        }

        private void ExcelFileSelected(string selectedFile)
        {
            // The extension comparison is exact and case-sensitive, so "list.XLSX" is refused.
            if (System.IO.Path.GetExtension(selectedFile) != ".xlsx")
            {
                MessageBox.Show("Soubor není typu Excel. Prosím vyberte soubor s koncovkou *.xlsx.", "Neplatný formát souboru", MessageBoxButton.OK);
                return;
            }

            // The path is stored before the test parse, so a file that fails parsing stays
            // selected, and CheckImport will try it again.
            SelectedExcelFile = selectedFile;

            // Test import
            var data = GetDataFromExcel();
            if (data == null)
            {
                return;
            }

            // The label is updated only after a successful parse.
            LblContentExcelDrop.Text = "Vybraný soubor: " + SelectedExcelFile + ". Naparsováno " + data.Count + " záznamů.";
        }

        private List<ImportRecipientDataItem> GetDataFromExcel()
        {
            List<ImportRecipientDataItem> result = new List<ImportRecipientDataItem>();

            try
            {
                using var package = new ExcelPackage();
                // FileShare.ReadWrite lets the file be read while another process holds it open
                // for writing.
                using (var stream = new FileStream(SelectedExcelFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    package.Load(stream);

                    ExcelWorksheet ws = package.Workbook.Worksheets[1];

                    // Trailing empty rows are removed first so they are not read as rows with an
                    // empty, invalid e-mail.
                    TrimLastEmptyRows(ws);

                    // Reading starts at row 1, so the sheet must not have a header row; columns 1
                    // to 3 are email, name and surname.
                    for (int row = 1; row <= ws.Dimension.End.Row; row++)
                    {
                        string email = GetString(ws.Cells[row, 1].Value);
                        string name = GetString(ws.Cells[row, 2].Value);
                        string surname = GetString(ws.Cells[row, 3].Value);

                        if (!IsValidEmail(email))
                        {
                            MessageBox.Show(email, "Řádka neobsahuje platný e-mail", MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            return null;
                        }
                        result.Add(new ImportRecipientDataItem
                        {
                            Email = email,
                            Surname = surname,
                            Name = name
                        });
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Nastala chyba parsování Excelu", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Turns a cell value into trimmed text: null becomes "", and any other value uses its
        /// ToString form.
        /// </summary>
        public static string GetString(object o)
        {
            if (o == null)
            {
                return "";
            }

            return o.ToString().Trim();
        }

        /// <summary>
        /// Deletes the bottom row of the used range while every cell in it is null. Dimension is
        /// read again on each pass, so several blank rows are removed one by one.
        /// </summary>
        public static void TrimLastEmptyRows(ExcelWorksheet worksheet)
        {
            while (IsLastRowEmpty(worksheet))
            {
                worksheet.DeleteRow(worksheet.Dimension.End.Row);
            }
        }

        /// <summary>
        /// Checks each column from 1 to the last used column in the last used row; a single
        /// non-null cell makes the row non-empty.
        /// </summary>
        public static bool IsLastRowEmpty(ExcelWorksheet worksheet)
        {
            var rowCells = new List<bool>();
            for (int j = 1; j <= worksheet.Dimension.End.Column; j++) //* start on the first column
            {
                bool isempty = worksheet.Cells[worksheet.Dimension.End.Row, j].Value == null;
                rowCells.Add(isempty);
            }
            return rowCells.All(e => e);
        }

        private void BtnSelectExcel_OnClick(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.FileName = "Imported document";
            openFileDialog.DefaultExt = ".txt";
            // The filter limits the dialog to .xlsx files, and the chosen path then goes through
            // ExcelFileSelected like a dropped file.
            openFileDialog.Filter = "Microsoft excel (.xlsx)|*.xlsx";

            if (openFileDialog.ShowDialog() == true)
            {
                var selectedFile = openFileDialog.FileName;

                ExcelFileSelected(selectedFile);
            }
        }

        #endregion
    }

    /// <summary>
    /// Plain row shared by both parsers and the preview grid. The parsers always fill all three
    /// properties with non-null strings.
    /// </summary>
    public class ImportRecipientDataItem
    {
        public string Email { get; set; }

        public string Name { get; set; }

        public string Surname { get; set; }
    }
}
