using System;
using System.Windows;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;

namespace DeviceManager.WPF.Controls.Serailise
{
    /// <summary>
    /// The serialise window: shows the connected device's serial number and asks for the batch
    /// number and the board serial number before the main window serialises the device.
    /// </summary>
    public partial class Serialise : Window
    {
        /// <summary>
        /// Starts the serialisation in the main window with the batch number and board serial number.
        /// </summary>
        private readonly Action<string, string> startSerialise;

        /// <summary>
        /// Tells the main window that this window was closed.
        /// </summary>
        private readonly Action closeCallback;

        /// <summary>
        /// Creates the serialise window.
        /// </summary>
        /// <param name="startSerialise">Called with the batch number and the board serial number.</param>
        /// <param name="closeCallback">Called when the window closes.</param>
        /// <param name="productInfo">The connected device's product information.</param>
        public Serialise(Action<string, string> startSerialise, Action closeCallback, ProductV4 productInfo)
        {
            InitializeComponent();
            try
            {
                this.startSerialise = startSerialise;
                this.closeCallback = closeCallback;

                // Built as the main window builds it: slots 3 to 0, each padded to three digits.
                this.serialNumberTextBox.Text = productInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + productInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + productInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + productInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');

                this.batchNumberTextBox.Text = ConfigurationMethods.RetrieveSettings("LastUsedBatchNumber", TypeCode.String);
                this.boardSerialNumberTextBox.Text = ConfigurationMethods.RetrieveSettings("LastUsedBoardNumber", TypeCode.String);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured creating the serialise window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Checks both boxes are filled in, remembers them, hides the window and starts the
        /// serialisation. The main window shows the window again when it is refused.
        /// </summary>
        /// <param name="sender">The Serialise button.</param>
        /// <param name="e">The event arguments.</param>
        private void SerialiseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string batchNo = this.batchNumberTextBox.Text.Trim();
                string boardSerialNumber = this.boardSerialNumberTextBox.Text.Trim();

                if (batchNo.Length == 0)
                {
                    MessageBox.Show(this, "Please enter the batch number.", "Batch Number", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.batchNumberTextBox.Focus();
                    return;
                }
                if (boardSerialNumber.Length == 0)
                {
                    MessageBox.Show(this, "Please enter the board serial number.", "Board Serial Number", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.boardSerialNumberTextBox.Focus();
                    return;
                }

                ConfigurationMethods.SaveSettings("LastUsedBatchNumber", batchNo);
                ConfigurationMethods.SaveSettings("LastUsedBoardNumber", boardSerialNumber);

                this.Hide();
                this.startSerialise(batchNo, boardSerialNumber);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the serialise button click event. Error: " + ex.ToString());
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
                TuningFactory.LogError("An error occured during the serialise window closed event. Error: " + ex.ToString());
            }
        }
    }
}
