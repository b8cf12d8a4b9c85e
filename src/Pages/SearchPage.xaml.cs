/*
 * Searches a tab-separated index, indexed_files.txt in the working directory, for wildcard terms
 * on a background worker and lists the matching entries; a second worker extracts chosen matches.
 * Search reads the options and terms and starts p_Worker. Its DoWork matches each line's path or
 * filename and falls back to its data path column, and the completed handler binds the hits. The
 * index is built by IndexingWindow, and searching is refused until the file exists. Extraction
 * maps each hit back to an archive entry by reopening its archive, then runs the same loop as the
 * archive page, sharing pbSearch with the search.
 */
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using earc2;
using ffxvScout.Classes;
using ffxvScout.Windows;

namespace ffxvScout.Pages
{
	public partial class SearchPage : System.Windows.Controls.Page
	{
		/// <summary>
		/// Set only by the constructor taking a window, which also builds both workers; the
		/// parameterless constructor leaves all three unset.
		/// </summary>
		private MainWindow p_Parent;
		private BackgroundWorker p_Worker;
		private BackgroundWorker p_ExtractWorker;

		public SearchPage()
		{
			InitializeComponent();
		}

		public SearchPage(MainWindow parent)
		{
			InitializeComponent();
			this.p_Parent = parent;

			this.p_Worker = new BackgroundWorker();
			this.p_Worker.DoWork += p_Worker_DoWork;
			this.p_Worker.ProgressChanged += p_Worker_ProgressChanged;
			this.p_Worker.RunWorkerCompleted += p_Worker_RunWorkerCompleted;
			this.p_Worker.WorkerReportsProgress = true;
			this.p_Worker.WorkerSupportsCancellation = true;

			this.p_ExtractWorker = new BackgroundWorker()
			{
				WorkerReportsProgress = true,
				WorkerSupportsCancellation = true
			};

			this.p_ExtractWorker.ProgressChanged += P_ExtractWorker_ProgressChanged;
			this.p_ExtractWorker.RunWorkerCompleted += P_ExtractWorker_RunWorkerCompleted;
			this.p_ExtractWorker.DoWork += P_ExtractWorker_DoWork;
		}

		/// <summary>
		/// Receives the count, directory and files; reports 0 with the count to size the bar, then
		/// the number done after each file.
		/// </summary>
		private void P_ExtractWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			var args = e.Argument as object[];
			var count = (int)args[0];
			var extractionDir = args[1] as string;
			EArchiveFile[] files = args[2] as EArchiveFile[];

			p_ExtractWorker.ReportProgress(0, count);
			for (int i = 0; i < count; i++)
			{
				var file = files[i];
				EARC.ExtractFile(EARC.Open(file.ArchivePath), file, extractionDir);
				p_ExtractWorker.ReportProgress(i + 1);
			}
		}

		private void P_ExtractWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			pbSearch.Value = 0;
			if (e.Error != null)
				System.Windows.MessageBox.Show("Unable to extract the files.\n\n" + e.Error.Message, "Error Extracting Files", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void P_ExtractWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (e.UserState != null)
				pbSearch.Maximum = (int)e.UserState;
			pbSearch.Value = e.ProgressPercentage;
		}

