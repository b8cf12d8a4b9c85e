/*
 * Builds a text index of the entries inside the .earc archives under the main window's
 * installation path, using a BackgroundWorker. DoWork first walks the folder tree, then rewrites
 * indexed_files.txt with one tab-separated line per entry. Each progress report carries a stage
 * code in UserState and reuses ProgressPercentage as a count, which ProgressChanged turns into
 * status text and bar steps. Cancel, or closing the window, raises a request that the work checks
 * between directories, archives and entries.
 */
using earc2;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ffxvScout.Windows
{
    /// <summary>
    /// Interaction logic for IndexingWindow.xaml
    /// </summary>
    public partial class IndexingWindow : Window
    {
        private MainWindow p_Parent;
        private BackgroundWorker p_Worker;
        /// <summary>
        /// Set on the worker thread when it stops early on a cancel request. The completion handler
        /// reads it to keep the window open instead of reporting success.
        /// </summary>
        private bool p_WorkerCancelled;

        public IndexingWindow()
        {
            InitializeComponent();
            InitializeBackgroundWorker();
        }

        public IndexingWindow(MainWindow parent)
        {
            InitializeComponent();
            p_Parent = parent;
            InitializeBackgroundWorker();
        }

        private void InitializeBackgroundWorker()
        {
            p_Worker = new BackgroundWorker();
            p_Worker.DoWork += p_Worker_DoWork;
            p_Worker.ProgressChanged += p_Worker_ProgressChanged;
            p_Worker.RunWorkerCompleted += p_Worker_RunWorkerCompleted;
            p_Worker.WorkerReportsProgress = true;
            p_Worker.WorkerSupportsCancellation = true;
        }

        private void p_Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Setting DialogResult closes the window, so it closes by itself only on a finished
            // run, or as a failure when the work threw.
            if (e.Error != null)
            {
                MessageBox.Show("Unable to index the archives.\n\n" + e.Error.Message, "Error Indexing Archives", MessageBoxButton.OK, MessageBoxImage.Error);
                DialogResult = false;
            }
            else if (!p_WorkerCancelled)
                DialogResult = true;
        }

        private void p_Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            object[] data = e.UserState as object[];

            // Stage 0: ProgressPercentage holds the number of archives found so far during the
            // folder walk, not a percentage.
            if ((int)data[0] == 0)
            {
                txtStatus.Text = "Searching for archives ... (" + e.ProgressPercentage + " found)";
            }
            else if ((int)data[0] == 1)
            {
                // Stage 1: the count is the total number of archives. For example, 40 archives
                // gives Maximum 40.
                pbStatus.IsIndeterminate = false;
                pbStatus.Maximum = e.ProgressPercentage;
                pbStatus.Value = 0;

                txtStatus.Text = "Indexing archive 1 of " + e.ProgressPercentage + "...";
            }
            else if ((int)data[0] == 2)
            {
                // Stage 2: one archive is finished. After the first of 40, the bar is at 1 and the
                // text reads archive 2 of 40.
                pbStatus.Value += 1;
                txtStatus.Text = "Indexing archive " + (pbStatus.Value + 1) + " of " + pbStatus.Maximum + "...";
            }
        }

        private void p_Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            List<string> files = CheckDirectory(p_Parent.InstallationPath);
            // A cancel during the folder walk stops before the index file is created, so any
            // earlier indexed_files.txt is left untouched.
            if (p_Worker.CancellationPending)
            {
                p_WorkerCancelled = true;
                return;
            }
            p_Worker.ReportProgress(files.Count, new object[] { 1 });
            // File.Create truncates an existing index, so a run that is cancelled or fails partway
            // leaves only the rows written so far.
            using (Stream fileIndex = File.Create("indexed_files.txt"))
            {
                using (StreamWriter writer = new StreamWriter(fileIndex))
                {
                    foreach (string earc in files)
                    {
                        if (p_Worker.CancellationPending)
                        {
                            p_WorkerCancelled = true;
                            break;
                        }
                        EArchive archive = EARC.Open(earc);

                        foreach (EArchiveFile file in archive.Files)
                        {
                            if (p_Worker.CancellationPending)
                            {
                                // Also marks the run cancelled when this is the last archive, where
                                // no outer check follows.
                                p_WorkerCancelled = true;
                                break;
                            }
                            // Row format: directory, filename, archive path and data path,
                            // separated by tabs.
                            writer.Write(file.Directory);
                            writer.Write("\t");
                            writer.Write(file.Filename);
                            writer.Write("\t");
                            writer.Write(earc);
                            writer.Write("\t");
                            writer.Write(file.DataPath);
                            writer.WriteLine();
                        }
                        // Reported after each archive, including one whose entry loop was cut
                        // short by a cancel.
                        p_Worker.ReportProgress(0, new object[] { 2 });
                    }
                }

            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (p_Worker == null)
                InitializeBackgroundWorker();

            txtStatus.Text = "Searching for archives...";
            pbStatus.IsIndeterminate = true;

            p_Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Searches depth-first: subfolders are searched before the folder's own .earc files are
        /// added, and the running total is reported after each subfolder. On cancel it stops
        /// visiting subfolders but still returns what it has, and each enclosing call stops at its
        /// next subfolder.
        /// </summary>
        private List<string> CheckDirectory(string path)
        {
            string[] dirs = Directory.GetDirectories(path);
            List<string> earcs = new List<string>();

            foreach (string dir in dirs)
            {
                if (p_Worker.CancellationPending)
                {
                    p_WorkerCancelled = true;
                    break;
                }
                earcs.AddRange(CheckDirectory(dir));
                p_Worker.ReportProgress(earcs.Count, new object[] { 0 });
            }
            earcs.AddRange(Directory.GetFiles(path, "*.earc"));

            return earcs;
        }

        private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            if (p_Worker.IsBusy)
                p_Worker.CancelAsync();
        }

        /// <summary>
        /// Only requests cancellation; the window closes without waiting for the worker to stop.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (p_Worker != null && p_Worker.IsBusy)
                p_Worker.CancelAsync();
        }
    }
}
