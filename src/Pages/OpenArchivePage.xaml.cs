/*
 * Opens an EARC archive that is picked by dialog, typed in, or passed in through
 * OpenPassedArchive, binds it to the view and lists its files. It then extracts the selected files
 * to a folder on a BackgroundWorker. The main window's ExtractionPath and ShowExtractTo settings
 * decide whether a folder dialog appears. The worker is built in Page_Loaded, so extraction relies
 * on that handler having run. Its first progress report sets the bar's maximum, and later reports
 * give the count done.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Forms;
using earc2;

namespace ffxvScout.Pages
{
	public partial class OpenArchivePage : System.Windows.Controls.Page
	{
		/// <summary>
		/// Only the constructor taking a window sets this; the parameterless one leaves it unset.
		/// </summary>
		private MainWindow p_Parent;
		private BackgroundWorker p_Worker;

		public OpenArchivePage()
		{
			this.InitializeComponent();
		}

		public OpenArchivePage(MainWindow parent)
		{
			this.InitializeComponent();
			this.p_Parent = parent;
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			p_Worker = new BackgroundWorker()
			{
				WorkerReportsProgress = true,
				WorkerSupportsCancellation = true
			};

			p_Worker.ProgressChanged += P_Worker_ProgressChanged;
			p_Worker.RunWorkerCompleted += P_Worker_RunWorkerCompleted;
			p_Worker.DoWork += P_Worker_DoWork;
		}

		private void bBrowse_Click(object sender, RoutedEventArgs e)
		{
			var diag = new Microsoft.Win32.OpenFileDialog()
			{
				Title = "Open Archive",
				DefaultExt = ".earc",
				Filter = "EARC Files (*.earc)|*.earc"
			};

			// ShowDialog returns a nullable bool, so both cancel and close end here.
			if (diag.ShowDialog(p_Parent) != true)
				return;

			OpenArchive(diag.FileName);
			txtbArchive.Text = diag.FileName;
		}

		private void OpenArchive(string path)
		{
			// A missing file keeps whatever archive was already shown.
			if (!File.Exists(path))
			{
				System.Windows.MessageBox.Show("The specified file does not exist. Cannot open archive.");
				return;
			}

			EArchive archive = EARC.Open(path);
			cpArchive.DataContext = archive;
			lvFiles.ItemsSource = archive.Files;
		}

		private void bOpen_Click(object sender, RoutedEventArgs e)
		{
			OpenArchive(txtbArchive.Text);
		}

		private void bExtract_Click(object sender, RoutedEventArgs e)
		{
			if (lvFiles.SelectedItems.Count <= 0)
				return;

			// Both buttons stay off while the worker runs, so a second run cannot start; they come
			// back on completion or when the folder dialog is cancelled.
			bExtract.IsEnabled = false;
			bExtractAll.IsEnabled = false;

			var extractionDir = !string.IsNullOrWhiteSpace(p_Parent.ExtractionPath) ? p_Parent.ExtractionPath : string.Empty;

			if (p_Parent.ShowExtractTo || string.IsNullOrWhiteSpace(p_Parent.ExtractionPath))
			{
				var diag = new FolderBrowserDialog();
				diag.Description = "Destination for extraction:";
				diag.SelectedPath = p_Parent.ExtractionPath;

				if (diag.ShowDialog() != DialogResult.OK)
				{
					bExtract.IsEnabled = true;
					bExtractAll.IsEnabled = true;
					return;
				}

				extractionDir = diag.SelectedPath;
			}

			// The selection is copied on the UI thread because the worker cannot read the
			// ListView.
			EArchiveFile[] selectedFiles = new EArchiveFile[lvFiles.SelectedItems.Count];
			lvFiles.SelectedItems.CopyTo(selectedFiles, 0);
			// DoWork unpacks the count, directory and files by these indexes; the directory gets a
			// trailing backslash, so C:\out becomes C:\out\.
			p_Worker.RunWorkerAsync(new object[] { lvFiles.SelectedItems.Count, extractionDir + "\\", selectedFiles });
		}

		private void P_Worker_DoWork(object sender, DoWorkEventArgs e)
		{
			var args = e.Argument as object[];
			var count = (int)args[0];
			var extractionDir = args[1] as string;
			EArchiveFile[] files = args[2] as EArchiveFile[];

			p_Worker.ReportProgress(0, count);
			for (int i = 0; i < count; i++)
			{
				var file = files[i];
				// Each file's own archive is reopened from ArchivePath; with 3 files the reports
				// are 0 (maximum 3), then 1, 2 and 3.
				EARC.ExtractFile(EARC.Open(file.ArchivePath), file, extractionDir);
				p_Worker.ReportProgress(i + 1);
			}
		}

		private void P_Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			bExtract.IsEnabled = true;
			bExtractAll.IsEnabled = true;
			pbExtract.Value = 0;
			// An exception thrown in DoWork arrives here as e.Error, after the buttons and bar are
			// reset.
			if (e.Error != null)
				System.Windows.MessageBox.Show("Unable to extract the files.\n\n" + e.Error.Message, "Error Extracting Files", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void P_Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (e.UserState != null)
				pbExtract.Maximum = (int)e.UserState;

			pbExtract.Value = e.ProgressPercentage;
		}

		private void bExtractAll_Click(object sender, RoutedEventArgs e)
		{
			lvFiles.SelectAll();
			bExtract_Click(this, e);
		}

		public void OpenPassedArchive(string path)
		{
			this.txtbArchive.Text = path;
			this.OpenArchive(path);
		}
	}
}
