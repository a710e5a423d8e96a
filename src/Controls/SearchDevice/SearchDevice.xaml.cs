using System;
using System.Threading.Tasks;
using System.Windows;
using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;

namespace DeviceManager.WPF.Controls.SearchDevice
{
    /// <summary>
    /// Looks a device up on the portal by its serial number and shows its portal record.
    /// </summary>
    public partial class SearchDevice : Window
    {
        /// <summary>
        /// Tells the main window that this window was closed.
        /// </summary>
        private readonly Action closeCallback;

        /// <summary>
        /// Creates the search device window. The caller sets Owner to the main window before showing it.
        /// </summary>
        /// <param name="closeCallback">Called when the window closes.</param>
        public SearchDevice(Action closeCallback)
        {
            InitializeComponent();
            try
            {
                this.closeCallback = closeCallback;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured creating the search device window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Looks the serial number up on the portal (any hardware release), away from the UI thread,
        /// and shows the record or a message that none was found.
        /// </summary>
        /// <param name="sender">The Search button.</param>
        /// <param name="e">The event arguments.</param>
        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.detailsGrid.Visibility = Visibility.Collapsed;
                string serialNumber = this.serialNumberTextBox.Text.Trim();
                if (serialNumber.Length == 0)
                {
                    this.messageTextBlock.Text = "Please enter a serial number.";
                    return;
                }

                string portalUrl = ((MainWindow)this.Owner).PortalWCFUrl;

                this.messageTextBlock.Text = "Searching...";
                this.searchButton.IsEnabled = false;
                Device device = await Task.Run(() => SharedDeviceMethods.GetPortalDetails(portalUrl, serialNumber, true, 0, false));
                this.searchButton.IsEnabled = true;

                if (device == null)
                {
                    this.messageTextBlock.Text = "No device with serial number " + serialNumber + " was found (or the portal cannot be reached).";
                    return;
                }

                this.messageTextBlock.Text = "";
                this.serialNoTextBox.Text = device.SerialNo;
                this.customerCodeTextBox.Text = device.CustomerCode.ToString();
                this.hardwareClassTextBox.Text = device.HardwareClassTypeID.ToString();
                this.hardwareReleaseTextBox.Text = device.HardwareReleaseTypeID.ToString();
                this.firmwareTypeLockedTextBox.Text = device.FirmwareTypeLocked.ToString();
                this.firmwareNumberLockedTextBox.Text = device.FirmwareNumberLocked.ToString();
                this.blacklistedTextBox.Text = device.Blacklisted ? "Yes" : "No";
                this.classifiedTextBox.Text = device.Classified ? "Yes" : "No";
                this.testOneTextBox.Text = device.TestOneCompleted ? "Yes" : "No";
                this.testTwoTextBox.Text = device.TestTwoCompleted ? "Yes" : "No";
                this.detailsGrid.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the search device button click event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Tells the main window the window is gone.
        /// </summary>
        /// <param name="sender">This window.</param>
        /// <param name="e">The event arguments.</param>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                this.closeCallback();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the search device window closed event. Error: " + ex.ToString());
            }
        }
    }
}
