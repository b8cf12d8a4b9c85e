/*
 * Runs the main window. It loads name=value settings from settings.txt into three public
 * properties, builds one instance of each of four pages and shows them in the fContent frame. A
 * menu of TextBlocks drives navigation: each item's Tag picks a page, and the page changes only
 * when the mouse button is pressed and released over the same item. Each page receives this
 * window, and OpenArchive lets other code jump to the open-archive page and hand it a path.
 */
using ffxvScout.Pages;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ffxvScout
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Installation folder read from the installPath setting; the indexing window walks it for
        /// .earc files. It stays empty until a setting supplies it.
        /// </summary>
        private string p_InstallationPath = string.Empty;

        public string InstallationPath
        {
            get { return p_InstallationPath; }
            set { p_InstallationPath = value; }
        }

        private string p_ExtractionPath = string.Empty;

        public string ExtractionPath
        {
            get { return p_ExtractionPath; }
            set { p_ExtractionPath = value; }
        }

        private bool p_ShowExtractTo = false;

        public bool ShowExtractTo
        {
            get { return p_ShowExtractTo; }
            set { p_ShowExtractTo = value; }
        }

        private int p_CurrentPage = 0;
        /// <summary>
        /// Number of the menu item last pressed, using the same 0 to 3 numbering as Menu_MouseUp.
        /// It is -1 until the first press and is not reset after a release.
        /// </summary>
        private int p_MouseDownTarget = -1;

        /// <summary>
        /// Each page is built once and reused, so returning to a page shows the same instance with
        /// whatever state it kept.
        /// </summary>
        private Page p_OpenArchive;
        private Page p_SearchPage;
        private Page p_SettingsPage;
        private Page p_CreateArchive;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Settings are read before the pages are built, so the paths are already set when each
            // page receives this window.
            LoadSettings();

            p_OpenArchive = new OpenArchivePage(this);
            p_SearchPage = new SearchPage(this);
            p_SettingsPage = new SettingsPage(this);
            p_CreateArchive = new CreateArchivePage(this);

            fContent.Navigate(p_OpenArchive);
        }

        private void Menu_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as TextBlock).Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 120, 220));
        }

        private void Menu_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as TextBlock).Foreground = new SolidColorBrush(Colors.Black);
        }

        private void Menu_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The Tag text picks the page: Search is 1, Create Archive is 2, Settings is 3, and
            // any other tag, including the open-archive item, is 0.
            string newPage = (sender as TextBlock).Tag.ToString();
            int mouseTarget = 0;
            if (newPage == "Search")
                mouseTarget = 1;
            else if (newPage == "Create Archive")
                mouseTarget = 2;
            else if (newPage == "Settings")
                mouseTarget = 3;

            p_MouseDownTarget = mouseTarget;
        }

        private void Menu_MouseUp(object sender, MouseButtonEventArgs e)
        {
            string newPage = (sender as TextBlock).Tag.ToString();
            int mouseTarget = 0;
            if (newPage == "Search")
                mouseTarget = 1;
            else if (newPage == "Create Archive")
                mouseTarget = 2;
            else if (newPage == "Settings")
                mouseTarget = 3;

            // Pressing Search (1) and releasing over Settings (3) does nothing.
            if (mouseTarget != p_MouseDownTarget)
                return;

            if (mouseTarget == 0)
            {
                p_CurrentPage = mouseTarget;
                fContent.Navigate(p_OpenArchive);
            }
            else if (mouseTarget == 1)
            {
                p_CurrentPage = mouseTarget;
                fContent.Navigate(p_SearchPage);
            }
            else if (mouseTarget == 2)
            {
                p_CurrentPage = mouseTarget;
                fContent.Navigate(p_CreateArchive);
            }
            else if (mouseTarget == 3)
            {
                p_CurrentPage = mouseTarget;
                fContent.Navigate(p_SettingsPage);
            }
        }

        /// <summary>
        /// Reads settings.txt from the current working directory, one name=value pair per line.
        /// Unknown names are skipped, and a missing file leaves the defaults.
        /// </summary>
        private void LoadSettings()
        {
            if (File.Exists("settings.txt"))
            {
                using (Stream settings = File.OpenRead("settings.txt"))
                {
                    using (StreamReader reader = new StreamReader(settings))
                    {
                        while (!reader.EndOfStream)
                        {
                            string[] settingText = reader.ReadLine().Split('=');
                            // A line without exactly one '=', such as a blank line or a path
                            // containing '=', ends loading, so settings on later lines are not
                            // applied.
                            if (settingText.Length != 2)
                                return;
                            if (settingText[0] == "installPath")
                            {
                                InstallationPath = settingText[1];
                            }
                            else if (settingText[0] == "extractPath")
                            {
                                ExtractionPath = settingText[1];
                            }
                            else if (settingText[0] == "showExtractTo")
                            {
                                if (bool.TryParse(settingText[1], out bool showExtractTo))
                                    ShowExtractTo = showExtractTo;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Relies on Window_Loaded having created the pages.
        /// </summary>
        public void OpenArchive(string path)
        {
            p_CurrentPage = 0;
            fContent.Navigate(p_OpenArchive);
            (p_OpenArchive as OpenArchivePage).OpenPassedArchive(path);
        }
    }
}
