/*
 * Dialog that lists archive entries sorted by path and returns the one the user picks through
 * SelectedFile, with DialogResult set to true.
 */
using earc2;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace ffxvScout.Windows
{
    /// <summary>
    /// Interaction logic for CloneMetaDataWindow.xaml
    /// </summary>
    public partial class CloneMetaDataWindow : Window
    {
        private EArchiveFile p_SelectedFile;

        public EArchiveFile SelectedFile { get { return p_SelectedFile; } }

        private List<EArchiveFile> p_Files;

        public CloneMetaDataWindow()
        {
            InitializeComponent();
        }

        public CloneMetaDataWindow(List<EArchiveFile> files)
        {
            InitializeComponent();

            p_Files = files;
            // Sorts the caller's list in place, so the caller sees the new order too; Path is
            // compared with culture-aware string comparison.
            p_Files.Sort((x, y) => x.Path.CompareTo(y.Path));
            lvFiles.ItemsSource = p_Files;
        }

        private void bSelect_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected the dialog stays open; with several selected, only the first
            // is returned.
            if (lvFiles.SelectedItems.Count > 0)
            {
                p_SelectedFile = lvFiles.SelectedItems[0] as EArchiveFile;
                this.DialogResult = true;
            }
        }
    }
}
