// Stand-in written for the device manager: replaces the maker's TuningLibrary (not available).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;

namespace TuningLibrary.BL.SharedControls.FirmwareSelection
{
    /// <summary>
    /// Lists the firmware files the download server holds for one hardware release and hands
    /// the chosen file's URL to the download callback. Closing the window calls the close callback.
    /// </summary>
    public partial class FirmwareSelection : Window
    {
        private const string FirmwareFolderUrl = "http://alvivo.example/firmware/";

        private readonly Action<string> download;
        private readonly Action close;
        private readonly string folderUrl;

        /// <summary>
        /// Creates the window; the listing is read when the window is loaded.
        /// </summary>
        /// <param name="hardwareReleaseTypeID">The hardware release whose firmware folder is listed.</param>
        /// <param name="download">Called with the chosen file's full URL.</param>
        /// <param name="firmwareTypeLocked">The device's firmware type lock (kept for the caller; the server listing does not say which lock a file needs, so it is not used).</param>
        /// <param name="firmwareNumberLocked">The device's firmware number lock (kept for the caller; the server listing does not say which lock a file needs, so it is not used).</param>
        /// <param name="close">Called when the window closes.</param>
        public FirmwareSelection(int hardwareReleaseTypeID, Action<string> download, int firmwareTypeLocked, int firmwareNumberLocked, Action close)
        {
            try
            {
                this.download = download;
                this.close = close;
                this.folderUrl = FirmwareFolderUrl + hardwareReleaseTypeID + "/";
                this.InitializeComponent();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the firmware selection window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Reads the folder listing and shows the files (not folders) in the list.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                List<string> names = SharedDeviceMethods.ListDirectoryFolders(this.folderUrl) ?? new List<string>();
                List<string> files = names.Where(name => !name.EndsWith("/")).ToList();
                this.firmwareListBox.ItemsSource = files;
                this.downloadButton.IsEnabled = files.Count > 0;
                this.statusTextBlock.Text = files.Count > 0
                    ? "Select the firmware file to download:"
                    : "No firmware files are available for this hardware release, or the download server could not be reached.";
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured listing the firmware files. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Passes the selected file's full URL to the download callback and closes the window.
        /// </summary>
        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string name = this.firmwareListBox.SelectedItem as string;
                if (name == null)
                {
                    MessageBox.Show(this, "Please select a firmware file first.", "No firmware selected", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                this.download(this.folderUrl + Uri.EscapeDataString(name));
                this.Close();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured selecting the firmware file. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Closes the window without a download.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured closing the firmware selection window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Calls the close callback when the window has closed.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                this.close();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured closing the firmware selection window. Error: " + ex.ToString());
            }
        }
    }
}
