/*
 * Loads an HTML e-mail template from a file (chosen by dialog or by drop) or from a URL. On
 * import, it passes the template to the main window's TemplateUpdated and sets the subject from
 * the page title when HtmlService finds one. _selectedImportType follows the active tab, and
 * _selectedHtml holds the template text. A file is read as soon as it is chosen, whereas a URL is
 * fetched only when Import is clicked.
 */
using JalleNex.Data;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace JalleNex.WpfComponents
{
	/// <summary>
	/// Interakční logika pro ImportTemplateWindow.xaml
	/// </summary>
	public partial class ImportTemplateWindow : Window
	{
		public ImportTemplateWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Starts as File until the tab control reports a selection.
		/// </summary>
		private ImportType _selectedImportType = ImportType.File;
		private string _selectedHtml = "";

		private enum ImportType
		{
			Url = 10,
			File = 20
		}

		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectionChanged is a routed event that also bubbles up from selectors nested inside
			// the tabs, so only events raised by the TabControl itself change the import type.
			if (e.Source is TabControl)
			{
				var tab = (TabItem)(((TabControl)e.Source).SelectedItem);
				if (tab == TabUrl)
				{
					_selectedImportType = ImportType.Url;
				}
				else if (tab == TabFile)
				{
					_selectedImportType = ImportType.File;
				}
			}
		}

		private void BtnImport_Click(object sender, RoutedEventArgs e)
		{
			// In Url mode the fetched text overwrites _selectedHtml, discarding any file read
			// earlier. In File mode, the last loaded file content is used.
			if (_selectedImportType == ImportType.Url)
			{
				_selectedHtml = GetHtmlFromUrl(this.TboUrlAddress.Text.Trim());
			}

			// Covers a null result from a failed read or fetch, as well as empty content; the
			// window stays open so the user can try again.
			if (String.IsNullOrWhiteSpace(_selectedHtml))
			{
				MessageBox.Show("Importovaná data jsou prázdná.", "Chybí data šablony.", MessageBoxButton.OK,
					MessageBoxImage.Asterisk);
				return;
			}

			AppGlobals.MainWindowRef.TemplateUpdated(_selectedHtml);

			string title = Data.Services.HtmlService.GetTitle(_selectedHtml);
			// The subject is changed only when a title was found, and surrounding whitespace is
			// trimmed.
			if (title != null)
			{
				AppGlobals.MainWindowRef.SetSubject(title.Trim());
			}

			this.Close();
		}
		private void BtnSelectFile_OnClick(object sender, RoutedEventArgs e)
		{
			var openFileDialog = new OpenFileDialog();
			openFileDialog.FileName = "Imported HTML template";
			openFileDialog.DefaultExt = ".txt";
			openFileDialog.Filter = "HTML šablona (*.htm, *.html, .txt)|*.html;*.txt;*.htm"; 
			
			if (openFileDialog.ShowDialog() == true)
			{
				var selectedFile = openFileDialog.FileName;

				// A failed read sets _selectedHtml to null, replacing any template loaded before.
				_selectedHtml = GetHtmlFromFile(selectedFile);
			}
		}

		private void BtnSelectFile_OnDrop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop, true))
			{
				string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];

				if (files.Length == 0)
				{
					// Nothing is here.
					return;
				}

				// Lets assume that you only want to use the first file and load it
				_selectedHtml = GetHtmlFromFile(files[0]);
			}
		}

		/// <summary>
		/// Reads the whole file as UTF-8. The label shows the path only once the reader has opened
		/// the file, and null is returned after any error has been shown.
		/// </summary>
		private string GetHtmlFromFile(string filePath)
		{
			if (String.IsNullOrWhiteSpace(filePath)) { return null; }
			try
			{
				using (StreamReader sr = new StreamReader(filePath, Encoding.UTF8))
				{
					LblSelectedFile.Content = "Vybraný soubor: " + filePath;
					return sr.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "Chyba načtení template.", MessageBoxButton.OK,
					MessageBoxImage.Error);
				return null;
			}
		}

		/// <summary>
		/// Blocks the UI thread until the whole response body has been read. An error status is
		/// shown like any other failure and gives null.
		/// </summary>
		private string GetHtmlFromUrl(string url)
		{
			if (String.IsNullOrWhiteSpace(url)) { return null; }
			try
			{
				using var client = new HttpClient();
				Task<HttpResponseMessage> response = client.GetAsync(url);

				response.Wait();

				using var result = response.Result.EnsureSuccessStatusCode();
				// Reading the body with .Result also blocks; the response is disposed after the
				// string has been read.
				return result.Content.ReadAsStringAsync().Result;
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "Chyba načtení template.", MessageBoxButton.OK,
					MessageBoxImage.Error);
				return null;
			}
		}
	}
}
