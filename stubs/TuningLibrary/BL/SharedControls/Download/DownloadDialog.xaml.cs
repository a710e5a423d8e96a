// Stand-in written for the device manager: replaces the maker's TuningLibrary (not available).
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows;
using System.Windows.Media;
using TuningLibrary.BL.Factories.Tuning;

namespace TuningLibrary.BL.SharedControls.Download
{
    /// <summary>
    /// Downloads one file into the program's folder, showing progress. A .zip file is unpacked
    /// into that folder (existing files are overwritten) and then deleted. DialogResult is true
    /// on success and false on failure.
    /// </summary>
    public partial class DownloadDialog : Window
    {
        private readonly string url;
        private readonly string folder;
        private readonly string filePath;

        /// <summary>
        /// Creates the dialog; the download starts when the dialog is loaded.
        /// </summary>
        /// <param name="url">The address of the file to download.</param>
        /// <param name="fileName">The name the file is saved under in the program's folder.</param>
        /// <param name="context">Not used by this program (always null).</param>
        /// <param name="title">The window title.</param>
        /// <param name="progressBrush">The colour of the progress bar.</param>
        public DownloadDialog(string url, string fileName, object context, string title, SolidColorBrush progressBrush)
        {
            try
            {
                this.url = url;
                this.folder = AppDomain.CurrentDomain.BaseDirectory;
                this.filePath = Path.Combine(this.folder, fileName);
                this.InitializeComponent();
                this.Title = title;
                this.progressBar.Foreground = progressBrush;
                this.statusTextBlock.Text = "Downloading " + fileName + "...";
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the download dialog. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Starts the download.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                WebClient client = new WebClient();
                client.DownloadProgressChanged += this.Client_DownloadProgressChanged;
                client.DownloadFileCompleted += this.Client_DownloadFileCompleted;
                client.DownloadFileAsync(new Uri(this.url), this.filePath);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured starting the download of " + this.url + ". Error: " + ex.ToString());
                this.Fail(ex);
            }
        }

        /// <summary>
        /// Shows the download progress.
        /// </summary>
        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                this.progressBar.Value = e.ProgressPercentage;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured showing the download progress. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Unpacks a downloaded .zip into the program's folder, deletes it and closes with
        /// DialogResult true; on an error shows it and closes with DialogResult false.
        /// </summary>
        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    throw e.Error;
                }
                if (this.filePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    this.statusTextBlock.Text = "Unpacking...";
                    ExtractZip(this.filePath, this.folder);
                    File.Delete(this.filePath);
                }
                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured downloading " + this.url + ". Error: " + ex.ToString());
                this.Fail(ex);
            }
        }

        /// <summary>
        /// Unpacks every entry of a zip file into a folder, overwriting existing files.
        /// </summary>
        /// <param name="zipPath">The zip file.</param>
        /// <param name="targetFolder">The folder to unpack into.</param>
        private static void ExtractZip(string zipPath, string targetFolder)
        {
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.Combine(targetFolder, entry.FullName);
                        if (entry.Name.Length == 0)
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured extracting " + zipPath + ". Error: " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Shows the error and closes with DialogResult false.
        /// </summary>
        /// <param name="error">The error.</param>
        private void Fail(Exception error)
        {
            try
            {
                MessageBox.Show(this, "The download of " + this.url + " failed. Error: " + error.Message, "Download failed", MessageBoxButton.OK, MessageBoxImage.Error);
                this.DialogResult = false;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reporting a failed download. Error: " + ex.ToString());
            }
        }
    }
}
