/*
 * Edits the installation path, extraction path and show-extract-to flag, starting from the main
 * window's values. Each change calls CheckStatus, which enables Save only while a field differs
 * from the window. Saving rewrites settings.txt as key=value lines, copies the values to the
 * window, then rechecks so Save turns off again.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Forms;

namespace ffxvScout.Pages
{
	public partial class SettingsPage : Page
	{
		private MainWindow p_ParentWindow;

		public SettingsPage()
		{
			InitializeComponent();
		}

		public SettingsPage(MainWindow parent)
		{
			InitializeComponent();
			// Set before the fields are filled, because filling them raises the change handlers
			// that call CheckStatus.
			p_ParentWindow = parent;

			txtbExtractionPath.Text = p_ParentWindow.ExtractionPath;
			txtbInstallationPath.Text = p_ParentWindow.InstallationPath;
			ckbShowExtractTo.IsChecked = p_ParentWindow.ShowExtractTo;
		}

		private void txtbInstallationPath_TextChanged(object sender, TextChangedEventArgs e)
		{
			CheckStatus();
		}

		private void txtbExtractionPath_TextChanged(object sender, TextChangedEventArgs e)
		{
			CheckStatus();
		}

		private void ckbShowExtractTo_Checked(object sender, RoutedEventArgs e)
		{
			CheckStatus();
		}
		private void ckbShowExtractTo_Unchecked(object sender, RoutedEventArgs e)
		{
			CheckStatus();
		}

		/// <summary>
		/// check the current status of all fields once one has been changed.
		/// </summary>
		private void CheckStatus()
		{
			// IsChecked is a nullable bool, so a null state never equals the stored flag and keeps
			// Save enabled.
			if(txtbInstallationPath.Text == p_ParentWindow.InstallationPath && txtbExtractionPath.Text == p_ParentWindow.ExtractionPath
				&& ckbShowExtractTo.IsChecked == p_ParentWindow.ShowExtractTo)
			{
				bSave.IsEnabled = false;
				return;
			}

			bSave.IsEnabled = true;
		}

		private void bBrowseInstallation_Click(object sender, RoutedEventArgs e)
		{
			var diag = new FolderBrowserDialog();
			diag.Description = "Please select the folder FFXV is installed to:";
			diag.SelectedPath = p_ParentWindow.InstallationPath;

			if (diag.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;

			txtbInstallationPath.Text = diag.SelectedPath;
		}

		private void bBrowseExtraction_Click(object sender, RoutedEventArgs e)
		{
			var diag = new FolderBrowserDialog();
			diag.Description = "Please select the destination for extracted files:";
			diag.SelectedPath = p_ParentWindow.ExtractionPath;

			if (diag.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;

			txtbExtractionPath.Text = diag.SelectedPath;
		}

		private void bSave_Click(object sender, RoutedEventArgs e)
		{
			// File.Create replaces any earlier settings.txt in the working directory.
			using(Stream s = File.Create("settings.txt"))
			using (StreamWriter w = new StreamWriter(s))
			{
				w.WriteLine("installPath=" + txtbInstallationPath.Text);
				w.WriteLine("extractPath=" + txtbExtractionPath.Text);
				// A checked box writes showExtractTo=True, and a null state writes an empty value.
				w.WriteLine("showExtractTo=" + ckbShowExtractTo.IsChecked);
			}

			p_ParentWindow.InstallationPath = txtbInstallationPath.Text;
			p_ParentWindow.ExtractionPath = txtbExtractionPath.Text;
			// A null check state is stored as false.
			p_ParentWindow.ShowExtractTo = ckbShowExtractTo.IsChecked ?? false;
			CheckStatus();
		}
	}
}
