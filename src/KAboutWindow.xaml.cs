/*
 * About window that shows the installed version and offers a manual update. The version is read
 * through MainWindow from the uninstall registry data. The Update button asks MainWindow whether a
 * newer build is published. It then downloads the installer archive through UpdaterWindow and, if
 * the user agrees, starts the installer and shuts the application down. On every other path that
 * does not return early, a dock patch upgrade may follow, and a successful upgrade restarts the
 * program. The window is hidden rather than closed, and Alt+F4 is swallowed.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Windows.Interop;
using System.IO;
using System.Xml.XPath;

using WDK.NET;

using Microsoft.Win32;
using System.Xml.Serialization;
using System.Windows.Threading;

namespace ObdeDor
{
    /// <summary>
    /// Interaction logic for KAboutWindow.xaml
    /// </summary>
    public partial class KAboutWindow : Window
    {
        public KAboutWindow()
        {
            InitializeComponent();

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Visibility.Hidden keeps the button's layout space while hiding it whenever manual
            // upgrade is off.
            if ( EnvironmentHelper.CanManualUpgrade == false )
            {
                this.Update_button.Visibility = Visibility.Hidden;
            }
        }

        public string Version
        {
            get
            {
                Version ver = MainWindow.GetVersionFromUninstallReg();
                if ( ver == null )
                {
                    return "0.0.0";
                }
                string str_ver = ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString();
                return str_ver;
            }
            // The setter discards any value, and each read of the getter queries the registry
            // again.
            private set { }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Update_button_Click(object sender, RoutedEventArgs e)
        {
            string title = (string)Application.Current.FindResource("str_UPDATE");
            bool succeed = false;
            bool withDockPatchUpdate = true;

            try
            {
                Version newVersion;
                // Returns true when a newer version is published, and also reports whether a dock
                // patch update should follow. A network failure and an unparsable version file are
                // both caught below. Each shows the same "network unavailable" message and ends
                // the handler without trying the patch.
                succeed = MainWindow.Check_update_core(out newVersion, out withDockPatchUpdate);
            }
            catch (System.Net.WebException ex)
            {
                Console.WriteLine(ex.Message);
                KMessageBox.Show(this, (string)Application.Current.FindResource("str_NETWORK_RESOURCE_UNAVAILABLE_PLEASE_TRY_AGAIN_LATER"), "", MessageBoxButton.OK);
                return;
            }
            // What the version file holds is no version.
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                Console.WriteLine(ex.Message);
                KMessageBox.Show(this, (string)Application.Current.FindResource("str_NETWORK_RESOURCE_UNAVAILABLE_PLEASE_TRY_AGAIN_LATER"), "", MessageBoxButton.OK);
                return;
            }

            if (succeed)
            {
                // The archive is downloaded only if the user accepts; on Cancel, control falls
                // through to the patch check.
                if (KMessageBox.Show(this, (string)Application.Current.FindResource("str_A_NEWER_VERSION_IS_NOW_AVAILABLE_WOULD_YOU_LIKE_TO_DOWNLOAD_THE_NEW_VERSION"), title, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                    // This fixed path under Program Files (x86) is passed to DownloadFromZip as
                    // the destination, and the same path is started below.
                    string path = programFilesX86 + @"\Kensington\DockWorks\DockWorksInstaller.exe";

                    var updaterResult = UpdaterWindow.DownloadFromZip(this, EnvironmentHelper.MelvebexWorksUri(), path);

                    // A result other than Success or Failed shows nothing, and control goes on to
                    // the patch check.
                    if (updaterResult == UpdaterDownladResult.Success)
                    {
                        if (KMessageBox.Show(this, (string)Application.Current.FindResource("str_DO_YOU_WANT_TO_INSTALL_THE_NEW_VERSION_OF_MELVEBEXWORKS"), "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            // If the file is missing after a successful download, nothing is shown
                            // and control reaches the patch check.
                            if (File.Exists(path))
                            {
                                using ( var installProcess = new System.Diagnostics.Process() )
                                {
                                    // Once the installer runs, the program ends, with no patch or
                                    // restart of its own.
                                    try
                                    {
                                        installProcess.StartInfo.FileName = path;
                                        installProcess.Start();
                                        // Close only releases this Process object's resources; the
                                        // installer keeps running after the shutdown.
                                        installProcess.Close();
                                        Application.Current.Shutdown();
                                        return;
                                    }
                                    catch ( Exception ex)
                                    {
                                        System.Console.WriteLine(ex.Message);
                                        // A failed start is reported with the exception text, and
                                        // control continues to the patch check.
                                        KMessageBox.Show(this, ex.Message, title, MessageBoxButton.OK);
                                    }
                                }                                
                            }
                        }
                    }
                    else if (updaterResult == UpdaterDownladResult.Failed)
                    {
                        KMessageBox.Show(this, (string)Application.Current.FindResource("str_NETWORK_RESOURCE_UNAVAILABLE_PLEASE_TRY_AGAIN_LATER"), "", MessageBoxButton.OK);
                    }
                }
            }
            else
            {
                KMessageBox.Show(this, (string)Application.Current.FindResource("str_NO_UPDATE_AVAIABLE"), title, MessageBoxButton.OK);
            }

            // Reached after every path that did not return, including "no update" and a declined
            // download. The patch runs only when the check asked for it, and a true result
            // restarts the program.
            if ( withDockPatchUpdate && MainWindow.UpgradePatch() )
            {
                MainWindow.RestartMyself();
            }           
        }

        /// <summary>
        /// Hides instead of closing, because a closed WPF window cannot be shown again.
        /// </summary>
        private void AboutWindowHide_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("AboutWindowHide_Click() is clicked!!");
            this.Hide();
        }
        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            // Marking Alt+F4 as handled stops the system close, so the window is dismissed through
            // its hide button.
            if (e.Key == Key.System && e.SystemKey == Key.F4)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Starts the installer at the fixed path with no version check or download, and shuts the
        /// application down only if the start does not throw.
        /// </summary>
        private void Test_Click(object sender, RoutedEventArgs e)
        {            
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string path = programFilesX86 + @"\Kensington\DockWorks\DockWorksInstaller.exe";
            using ( var installProcess = new System.Diagnostics.Process() )
            {
                try
                {
                    installProcess.StartInfo.FileName = path;
                    installProcess.Start();
                    installProcess.Close();
                    Application.Current.Shutdown();
                }
                catch ( Exception ex )
                {
                    System.Console.WriteLine(ex.Message);
                    KMessageBox.Show(this, ex.Message, "", MessageBoxButton.OK);
                }
            }           
        }
    }
}
