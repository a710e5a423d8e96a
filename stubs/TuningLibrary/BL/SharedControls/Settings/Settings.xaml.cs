// Stand-in written for the device manager: replaces the maker's TuningLibrary (not available).
using System;
using System.Windows;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;

namespace TuningLibrary.BL.SharedControls.Settings
{
    /// <summary>
    /// Edits the settings the device manager applies at once: LoadingIndicatorColor ("R,G,B"),
    /// BluetoothDevice ("True"/"False") and BluetoothDeviceDelay (whole milliseconds).
    /// Save validates every entry first; when one is invalid nothing is saved. Otherwise each
    /// changed setting is stored and then applied through the setupUi callback.
    /// </summary>
    public partial class Settings : Window
    {
        private const string ColourKey = "LoadingIndicatorColor";
        private const string BluetoothKey = "BluetoothDevice";
        private const string DelayKey = "BluetoothDeviceDelay";

        private readonly Action close;
        private readonly Action<bool, string> setupUi;
        private string storedColour = "";
        private string storedBluetooth = "";
        private string storedDelay = "";

        /// <summary>
        /// Creates the settings window and loads the stored values.
        /// </summary>
        /// <param name="flag1">Not used by this program (always false).</param>
        /// <param name="flag2">Not used by this program (always false).</param>
        /// <param name="flag3">Not used by this program (always false).</param>
        /// <param name="flag4">Not used by this program (always false).</param>
        /// <param name="flag5">Not used by this program (always false).</param>
        /// <param name="context1">Not used by this program (always null).</param>
        /// <param name="close">Called once when the window closes.</param>
        /// <param name="setupUi">Called as setupUi(false, key) after the setting key was saved.</param>
        /// <param name="customerCode">The brand of the calling program.</param>
        /// <param name="context2">Not used by this program (always null).</param>
        /// <param name="applicationName">The calling program's name, shown in the title.</param>
        public Settings(bool flag1, bool flag2, bool flag3, bool flag4, bool flag5, object context1, Action close, Action<bool, string> setupUi, short customerCode, object context2, string applicationName)
        {
            try
            {
                this.close = close;
                this.setupUi = setupUi;
                this.InitializeComponent();
                if (!string.IsNullOrEmpty(applicationName))
                {
                    this.Title = applicationName + " Settings";
                }
                this.LoadSettings();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the settings window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Reads the stored values into the controls and remembers them to detect changes.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                this.storedColour = ConfigurationMethods.RetrieveSettings(ColourKey, TypeCode.String);
                this.storedBluetooth = ConfigurationMethods.RetrieveSettings(BluetoothKey, TypeCode.String);
                this.storedDelay = ConfigurationMethods.RetrieveSettings(DelayKey, TypeCode.String);
                bool bluetooth;
                this.colourTextBox.Text = this.storedColour;
                this.bluetoothCheckBox.IsChecked = bool.TryParse(this.storedBluetooth.Trim(), out bluetooth) && bluetooth;
                this.delayTextBox.Text = this.storedDelay;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured loading the settings. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Validates all entries; when all are valid, saves and applies each changed one and closes.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string colour;
                string delay;
                if (!SettingsValidation.TryParseColour(this.colourTextBox.Text, out colour))
                {
                    MessageBox.Show(this, "The loading indicator colour must be three numbers from 0 to 255 separated by commas, for example 0,120,215. Nothing was saved.", "Invalid colour", MessageBoxButton.OK, MessageBoxImage.Warning);
                    this.colourTextBox.Focus();
                    return;
                }
                if (!SettingsValidation.TryParseDelay(this.delayTextBox.Text, out delay))
                {
                    MessageBox.Show(this, "The Bluetooth device delay must be a whole number of milliseconds (0 or more). Nothing was saved.", "Invalid delay", MessageBoxButton.OK, MessageBoxImage.Warning);
                    this.delayTextBox.Focus();
                    return;
                }
                string bluetooth = this.bluetoothCheckBox.IsChecked == true ? "True" : "False";

                if (colour != this.storedColour)
                {
                    ConfigurationMethods.SaveSettings(ColourKey, colour);
                    this.setupUi(false, ColourKey);
                }
                if (bluetooth != this.storedBluetooth)
                {
                    ConfigurationMethods.SaveSettings(BluetoothKey, bluetooth);
                    this.setupUi(false, BluetoothKey);
                }
                if (delay != this.storedDelay)
                {
                    ConfigurationMethods.SaveSettings(DelayKey, delay);
                    this.setupUi(false, DelayKey);
                }
                this.Close();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured saving the settings. Error: " + ex.ToString());
                MessageBox.Show(this, "An error occured saving the settings.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes the window without saving.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured closing the settings window. Error: " + ex.ToString());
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
                TuningFactory.LogError("An error occured closing the settings window. Error: " + ex.ToString());
            }
        }
    }
}
