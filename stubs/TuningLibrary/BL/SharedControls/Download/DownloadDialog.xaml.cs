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
        private WebClient client;
        private bool finished;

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
                this.filePath = Path.Combine(this.folder, Path.GetFileName(fileName));
                this.InitializeComponent();
                this.Title = title;
                if (progressBrush != null)
                {
                    this.progressBar.Foreground = progressBrush;
                }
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
                this.client = new WebClient();
                this.client.DownloadProgressChanged += this.Client_DownloadProgressChanged;
                this.client.DownloadFileCompleted += this.Client_DownloadFileCompleted;
                this.client.DownloadFileAsync(new Uri(this.url), this.filePath);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured starting the download of " + this.url + ". Error: " + ex.ToString());
                this.Fail(ex, true);
            }
        }

        /// <summary>
        /// Shows the download progress.
        /// </summary>
        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                if (e.TotalBytesToReceive > 0)
                {
                    this.progressBar.IsIndeterminate = false;
                    this.progressBar.Value = e.ProgressPercentage;
                    this.statusTextBlock.Text = "Downloaded " + (e.BytesReceived / 1024) + " of " + (e.TotalBytesToReceive / 1024) + " KB (" + e.ProgressPercentage + "%)";
                }
                else
                {
                    this.progressBar.IsIndeterminate = true;
                    this.statusTextBlock.Text = "Downloaded " + (e.BytesReceived / 1024) + " KB";
                }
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
                if (e.Cancelled)
                {
                    DeleteFile(this.filePath);
                    return;
                }
                if (e.Error != null)
                {
                    TuningFactory.LogError("An error occured downloading " + this.url + ". Error: " + e.Error.ToString());
                    this.Fail(e.Error, true);
                    return;
                }
                this.progressBar.IsIndeterminate = false;
                this.progressBar.Value = 100;
                if (this.filePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    this.statusTextBlock.Text = "Unpacking " + Path.GetFileName(this.filePath) + "...";
                    ExtractZip(this.filePath, this.folder);
                    File.Delete(this.filePath);
                }
                this.Finish(true);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured unpacking " + this.filePath + ". Error: " + ex.ToString());
                this.Fail(ex, false);
            }
        }

        /// <summary>
        /// Unpacks every entry of a zip file into a folder, overwriting existing files. A file
        /// that cannot be overwritten because it is in use (a loaded DLL, for instance) is left
        /// alone when its content is the same, or else renamed to *.old first.
        /// </summary>
        /// <param name="zipPath">The zip file.</param>
        /// <param name="targetFolder">The folder to unpack into.</param>
        private static void ExtractZip(string zipPath, string targetFolder)
        {
            try
            {
                string root = Path.GetFullPath(targetFolder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("The zip entry '" + entry.FullName + "' points outside the folder " + root + ".");
                        }
                        if (entry.Name.Length == 0)
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        try
                        {
                            entry.ExtractToFile(target, true);
                        }
                        catch (IOException)
                        {
                            if (!File.Exists(target))
                            {
                                throw;
                            }
                            if (SameContent(entry, target))
                            {
                                continue;
                            }
                            string oldPath = target + ".old";
                            if (File.Exists(oldPath))
                            {
                                File.Delete(oldPath);
                            }
                            File.Move(target, oldPath);
                            entry.ExtractToFile(target, true);
                        }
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
        /// Tells whether a zip entry holds exactly the bytes of an existing file.
        /// </summary>
        /// <param name="entry">The zip entry.</param>
        /// <param name="path">The existing file.</param>
        /// <returns>True when both have the same length and bytes.</returns>
        private static bool SameContent(ZipArchiveEntry entry, string path)
        {
            try
            {
                if (new FileInfo(path).Length != entry.Length)
                {
                    return false;
                }
                using (Stream a = entry.Open())
                using (Stream b = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    byte[] bufferA = new byte[81920];
                    byte[] bufferB = new byte[81920];
                    while (true)
                    {
                        int readA = ReadFully(a, bufferA);
                        int readB = ReadFully(b, bufferB);
                        if (readA != readB)
                        {
                            return false;
                        }
                        if (readA == 0)
                        {
                            return true;
                        }
                        for (int i = 0; i < readA; i++)
                        {
                            if (bufferA[i] != bufferB[i])
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured comparing " + path + " with the zip entry. Error: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reads until the buffer is full or the stream ends.
        /// </summary>
        /// <param name="stream">The stream to read.</param>
        /// <param name="buffer">The buffer to fill.</param>
        /// <returns>The number of bytes read; less than the buffer only at the end.</returns>
        private static int ReadFully(Stream stream, byte[] buffer)
        {
            try
            {
                int total = 0;
                int read;
                while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
                {
                    total += read;
                }
                return total;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reading a stream. Error: " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Shows the error and closes with DialogResult false.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <param name="deleteDownload">True to delete the (partly) downloaded file.</param>
        private void Fail(Exception error, bool deleteDownload)
        {
            try
            {
                if (deleteDownload)
                {
                    DeleteFile(this.filePath);
                }
                MessageBox.Show(this, "The download of " + this.url + " failed. Error: " + error.Message, "Download failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reporting a failed download. Error: " + ex.ToString());
            }
            finally
            {
                this.Finish(false);
            }
        }

        /// <summary>
        /// Closes the dialog with the given result.
        /// </summary>
        /// <param name="result">The DialogResult.</param>
        private void Finish(bool result)
        {
            try
            {
                this.finished = true;
                this.DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                // Not shown with ShowDialog: there is no DialogResult, so just close.
                this.Close();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured closing the download dialog. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Cancels a running download when the user closes the dialog.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                if (!this.finished && this.client != null && this.client.IsBusy)
                {
                    this.client.CancelAsync();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured cancelling the download. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Deletes a file when it exists.
        /// </summary>
        /// <param name="path">The file.</param>
        private static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured deleting " + path + ". Error: " + ex.ToString());
            }
        }
    }
}