		/// <summary>
		/// Replaces any earlier list with the one DoWork stored in e.Result.
		/// </summary>
		private void p_Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			var results = e.Result as List<SearchResult>;
			lvSearchResults.ItemsSource = results;
		}

		/// <summary>
		/// Units are bytes of the index, boxed as long: report 0 carries the stream length for the
		/// maximum, and report 1 carries the current position.
		/// </summary>
		private void p_Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (e.ProgressPercentage == 0)
				pbSearch.Maximum = (long)e.UserState;
			else
				pbSearch.Value = (long)e.UserState;
		}

		/// <summary>
		/// Index columns, as the results use them, are path, filename, archive and data path. With
		/// only filename checked, the filename is searched. With both checked, the path and
		/// filename are joined with no separator. Otherwise the path is searched.
		/// </summary>
		private void p_Worker_DoWork(object sender, DoWorkEventArgs e)
		{
			var args = e.Argument as object[];
			bool searchPath = (bool)args[0];
			bool searchFilename = (bool)args[1];
			bool containsOnly = (bool)args[2];
			bool ordered = (bool)args[3];
			string[] searchTerms = (string[])args[4];
			List<SearchResult> results = new List<SearchResult>();
			int counter = 0;
			// Progress is sent after every 100 lines, not after each one.
			int reportVal = 100;

			using (var indexFile = File.OpenRead("indexed_files.txt"))
			using (var indexReader = new StreamReader(indexFile))
			{
				p_Worker.ReportProgress(0, indexReader.BaseStream.Length);
				while (!indexReader.EndOfStream)
				{
					// Checked before each line; a cancelled search returns without setting
					// e.Result.
					if (p_Worker.CancellationPending)
						return;
					string[] entry = indexReader.ReadLine().Split('\t');
					var searchArea = searchFilename ? entry[1] : entry[0];
					if (searchPath && searchFilename)
						searchArea = entry[0] + entry[1];
					SearchResult result = null;

					if (ordered)
						result = SearchOrdered(entry, searchArea, searchTerms);
					else
						result = SearchContains(entry, searchArea, searchTerms);

					if (result != null)
						results.Add(result);
					else
					{
						// Only when the first area fails is the data path column tried, with the
						// same mode, so one line adds at most one hit.
						searchArea = entry[3];
						if (ordered)
							result = SearchOrdered(entry, searchArea, searchTerms);
						else
							result = SearchContains(entry, searchArea, searchTerms);

						if (result != null)
							results.Add(result);
					}

					counter++;
					if (counter == reportVal)
					{
						// BaseStream.Position counts bytes the reader has already buffered, so the
						// bar can lead the lines actually matched.
						p_Worker.ReportProgress(1, indexReader.BaseStream.Position);
						counter = 0;
					}
				}
			}
			e.Result = results;
		}

		/// <summary>
		/// Returns false without opening a window when the installation path is blank or absent;
		/// otherwise returns true only if IndexingWindow's dialog result is true.
		/// </summary>
		private bool IndexArchives()
		{
			if (string.IsNullOrWhiteSpace(p_Parent.InstallationPath))
				return false;

			if (!Directory.Exists(p_Parent.InstallationPath))
				return false;

			var indexWindow = new IndexingWindow(p_Parent);
			return indexWindow.ShowDialog() == true;
		}

		private void bIndexFiles_Click(object sender, RoutedEventArgs e)
		{
			if (!this.IndexArchives())
				System.Windows.MessageBox.Show("Failed to index archives. Please make sure you have a valid installation path set in the settings.");
		}

		private void bSearch_Click(object sender, RoutedEventArgs e)
		{
			if (!File.Exists("indexed_files.txt"))
			{
				System.Windows.MessageBox.Show("You must first index the archives before they can be searched.");
				return;
			}

			this.Search();
		}

		private void Search()
		{
			// A search still running is left to finish; the click is ignored.
			if (this.p_Worker.IsBusy)
				return;
			bool searchPath = ckbSearchPath.IsChecked ?? false;
			bool searchFilename = ckbSearchFilename.IsChecked ?? false;
			bool containsOnly = ckbContainsOnly.IsChecked ?? false;
			bool ordered = ckbOrdered.IsChecked ?? false;
			// Splitting on '*' turns ab*cd into ab and cd; empty text gives one empty term, which
			// every line contains, starts with and ends with.
			var searchTerms = txtbSearchTerms.Text.Split('*');

			// p_Worker_DoWork reads these back by index, so the order must stay as it is.
			this.p_Worker.RunWorkerAsync(new object[] { searchPath, searchFilename, containsOnly, ordered, searchTerms });
		}

		/// <summary>
		/// Wildcard match: the first term must be a prefix, middle terms must appear in order, and
		/// the last term must end the rest. "ab*cd*ef" matches "abXcdYef". A single term must both
		/// start and end the text, so an exact name matches itself.
		/// </summary>
		private SearchResult SearchOrdered(string[] entry, string searchArea, string[] searchTerms)
		{
			if (!searchArea.StartsWith(searchTerms[0]))
				return null;
			// Later terms search only what follows the prefix.
			var searchText = searchArea.Substring(searchTerms[0].Length);
			for (int i = 1; i < searchTerms.Length - 1; i++)
			{
				var term = searchTerms[i];
				if (!searchText.Contains(term))
					return null;
				// Cutting past the first occurrence makes the next term start after this one.
				searchText = searchText.Substring(searchText.IndexOf(term) + term.Length);
			}
			// With several terms the suffix must end the remainder, so prefix and suffix cannot
			// share characters: ab*b fails on ab but matches abb.
			if (!(searchTerms.Length == 1 ? searchArea : searchText).EndsWith(searchTerms[searchTerms.Length - 1]))
				return null;
			return new SearchResult() { Path = entry[0], Filename = entry[1], Archive = entry[2], DataPath = entry[3] };
		}

		/// <summary>
		/// Every term must appear somewhere, in any order and possibly overlapping; DataPath is
		/// left unset for these hits.
		/// </summary>
		private SearchResult SearchContains(string[] entry, string searchArea, string[] searchTerms)
		{
			foreach (var term in searchTerms)
			{
				if (!searchArea.Contains(term))
					return null;
			}

			return new SearchResult() { Path = entry[0], Filename = entry[1], Archive = entry[2] };
		}

		private void mExtractFile_Click(object sender, RoutedEventArgs e)
		{
			// An extraction still running is left to finish; the click is ignored.
			if (lvSearchResults.SelectedItems.Count <= 0 || this.p_ExtractWorker.IsBusy)
				return;

			var extractionDir = !string.IsNullOrWhiteSpace(p_Parent.ExtractionPath) ? p_Parent.ExtractionPath : string.Empty;
			if (p_Parent.ShowExtractTo || string.IsNullOrWhiteSpace(p_Parent.ExtractionPath))
			{
				var diag = new FolderBrowserDialog();
				diag.Description = "Destination for extraction:";
				diag.SelectedPath = p_Parent.ExtractionPath;

				if (diag.ShowDialog() != DialogResult.OK)
					return;

				extractionDir = diag.SelectedPath;
			}

			// The selection is copied before the worker starts; matching results to archive
			// entries is done here on the UI thread.
			SearchResult[] selectedFiles = new SearchResult[lvSearchResults.SelectedItems.Count];
			lvSearchResults.SelectedItems.CopyTo(selectedFiles, 0);
			EArchiveFile[] eArchiveFiles = this.GetEArchiveFiles(selectedFiles);
			// Same argument layout as the extraction worker in OpenArchivePage. The count is that of
			// the files found, which may be fewer than the selected rows.
			this.p_ExtractWorker.RunWorkerAsync(new object[] { eArchiveFiles.Length, extractionDir + "\\", eArchiveFiles });
		}

		/// <summary>
		/// Reopens each result's archive and takes the first file with an equal Directory and
		/// Filename. A result with no equal path adds nothing.
		/// </summary>
		private EArchiveFile[] GetEArchiveFiles(SearchResult[] searchResults)
		{
			List<EArchiveFile> eFiles = new List<EArchiveFile>();
			foreach (var res in searchResults)
			{
				var archive = EARC.Open(res.Archive);
				foreach (var file in archive.Files)
				{
					if (file.Directory == res.Path && file.Filename == res.Filename)
					{
						eFiles.Add(file);
						break;
					}
				}
			}
			return eFiles.ToArray();
		}

		private void mOpenArchive_Click(object sender, RoutedEventArgs e)
		{
			// Only the first selected row is used; the menu item is disabled when nothing is
			// selected.
			var file = lvSearchResults.SelectedItems[0] as SearchResult;
			p_Parent.OpenArchive(file.Archive);
		}

		/// <summary>
		/// Both items are enabled only when there is a selection, and the header turns plural above
		/// one row.
		/// </summary>
		private void lvSearchResults_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
		{
			if (lvSearchResults.SelectedItems.Count <= 0)
			{
				mExtractFile.IsEnabled = false;
				mOpenArchive.IsEnabled = false;
			}
			else
			{
				mExtractFile.IsEnabled = true;
				mOpenArchive.IsEnabled = true;
			}

			if (lvSearchResults.SelectedItems.Count <= 1)
				mExtractFile.Header = "Extract file";
			else
				mExtractFile.Header = "Extract files";
		}
	}
}
