/*
 * Starts the main device-manager window. The constructor warns once about low memory, then either
 * starts the application directly or hides the window behind a blocking terms dialog whose accept
 * callback starts it instead. StartApplication restores the saved window geometry, applies
 * configuration-driven UI values, loads the stored device blacklist and launches four background
 * threads for blacklisting, device connection, update checks and internet checks. Window settings
 * are written back to configuration on closing, and closing the window ends the whole process. F9
 * shortcuts let a user pick a firmware file, or send the last one again, to a live device.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.VisualBasic.Devices;
using TuningLibrary.BL.Entities;
using System.IO;
using TuningLibrary.BL.Entities.Command;
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Windows.Media.Animation;
using TuningLibrary.BL.SharedControls.TermsAndConditions;
using System.Windows.Interop;
using TuningLibrary.BL.Entities.Branding;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Declarations
        /// </summary>
        private string ReleaseVersion = "4.0";
        /// <summary>
        /// Joined with ReleaseVersion and DevelopmentNo in Window_Loaded to form the version text
        /// of the title, so with these values it reads V4.0.41 followed directly by DevelopmentNo.
        /// </summary>
        private int ChangeSetNo = 41;
        private string DevelopmentNo = "";
        /// <summary>
        /// Shown as text at the end of the window title; nothing here parses it as a date.
        /// </summary>
        private string ReleaseDate = "2025-02-26 15:30:00";
        //common varibales
        TuningLibrary.BL.Entities.Branding.Branding ApplicationBranding = new TuningLibrary.BL.Entities.Branding.Branding((short)1);
        //commands
        public List<TuningLibrary.BL.Entities.Command.Command> commands = new List<TuningLibrary.BL.Entities.Command.Command>();
        //device backlisting
        private List<string> BlacklistedDevices = new List<string>();
        /// <summary>
        /// Holds only until the constructor overwrites it with the portal address, as
        /// SecurityWCFUrl below does too.
        /// </summary>
        internal string PortalWCFUrl = "http://localhost:8731/Design_Time_Addresses/Alvivo.WCF/AlvivoService.svc";
        private string SecurityWCFUrl = "http://localhost:8731/Design_Time_Addresses/Security.WCF/SecurityService.svc";
        private DateTime lastActiveConnectionTime = DateTime.Now;
        private bool resetComs = true;
        private string messageStr = "";
        private string useFirmwareFileName = "";
        /// <summary>
        /// When the terms dialog is needed, ShowDialog blocks inside this constructor, so
        /// StartApplication then runs from AcceptTermsCallback before construction has finished.
        /// Any exception is shown in a message box rather than rethrown, so construction completes
        /// even when a step fails.
        /// </summary>
        public MainWindow()
        {
            try
            {
                // Invariant culture makes the Convert calls on this thread parse and format
                // numbers with a dot decimal separator whatever the user's locale, e.g. a saved
                // width of "1024.5" reads as 1024.5; threads started later do not inherit this
                // setting.
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                // Warning if less than 2048 MB of memory is available
                if (System.Convert.ToBoolean(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("MemoryWarningAccepted", TypeCode.Boolean)) == false)
                {
                    // AvailablePhysicalMemory is in bytes, so two divisions by 1024 give whole
                    // megabytes; 2,147,483,648 bytes gives 2048, which still triggers the warning
                    // because the test is less than or equal.
                    Microsoft.VisualBasic.Devices.ComputerInfo CI = new Microsoft.VisualBasic.Devices.ComputerInfo();
                    if ((CI.AvailablePhysicalMemory / 1024 / 1024) <= 2048)
                    {
                        MessageBox.Show(App.Current.MainWindow, "Please note that your computer has less than 2048MB of memory. Please note that some features might not work properly.", "Low Memory", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // The flag is saved only once the warning has been shown, so a machine
                        // with enough memory is checked again on every start, while a warned
                        // machine is never warned again.
                        TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("MemoryWarningAccepted", "True");
                    }
                }

                InitializeComponent();
                // Read after InitializeComponent so that a DataContext assigned in the markup is
                // already in place; the direct cast throws if it holds another type, and the catch
                // below then reports it.
                ApplicationDataViewModel = (ViewModel.ApplicationViewModel)this.DataContext;
                string strCurrentMachineName = System.Environment.MachineName;
                // Compared below with the current machine name so that settings carried over from
                // another computer bring up the terms prompt again.
                string strSettingMachine = TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("MachineName", TypeCode.String);
                // Both service addresses are replaced here, so later code sees the portal
                // addresses rather than the field initialisers.
                this.PortalWCFUrl = "http://portal.alvivo.example/AlvivoWCF/Alvivo.WCF.AlvivoService.svc";
                this.SecurityWCFUrl = "http://portal.alvivo.example/SecurityWCF/Security.WCF.SecurityService.svc";

                if(ApplicationBranding.PromptTermsAndConditions)
                {
                    // The prompt appears when the terms were never accepted or when the saved
                    // machine name differs after trimming, e.g. a saved "PC-01" against a current
                    // "PC-02".
                    if ((System.Convert.ToBoolean(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("TermsAndConditions", TypeCode.Boolean)) == false) || (strCurrentMachineName.Trim() != strSettingMachine.Trim()))
                    {
                        TermsAndConditions terms = new TermsAndConditions(new Action(AcceptTermsCallback), new Action(DeclineTermsCallback), ApplicationBranding.CustomerCode);
                        // Hiding first keeps the main window out of view while the modal terms
                        // dialog is up; AcceptTermsCallback makes it visible again.
                        this.Visibility = System.Windows.Visibility.Hidden;
                        terms.ShowDialog();
                    }
                    else
                    {
                        StartApplication();
                    }
                }
                else
                {
                    StartApplication();
                }
            }
            catch (Exception ex)
            {
                // Startup failures are shown to the user, whereas the other methods here only log
                // their errors.
                MessageBox.Show(App.Current.MainWindow, "An error occured starting up the application. Please contact your service provider. Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// This method will update the properties displayed on the user interface
        /// </summary>
        /// <param name="bindAll">Set true to bind all the controls</param>
        /// <param name="propertyName">Set the property name case sensitive</param>
        public void SetupUICallback(bool bindAll, string propertyName)
        {
            try
            {
                // With bindAll all three settings are applied, as StartApplication does once at
                // startup. Otherwise only the setting named by propertyName is refreshed, and a
                // name not in the switch changes nothing.
                if (bindAll)
                {
                    // Loading indicator color
                    waitAnimationColor.AnimationFill = new SolidColorBrush(Color.FromRgb(Convert.ToByte(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[0]), Convert.ToByte(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[1]), Convert.ToByte(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[2])));
                    // The setting is stored as a string and must read True or False, in any letter
                    // case, for Convert.ToBoolean to accept it.
                    ApplicationDataViewModel.BluetoothDevice = System.Convert.ToBoolean(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("BluetoothDevice", TypeCode.String).ToString());
                    // A delay that is not a whole number makes Convert.ToInt32 throw; the catch
                    // logs it, and the Bluetooth flag set on the line above stays applied.
                    ApplicationDataViewModel.BluetoothDeviceDelay = System.Convert.ToInt32(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("BluetoothDeviceDelay", TypeCode.String).ToString());
                }
                else
                {
                    switch (propertyName)
                    {
                        case "LoadingIndicatorColor":
                            // LoadingIndicatorColor holds three comma-separated bytes in red,
                            // green, blue order, e.g. "255,128,0" gives red 255, green 128 and
                            // blue 0. A part above 255, or fewer than three parts, throws and is
                            // logged by the catch. The setting is read afresh for each component.
                            waitAnimationColor.AnimationFill = new SolidColorBrush(Color.FromRgb(Convert.ToByte(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[0]), Convert.ToByte(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[1]), Convert.ToByte(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[2])));
                            break;
                        case "BluetoothDevice":
                            ApplicationDataViewModel.BluetoothDevice = System.Convert.ToBoolean(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("BluetoothDevice", TypeCode.String).ToString());
                            break;
                        case "BluetoothDeviceDelay":
                            ApplicationDataViewModel.BluetoothDeviceDelay = System.Convert.ToInt32(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("BluetoothDeviceDelay", TypeCode.String).ToString());
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so any value not yet applied keeps what the UI
                // showed before.
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Called by the terms dialog on acceptance. It records the machine name and the acceptance
        /// so that the next start skips the prompt, then starts the application and reveals the
        /// window that the constructor hid.
        /// </summary>
        public void AcceptTermsCallback()
        {
            //Save machine name
            try
            {
                // Save the description of a machine (maybe useful if the user what to log back in if the terms and condition was already accepted)
                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("MachineName", System.Environment.MachineName);
                // Together with the saved machine name, this makes both tests in the constructor
                // pass on the next start on this computer.
                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("TermsAndConditions", "True");
                StartApplication();
                // Made visible only after StartApplication has set the size and position, so the
                // window appears where it was last saved.
                this.Visibility = System.Windows.Visibility.Visible;
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Declining ends the process at once with exit code 1, so the main window hidden by the
        /// constructor is never shown.
        /// </summary>
        public void DeclineTermsCallback()
        {
            try
            {
                Environment.Exit(1);
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// This method will start the main application
        /// </summary>
        public void StartApplication()
        {
            // All steps share one try, so an exception stops the remaining steps, including any
            // threads not yet started, and is only logged.
            try
            {
                //form size
                if (System.Convert.ToBoolean(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("WindowMaximised", TypeCode.Boolean)) == false)
                {
                    // The saved width and height are applied only in the non-maximised case; a
                    // maximised start leaves them unapplied.
                    this.WindowState = System.Windows.WindowState.Normal;
                    this.Width = System.Convert.ToDouble(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("WindowWidth", TypeCode.Double));
                    this.Height = System.Convert.ToDouble(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("WindowHeight", TypeCode.Double));
                }
                else
                {
                    //maximise the window to full screen
                    this.WindowState = System.Windows.WindowState.Maximized;
                }
                //make sure that the apllication is not started offscreen
                this.Left = System.Convert.ToDouble(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("WindowLocationX", TypeCode.Double));
                // The position is restored whether or not the window is maximised.
                this.Top = System.Convert.ToDouble(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("WindowLocationY", TypeCode.Double));
                // A saved top or left outside the virtual desktop, as after a monitor was
                // detached, moves the window to 0,0 on the primary.
                // Handle extended screens both above and below
                if (this.Top < SystemParameters.VirtualScreenTop || this.Top >= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
                {
                    // The virtual screen can start at negative coordinates when a monitor sits
                    // above or to the left of the primary. E.g. with VirtualScreenTop -1080 and
                    // height 2160 the valid range ends below 1080, so a saved top of 900 is kept
                    // and 1200 resets the window to 0,0.
                    this.Top = 0;
                    this.Left = 0;
                }
                // Checked separately from the vertical test, so either axis being out of range
                // moves the window to 0,0 on both axes.
                if (this.Left < SystemParameters.VirtualScreenLeft || this.Left >= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth)
                {
                    this.Top = 0;
                    this.Left = 0;
                }                 

                // Set device image
                System.Windows.Media.ImageSource deviceImage = (System.Windows.Media.ImageSource)TuningLibrary.BL.Methods.SharedDeviceMethods.GetTunerImage(ApplicationBranding.CustomerCode);
                // Set Icon
                Icon = (System.Windows.Media.ImageSource)TuningLibrary.BL.Methods.SharedDeviceMethods.GetTunerIcon(ApplicationBranding.CustomerCode);
                // The icon is assigned even when the lookup returns nothing, while the device
                // picture keeps its current source unless an image was found.
                if (deviceImage != null)
                {
                    devicePictureBox.Source = deviceImage;
                }
                // Update the user interface controls based of the authlevel of the loggedin user
                SetScreenAccess();
                // Set the UI controls
                this.SetupUICallback(true, "");
                // Clear the controls
                ClearControlsToDefaults();
                //load the blacklist stored in the settings before the portal's is downloaded
                GeneratedBlacklistedDevicesList();
                //start the black listing thread
                BlacklistingThread = new Thread(new ThreadStart(BlackListingDoWork));
                // The stored blacklist was loaded just before this thread starts, so
                // BlackListingDoWork begins with that list in place. Background threads do not
                // keep the process alive, so all four worker threads end with the process.
                BlacklistingThread.IsBackground = true;
                BlacklistingThread.Start();
                //start the device connection thread
                ConnectionThread = new Thread(new ThreadStart(ConnectionDoWork));
                ConnectionThread.IsBackground = true;
                ConnectionThread.Start();
                //make the file open button visible always                
                fileOpenButton.Visibility = System.Windows.Visibility.Visible;
                //hide the manual menu item for other customers
                if (ApplicationBranding.CustomerCode != 1)
                {
                    // Only customer code 1 keeps the manual menu item; any other branding
                    // collapses it, which also frees its layout space.
                    manualMenuOptionItem.Visibility = System.Windows.Visibility.Collapsed;
                }

                // Start the version checking
                    UpdateThread = new Thread(new ThreadStart(StartCheckForUpdate));
                    // Update and internet checks run on their own background threads, so slow
                    // network calls do not block the UI thread.
                    UpdateThread.IsBackground = true;
                    UpdateThread.Start();
                // Start the internet connection checking
                InternetThread = new Thread(new ThreadStart(CheckInternetConnection));
                InternetThread.IsBackground = true;
                InternetThread.Start();
            }
            catch (Exception ex)
            {
                // The message, the inner exception and the full exception text are logged
                // together, so inner details appear twice when present.
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured starting up the application Method. Please contact your service provider. Error: " + ex.Message + ". Inner: " + (ex.InnerException != null ? ex.InnerException.ToString() : "") + ". Total: " + ex.ToString());
            }
        }

        /// <summary>
        /// Method to show form title and set form size
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The title is the tuner name, "Device Manager V", the joined version parts, then
            // either " Beta " or a single space, and then ReleaseDate.
            try
            {
                //form title
                if (IsBeta)
                {
                    // IsBeta only inserts the word Beta between the version and the release date;
                    // both titles are otherwise identical.
                    this.Title = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo + " Beta " + ReleaseDate;
                }
                else
                {
                    this.Title = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo + " " + ReleaseDate;
                }
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured during the window loaded event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Method to save the windows settings
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Saving during Closing stores the window's final size and position, which
            // StartApplication reads back on the next start.
            try
            {
                //save window settings
                SaveWindowsSettings();
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured during the window closing event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Method to save the form size and location
        /// </summary>
        public void SaveWindowsSettings()
        {
            try
            {
                // Convert.ToInt32 rounds halves to even, so a width of 1024.5 is saved as 1024 and
                // 1025.5 as 1026; StartApplication reads these back as doubles.
                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("WindowWidth", Convert.ToInt32(this.Width).ToString());
                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("WindowHeight", Convert.ToInt32(this.Height).ToString());
                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("WindowLocationX", Convert.ToInt32(this.Left).ToString());
                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("WindowLocationY", Convert.ToInt32(this.Top).ToString());
                // The maximised flag is saved apart from the size, and on the next start it
                // decides whether the saved width and height are applied at all.
                if (WindowState == System.Windows.WindowState.Maximized)
                {
                    TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("WindowMaximised", "True");
                }
                else
                {
                    TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("WindowMaximised", "False");
                }
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured saving the windows settings. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Method to exit all the threads in the application if the forms is closed
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // Exit ends the process with code 0 and stops every remaining thread, background
                // or not; Window_Closing has already saved the settings by this point.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occired during the window closed event. Error: " + ex.ToString());
            }
        }


        /// <summary>
        /// This method is fired when a key is pressed on the keyboard
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                // Alt combinations report Key.System with the real key in SystemKey, so ExKey
                // still sees F9 while Alt is held.
                Key ExKey = e.Key == Key.System ? e.SystemKey : e.Key;
                // Shift+F9 with exactly Shift held opens a file picker. It needs a live connection
                // with both the upload button and the device panel visible, and the return at its
                // end keeps the plain F9 branch below from also running.
                if (DeviceConnectionLive && uploadFirmwareButton.Visibility == System.Windows.Visibility.Visible && deviceControllerPanel.Visibility == System.Windows.Visibility.Visible && ExKey == Key.F9 && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    string ExFilter = "";
                    // The extension filter follows the hardware release ID, e.g. ID 3 gives
                    // "*.VEfirm" and the dialog filter "Firmware files (*.VEfirm)|*.VEfirm"; IDs
                    // not listed, such as 12 or 23, fall back to "*.firm".
                    switch (ProductInfo.CalculatedHardwareReleaseID)
                    {
                        case 2:
                            ExFilter = "*.TNfirm";
                            break;
                        case 3:
                            ExFilter = "*.VEfirm";
                            break;
                        case 4:
                            ExFilter = "*.MMfirm";
                            break;
                        case 5:
                            ExFilter = "*.PLfirm";
                            break;
                        case 6:
                            ExFilter = "*.MTfirm";
                            break;
                        case 7:
                            ExFilter = "*.EZfirm";
                            break;
                        case 8:
                            ExFilter = "*.PXfirm";
                            break;
                        case 9:
                            ExFilter = "*.SAfirm";
                            break;
                        case 10:
                            ExFilter = "*.PBfirm";
                            break;
                        case 11:
                            ExFilter = "*.ORfirm";
                            break;
                        case 13:
                            ExFilter = "*.OTfirm";
                            break;
                        case 14:
                            ExFilter = "*.NEfirm";
                            break;
                        case 15:
                            ExFilter = "*.VDfirm";
                            break;
                        case 16:
                            ExFilter = "*.ESfirm";
                            break;
                        case 17:
                            ExFilter = "*.MDfirm";
                            break;
                        case 18:
                            ExFilter = "*.PMfirm";
                            break;
                        case 19:
                            ExFilter = "*.ERfirm";
                            break;
                        case 20:
                            ExFilter = "*.TCfirm";
                            break;
                        case 21:
                            ExFilter = "*.NTfirm";
                            break;
                        case 22:
                            ExFilter = "*.NBfirm";
                            break;
                        case 24:
                            ExFilter = "*.VGfirm";
                            break;
                        case 25:
                            ExFilter = "*.OGfirm";
                            break;
                        case 26:
                            ExFilter = "*.MGfirm";
                            break;
                        case 30:
                            ExFilter = "*.SCfirm";
                            break;
                        case 40:
                            ExFilter = "*.BCfirm";
                            break;
                        default:
                            ExFilter = "*.firm";
                            break;
                    }
                    Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

                    // Set filter for file extension and default file extension
                    dlg.Title = "Select a file";
                    dlg.Filter = "Firmware files (" + ExFilter + ")|" + ExFilter;
                    dlg.RestoreDirectory = true;
                    //settings if the last folder is remember
                    string firmwareFolder = TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("FirmwarePath", TypeCode.String);
                    // The remembered folder is used only when it is set and still exists;
                    // otherwise the dialog picks its own starting folder.
                    if (firmwareFolder != null && firmwareFolder.Trim() != "" && Directory.Exists(firmwareFolder))
                    {
                        dlg.InitialDirectory = firmwareFolder;
                    }

                    // Display OpenFileDialog by calling ShowDialog method
                    if (dlg.ShowDialog() == true)
                    {
                        if (MessageBox.Show(App.Current.MainWindow, "You are about to write the file (" + dlg.FileName + ") to the connected device." + Environment.NewLine + Environment.NewLine + "PLEASE DO NOT TURN THE POWER OFF UNTIL THE BOOTLOADER IS FINISHED! CLOSE ALL ALVIVO AND ECU/TCU PROGRAMS THAT MAY INTERFERE WITH THE COMPORT. THEY MAY CORRUPT THE DOWNLOAD ROTINE." + Environment.NewLine + Environment.NewLine + " Are you sure you want to continue?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            // Remembering the file lets a later plain F9 send it again without the
                            // dialog, and its folder becomes the starting point of the next
                            // dialog.
                            LastOpenedFirmware = dlg.FileName;
                            TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("FirmwarePath", System.IO.Path.GetDirectoryName(dlg.FileName));
                            //Start the firmware upload
                            manualStartDeviceFirmwareUpload(LastOpenedFirmware, false);
                        }
                    }
                    return;
                }
                // Plain F9 sends the last chosen file again under the same conditions. Modifiers
                // are not checked here, so any combination other than Shift alone, such as
                // Ctrl+F9, also reaches this branch.
                if (DeviceConnectionLive && uploadFirmwareButton.Visibility == System.Windows.Visibility.Visible && LastOpenedFirmware != null && LastOpenedFirmware.Trim() != "" && deviceControllerPanel.Visibility == System.Windows.Visibility.Visible && ExKey == Key.F9)
                {
                    // The file is checked again because it may have been moved or deleted since it
                    // was chosen; the user must then pick a file again with Shift+F9.
                    if (File.Exists(LastOpenedFirmware))
                    {
                        //Start the firmware upload
                        manualStartDeviceFirmwareUpload(LastOpenedFirmware, false);
                    }
                    else
                    {
                        MessageBox.Show("The previous selected file does not exists anymore. Please reselect a file and try again!", "No file", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                // e.Handled is never set in this handler, so every key press, F9 included,
                // continues to other handlers after this one.
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured on form key press down. Error: " + ex.ToString());
            }
        }
    }
}
