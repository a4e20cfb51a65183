using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace ObdeDor
{
    public enum UpdaterDownladResult
    {
        Success,
        Failed,
    }

    /// <summary>
    /// Shows the download of the installer's zip with a progress bar, then unpacks the installer.
    /// </summary>
    internal class UpdaterWindow : Window
    {
        private readonly ProgressBar _progressBar = new ProgressBar { Width = 300, Height = 20, Margin = new Thickness(20) };
        private readonly WebClient _webClient = new WebClient();
        private readonly string _zipPath = Path.Combine(Path.GetTempPath(), "installDockWorks.zip");
        private readonly string _installerPath;
        private UpdaterDownladResult _result = UpdaterDownladResult.Failed;

        private UpdaterWindow(string zipUri, string installerPath)
        {
            _installerPath = installerPath;
            Title = (string)Application.Current.FindResource("str_UPDATE");
            Content = _progressBar;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _webClient.DownloadProgressChanged += (sender, e) => _progressBar.Value = e.ProgressPercentage;
            _webClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
            Loaded += (sender, e) => _webClient.DownloadFileAsync(new Uri(zipUri), _zipPath);
            Closing += (sender, e) => _webClient.CancelAsync();
        }

        /// <summary>
        /// Downloads the zip at zipUri and unpacks its entry named like installerPath's file to
        /// installerPath.
        /// </summary>
        public static UpdaterDownladResult DownloadFromZip(Window owner, string zipUri, string installerPath)
        {
            var window = new UpdaterWindow(zipUri, installerPath) { Owner = owner };
            window.ShowDialog();
            return window._result;
        }

        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error == null && !e.Cancelled)
                {
                    using (ZipArchive zip = ZipFile.OpenRead(_zipPath))
                    {
                        string name = Path.GetFileName(_installerPath);
                        ZipArchiveEntry entry = zip.Entries.First(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                        Directory.CreateDirectory(Path.GetDirectoryName(_installerPath));
                        entry.ExtractToFile(_installerPath, true);
                    }
                    _result = UpdaterDownladResult.Success;
                }
                else if (e.Error != null)
                {
                    Debug.w("{0}", e.Error.ToString());
                }
            }
            catch (Exception ex)
            {
                Debug.w("{0}", ex.ToString());
            }
            Close();
        }
    }
}
