/*
 * Handles the main window's menu commands and shows the details of a connected device. Menu clicks
 * open the help file, the settings or device search dialog, or an update check. Each dialog is
 * held in a field that its close callback sets back to null, so only one instance opens at a time.
 * Live device frames arrive as byte arrays in ProcessRealTimeData, which writes them to
 * ApplicationDataViewModel and updates the switch images on the UI thread. Device details load on
 * a BackgroundWorker: ProcessLoadConnectedDeviceDetails sends each UI step through the Dispatcher
 * and retries the limit table read with reconnects, and WorkerCompleted then hides the loading
 * panel. Failures are logged through TuningFactory.LogError rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.SharedControls.Download;
using TuningLibrary.BL.SharedControls.Settings;
using DeviceManager.WPF.ViewModel;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Entities.Branding;
using DeviceManager.WPF.Controls.SearchDevice;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This method handles the button to load the manual.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuManual_Click(object sender, RoutedEventArgs e)
        {
            // Any failure below, from file access, resource extraction or launching the file, is
            // logged and reported in an error box instead of being thrown.
            try
            {
                // Stays empty for the three tuner names excluded below. An empty path leads to the
                // 'Manual file does not exist' message instead of opening anything.
                var manualFilePath = "";

                // The comparison ignores case because each side is lowered, so any casing of the
                // three listed tuner names skips the manual.
                if (ApplicationBranding.TunerName.ToLower() != "talvatra" && ApplicationBranding.TunerName.ToLower() != "gap sa" && ApplicationBranding.TunerName.ToLower() != "alpha")
                {
                    // The help file is expected beside the executable under a fixed name.
                    manualFilePath = AppDomain.CurrentDomain.BaseDirectory + "\\Alvivo Device Mannaging 24_10_2018.chm";

                    // When the file is missing it is recreated from the copy embedded in the
                    // executing assembly. The first click writes it to disk and later clicks reuse
                    // it.
                    if (!File.Exists(manualFilePath))
                    {
                        Assembly _assembly;
                        System.IO.Stream _manualStream;

                        _assembly = Assembly.GetExecutingAssembly();
                        string[] names = _assembly.GetManifestResourceNames();
                        // Takes the first manifest resource whose full name contains the file
                        // name. Contains is used rather than equality because manifest names carry
                        // a namespace prefix. If no name matches, indexing the empty result throws
                        // and the catch reports the error.
                        _manualStream = _assembly.GetManifestResourceStream(Array.FindAll(names, (s) => s.Contains("Alvivo Device Mannaging 24_10_2018.chm"))[0]);
                        using (_manualStream)
                        {
                            if (_manualStream != null)
                            {
                                // FileMode.Create creates the file, or truncates an existing one,
                                // before the resource bytes are copied in.
                                using (var fileStream = new FileStream(manualFilePath, FileMode.Create, FileAccess.Write))
                                {
                                    _manualStream.CopyTo(fileStream);
                                }
                            }
                        }
                    }
                }

                // The file is checked again here because extraction may not have produced it.
                if (manualFilePath != "" && File.Exists(manualFilePath))
                {
                    // Hands the help file path to Process.Start to open it.
                    System.Diagnostics.Process.Start(manualFilePath);
                }
                else
                {
                    MessageBox.Show(Application.Current.MainWindow, "Manual file does not exist!", "File not found", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (Exception ex)
            {   //log the failed opening the manual
                TuningFactory.LogError("An error occured opening the manual documentation. Error: " + ex.ToString());
                MessageBox.Show(Application.Current.MainWindow, "An error occured opening the manual documentation.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MenuItem_Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // SettingsForm is non-null only while the dialog is open. This guard stops a
                // second click from opening another instance.
                if (SettingsForm == null)
                {
                    // The first lambda clears SettingsForm when the dialog closes. The second
                    // passes binding refresh requests to SetupUICallback, so setting changes reach
                    // this window.
                    SettingsForm = new Settings(false, false, false, false, false, null, () => CloseSettingsFormCallback(), (bindAll, propertyName) => SetupUICallback(bindAll, propertyName), ApplicationBranding.CustomerCode, null, "DeviceManager");
                    // Owner is set before ShowDialog so the modal dialog stays above this window.
                    // ShowDialog blocks here until the dialog closes.
                    SettingsForm.Owner = this;
                    SettingsForm.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the settings window. Error: " + ex.ToString());
                MessageBox.Show(Application.Current.MainWindow, "An error occured opening the settings window.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Passed to the Settings dialog as its close callback. If the field were not reset, the
        /// guard in MenuItem_Settings_Click would stop the menu from ever opening the dialog again.
        /// </summary>
        public void CloseSettingsFormCallback()
        {
            SettingsForm = null;
        }

        /// <summary>
        /// This method handles the click on the search device menu item.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SearchDevice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the same single-instance guard as the settings menu, reset by
                // CloseSearchDeviceFormCallback.
                if (SearchDeviceForm == null)
                {
                    SearchDeviceForm = new SearchDevice(() => CloseSearchDeviceFormCallback());
                    SearchDeviceForm.Owner = this;
                    SearchDeviceForm.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Unlike the settings menu, a failure here is only logged and the user sees no
                // message.
                TuningFactory.LogError("An error occured opening the search device dialog. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Clears the field when the search dialog closes, so the menu can open it again.
        /// </summary>
        public void CloseSearchDeviceFormCallback()
        {
            SearchDeviceForm = null;
        }

        private void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // A check started by the user, so outcome messages such as 'up to date' are shown.
            CheckForUpdate(true);
        }

        /// <summary>
        /// Runs the update check with showMessages false. Only the new-version prompt can appear,
        /// and errors are logged without a message box.
        /// </summary>
        public void StartCheckForUpdate()
        {
            CheckForUpdate(false);
        }

        /// <summary>
        /// Lists the brand folder on the update server and finds the newest zip for this tuner and
        /// release. Its change-set number is compared with ChangeSetNo. If it is newer and the user
        /// agrees, the zip is downloaded, the current config is copied to the new executable's
        /// config name, and the process exits. Each 'nothing found' branch shows a message only
        /// when showMessages is true.
        /// </summary>
        public void CheckForUpdate(bool showMessages)
        {
            try
            {
                string downloadMatch;
                string compareMatch;

                //Get base directory and list all sub-directories
                string rootDirURL = @"http://alvivo.example/brand/";
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

                // A null or empty listing, for example when there is no network, leads to the 'No
                // updates available' branch.
                List<string> rootDir = SharedDeviceMethods.ListDirectoryFolders(rootDirURL);
                if (rootDir != null && rootDir.Count > 0)
                {
                    // Folder entries are matched with a trailing slash, so the tuner's folder must
                    // appear exactly as TunerName followed by '/'.
                    if (rootDir.Contains(ApplicationBranding.TunerName + "/"))
                    {
                        List<string> dir = SharedDeviceMethods.ListDirectoryFolders(rootDirURL + ApplicationBranding.TunerName + "/");
                        // Keeps only entries containing '.zip'. Every other entry in the tuner
                        // folder is ignored.
                        dir = dir.FindAll(x => x.Contains(".zip"));

                        if (dir != null && dir.Count > 0)
                        {
                            // Find match for latest folder
                            downloadMatch = dir.LastOrDefault(s => (s.Contains(ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion)));
                            // downloadMatch is the last listed zip whose name contains the product
                            // prefix and ReleaseVersion, so the listing order decides which zip is
                            // taken. This line strips the extension, the prefix, the release
                            // version and every dot, leaving the change-set number. For tuner T
                            // and ReleaseVersion 2.1, 'T Device Manager V2.1.345.zip' becomes 'T
                            // Device Manager V2.1.345', then '2.1.345', then '.345', then '345'.
                            compareMatch = downloadMatch == null ? "" : downloadMatch.Replace(".zip", "").Replace(ApplicationBranding.TunerName + " Device Manager V", "").Replace(ReleaseVersion, "").Replace(".", "");

                            // The null and blank checks short-circuit before Convert.ToInt32, so
                            // an empty compareMatch is never parsed. A non-numeric remainder
                            // throws FormatException, which the catch handles. An equal or lower
                            // change-set counts as up to date.
                            if ((downloadMatch != null) && (downloadMatch.Trim() != "") && Convert.ToInt32(compareMatch) > ChangeSetNo)
                            {
                                //Found a match - Download the installation file
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    // The prompt runs inside Dispatcher.Invoke, so it is shown on
                                    // the UI thread. The calling thread waits until the user
                                    // answers and any download finishes. Answering No just
                                    // returns.
                                    if (MessageBox.Show(Application.Current.MainWindow, "There is a newer version available from the web (" + downloadMatch + "). Do you want to download it from the web?", "Download Confrimation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                    {
                                        // The download URL is rebuilt from the same root, tuner
                                        // folder and matched file name that were listed.
                                        string downloadURL = rootDirURL + ApplicationBranding.TunerName + "/" + downloadMatch;
                                        SolidColorBrush color = new SolidColorBrush();
                                        color.Color = System.Windows.Media.Colors.Green;
                                        // DownloadDialog receives the URL and the file name. A
                                        // true DialogResult is taken to mean the download
                                        // finished.
                                        DownloadDialog window = new DownloadDialog(downloadURL, downloadMatch, null, downloadMatch, color);

                                        if (window.ShowDialog() == true)
                                        {
                                            baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                                            var exeInZip = Directory.GetFiles(baseDirectory, "*.exe").ToList().LastOrDefault(s => (s.Contains(ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion)));
                                            // The running executable's config is located through
                                            // FriendlyName, which for the default AppDomain is the
                                            // executable file name, giving for example
                                            // 'App.exe.config'.
                                            var configFileCurrentLocation = AppDomain.CurrentDomain.BaseDirectory + "\\" + AppDomain.CurrentDomain.FriendlyName + ".config";
                                            // The target name follows the versioned executable
                                            // pattern. For tuner T, ReleaseVersion 2.1 and
                                            // change-set 345 it is 'T Device Manager
                                            // V2.1.345.exe.config', so the new build starts with
                                            // the current settings.
                                            var configFileNewLocation = AppDomain.CurrentDomain.BaseDirectory + "\\" + ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + compareMatch + ".exe.config";
                                            // An existing target is deleted first because
                                            // File.Copy without an overwrite flag throws when the
                                            // destination exists.
                                            if (File.Exists(configFileNewLocation))
                                            {
                                                File.Delete(configFileNewLocation);
                                            }
                                            // Throws if the current config file is missing.
                                            // Dispatcher.Invoke rethrows the exception to the
                                            // caller, where the catch below logs it and reports it
                                            // for a manual check.
                                            File.Copy(configFileCurrentLocation, configFileNewLocation);

                                            MessageBox.Show(Application.Current.MainWindow, @"Thank you for downloading the latest version. Your configuration has been saved to the latest version." + System.Environment.NewLine + System.Environment.NewLine +
                                                " Please open the latest version at: " + AppDomain.CurrentDomain.BaseDirectory + "\\" + ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + compareMatch + ".exe)." + System.Environment.NewLine + System.Environment.NewLine +
                                              "Take Note: If you are using shortcuts, they will have to be recreated from the latest executable!" + System.Environment.NewLine + System.Environment.NewLine +
                                              "This version will now close.", "Completed", MessageBoxButton.OK, MessageBoxImage.Information);
                                            // Ends the process with exit code 1 right after the
                                            // message, so nothing after this line runs.
                                            Environment.Exit(1);
                                        }
                                    }
                                }));
                            }
                            else
                            {
                                // Reached both when no zip matches and when the found change-set
                                // is not newer than ChangeSetNo.
                                if (showMessages) { MessageBox.Show(@"Your software is up to date!", "Information", MessageBoxButton.OK, MessageBoxImage.Information); }
                            }
                        }
                        else
                        {
                            // The tuner folder held no zip files.
                            if (showMessages) { MessageBox.Show(@"No updates available! Please ensure you have an active internet connection or try again later!", "Information", MessageBoxButton.OK, MessageBoxImage.Warning); }
                        }
                    }
                    else
                    {
                        // The server listing has no folder for this tuner name.
                        if (showMessages) { MessageBox.Show(@"No updates available! Please ensure you have an active internet connection or try again later!", "Information", MessageBoxButton.OK, MessageBoxImage.Warning); }
                    }
                }
                else
                {
                    // The root listing returned nothing.
                    if (showMessages) { MessageBox.Show(@"No updates available! Please ensure you have an active internet connection or try again later!", "Information", MessageBoxButton.OK, MessageBoxImage.Warning); }
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured durung the checking for updates process. Error: " + ex.ToString());
                // A silent check only logs the failure.
                if (showMessages) { MessageBox.Show(@"An error occured durung the checking for updates process. Please try again!", "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        /// <summary>
        /// This method process the real time data read from the device and sets it against the view model property of the same name.
        /// </summary>
        /// <param name="data"></param>
        public void ProcessRealTimeData(byte[] data)
        {
            try
            {
                // Only frames of 27 or 19 bytes are used. Any other length is ignored without
                // logging. Both lengths share the first 15 bytes read below, and the remaining
                // bytes are not read here. A null array throws, and the catch logs it.
                if (data.Length == 27 || data.Length == 19)
                {
                    // Each byte is an unsigned value from 0 to 255. RPM is sent in hundreds, so a
                    // byte of 35 becomes 3500 and the top value 255 gives 25500.
                    ApplicationDataViewModel.RPM = Convert.ToInt32(data[0]) * 100;
                    ApplicationDataViewModel.Speed = Convert.ToInt32(data[1]);
                    ApplicationDataViewModel.Map = Convert.ToInt32(data[2]);
                    ApplicationDataViewModel.ThrottleTPS = Convert.ToInt32(data[3]);
                    ApplicationDataViewModel.Lambda = Convert.ToInt32(data[4]);
                    ApplicationDataViewModel.WaterTemperature = Convert.ToInt32(data[5]);
                    ApplicationDataViewModel.AirTemperature = Convert.ToInt32(data[6]);
                    ApplicationDataViewModel.POT = Convert.ToInt32(data[7]);
                    // Battery is sent in tenths, so a byte of 128 becomes 12.8.
                    ApplicationDataViewModel.Battery = Convert.ToDouble(data[8]) / 10;
                    ApplicationDataViewModel.Altitude = Convert.ToInt32(data[9]);
                    ApplicationDataViewModel.FuelPressure = Convert.ToInt32(data[10]);
                    ApplicationDataViewModel.DownSwitch = Convert.ToInt32(data[11]);
                    ApplicationDataViewModel.UpSwitch = Convert.ToInt32(data[12]);
                    ApplicationDataViewModel.PedalTPS = Convert.ToInt32(data[13]);
                    ApplicationDataViewModel.ErrorCode = Convert.ToInt32(data[14]);

                    // The view model is updated on the calling thread. The label and images are
                    // changed inside Dispatcher.Invoke because WPF controls may only be changed on
                    // the thread that owns them.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        //Show the code space erased label if needed.
                        if (ApplicationDataViewModel.ErrorCode == 253)
                        {
                            // Visibility is assigned only when it changes. Nothing in this method
                            // hides the label again when a different error code arrives.
                            if (codeSpaceErasedLabel.Visibility != Visibility.Visible)
                            {
                                codeSpaceErasedLabel.Visibility = Visibility.Visible;
                            }
                            codeSpaceErasedLabel.Content = "Code space is erased! Contact manufacturer!";
                            // Error code 253 also sets BreakOutOfConnectionLoop to ask the
                            // connection loop to stop. Code 24 only shows its message.
                            BreakOutOfConnectionLoop = true;
                        }
                        else if (ApplicationDataViewModel.ErrorCode == 24)
                        {
                            if (codeSpaceErasedLabel.Visibility != Visibility.Visible)
                            {
                                codeSpaceErasedLabel.Visibility = Visibility.Visible;
                            }
                            codeSpaceErasedLabel.Content = "Bootloader Not Present!";
                        }

                        // Switch images are refreshed only while their panel is not collapsed. Any
                        // value above zero counts as on.
                        if (downSwitchDigitalPanel.Visibility != Visibility.Collapsed)
                        {
                            if (ApplicationDataViewModel.DownSwitch > 0)
                            {
                                // A new BitmapImage is built from the packed resource on every
                                // frame while the panel is shown.
                                downSwitchPictureBox.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOn256x256.png", UriKind.Relative));
                            }
                            else
                            {
                                downSwitchPictureBox.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOff256x256.png", UriKind.Relative));
                            }
                        }
                        if (upSwitchDigitalPanel.Visibility != Visibility.Collapsed)
                        {
                            if (ApplicationDataViewModel.UpSwitch > 0)
                            {
                                upSwitchPictureBox.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOn256x256.png", UriKind.Relative));
                            }
                            else
                            {
                                upSwitchPictureBox.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOff256x256.png", UriKind.Relative));
                            }
                        }
                    }));
                }
            }
            catch(Exception ex)
            {
                TuningFactory.LogError("Error occured processing real time thread data. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Loading runs in three steps. The loading panel is shown on the UI thread, the work then
        /// runs on a BackgroundWorker thread, and WorkerCompleted hides the panel afterwards. The
        /// panel is hidden even after an early return, because ProcessLoadConnectedDeviceDetails
        /// catches its own exceptions.
        /// </summary>
        public void LoadConnectedDeviceDetails(byte[] setupTableData)
        {
            try
            {
                // Invoke lets this method be called from any thread and makes sure the panel is
                // visible before the worker starts.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    statusLabel.Content = "";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                // The lambda captures setupTableData and passes it to the worker method.
                worker.DoWork += (obj, e) =>
                {
                    ProcessLoadConnectedDeviceDetails(setupTableData);
                };
                // RunWorkerCompleted is raised after DoWork ends, including when DoWork returns
                // early.
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the load connected device details method. Error: " + ex.ToString());
            }
        }

        public void ProcessLoadConnectedDeviceDetails(byte[] setupTableData)
        {
            try
            {
                // LoadCompleted is false for the whole load and becomes true only when the method
                // reaches its end. An early return after a failed limit read, or an exception,
                // leaves it false.
                LoadCompleted = false;

                this.Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
                    // Controls are reset before new values are written, so values from a
                    // previously shown device do not remain.
                    ClearControlsToDefaults();
                }));

                // With no connection, the method goes straight to setting LoadCompleted true and
                // the cleared defaults stay on screen.
                if (connectionFactory != null)
                {
                    //General go to ECU 
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // Product details are written here, on the UI thread, because
                        // ProcessProductDetails sets controls directly.
                        SetConnectionImage("connected");

                        //Process Product Details if they are present
                        if (ProductInfo != null)
                        {
                            ProcessProductDetails(ProductInfo);
                        }
                    }));
                    Thread.Sleep(250);

                    //create a flag which will be used to track the success of the limit table data read, retry 


                    bool LimitRead = true;
                    //Get Limit table and setup stuff
                    for (int i = 0; !ProcessTableLimits() && i <= 3; i++)
                    {
                        //we are here because the limit table failed to be read! 
                        LimitRead = false;

                        // The loop condition calls ProcessTableLimits first, so the read is tried
                        // again on every pass. While the controller panel is visible, each failed
                        // read triggers a reconnect. After reads at i of 0, 1 and 2 fail (three
                        // reconnects), a fourth failure at i equal to 3 stops the connection loop,
                        // shows the error and returns. IsVisible is read through the Dispatcher
                        // because it belongs to a UI element.
                        if (this.Dispatcher.Invoke(new Func<bool>(() => deviceControllerPanel.IsVisible)))
                        {
                            if (i >= 3)
                            {
                                BreakOutOfConnectionLoop = true;
                                Thread.Sleep(250);
                                this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "The limit table data string was not read correctly. Please reconnect the device", "Limit Table Error", MessageBoxButton.OK, MessageBoxImage.Error)));
                                return;
                            }

                            //give user some feedback,
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                loadingPleaseWaitPanelText.Text = "Reconnecting device, Please wait...";
                            }));

                            //Recreate connection by instantiating connection factory again, 
                            if (connectionFactory != null)
                            {
                                if (connectionFactory.SerialPort != null)
                                {
                                    // The port name is saved before Disconnect so that the same
                                    // port can be reopened.
                                    string port = connectionFactory.SerialPort.PortName;
                                    connectionFactory.Disconnect();
                                    Thread.Sleep(250);
                                    // The new factory replaces the old one only if its port
                                    // opened. Otherwise connectionFactory still holds the
                                    // disconnected instance.
                                    ConnectionFactory newConnectionFactory = new ConnectionFactory(port);
                                    if (newConnectionFactory.SerialPort != null && newConnectionFactory.SerialPort.IsOpen)
                                    {
                                        connectionFactory = newConnectionFactory;
                                    }
                                }
                                else
                                {
                                    connectionFactory.Disconnect();
                                    Thread.Sleep(250);
                                    // Without a serial port, the factory is rebuilt for a fixed
                                    // network address and port, and it replaces the old one only
                                    // if its socket connected.
                                    ConnectionFactory newConnectionFactory = new ConnectionFactory("192.168.4.1", 8882);
                                    if (newConnectionFactory.Socket != null && newConnectionFactory.Socket.Connected)
                                    {
                                        connectionFactory = newConnectionFactory;
                                    }
                                }
                            }
                            // Sets the flag back to true so that, if the next ProcessTableLimits
                            // call succeeds, the method continues instead of returning.
                            LimitRead = true;
                        }
                        else
                        {
                            // With the controller panel hidden there is no reconnect, and the
                            // connection loop is told to stop. LimitRead stays false on this path,
                            // so the method returns once the loop ends.
                            BreakOutOfConnectionLoop = true;
                            Thread.Sleep(250);
                        }
                    }

                    // An early return skips the setup table, screen access and portal lookup, and
                    // leaves LoadCompleted false.
                    if (!LimitRead)
                        return;

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // Uses the SetupTableData member, not this method's setupTableData
                        // argument.
                        ProcessSetupTable(SetupTableData);
                        SetScreenAccess();
                    }));

                    // Cleared first, so a device without valid flash serial bytes ends with no
                    // portal details rather than those of an earlier device.
                    ConnectedDeviceDetails = null;

                    string deviceSerialNumber = "";

                    // A flash serial byte of 255 in any of the three positions skips the portal
                    // lookup.
                    if (ProductInfo != null && ProductInfo.FlashSerialNumber0 != 255 && ProductInfo.FlashSerialNumber1 != 255 && ProductInfo.FlashSerialNumber2 != 255)
                    {
                        // Each byte is padded to three digits, most significant first. Bytes 3 to
                        // 0 with values 1, 23, 200 and 7 give '001 023 200 007'.
                        deviceSerialNumber = ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                        string flashSerial = ProductInfo.FlashSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber0.ToString().PadLeft(3, '0');

                        if (flashSerial != "255 255 255")
                        {
                            // The portal lookup runs on the worker thread. It uses the formatted
                            // device serial and the calculated hardware release ID.
                            ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(PortalWCFUrl, deviceSerialNumber, true, ProductInfo.CalculatedHardwareReleaseID, false);
                        }
                    }
                }

                LoadCompleted = true;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured loading the connected device details. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Runs whether the load finished, returned early or failed, so a failed load does not
        /// leave the loading panel showing.
        /// </summary>
        private void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                }));
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the work completed event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Fills the device detail controls from a product record. IDs are turned into descriptions
        /// through lookup lists from TuningFactory, and the raw number is shown when an ID has no
        /// entry. The method sets controls directly, so it has to run on the UI thread, as the
        /// Dispatcher call in ProcessLoadConnectedDeviceDetails arranges.
        /// </summary>
        public void ProcessProductDetails(ProductV4 product)
        {
            try
            {
                if (product != null)
                {
                    // The lookup lists are fetched again on every call. The first four are fetched
                    // in English, and the hardware releases are fetched for the current customer
                    // code.
                    List<TuningLibrary.BL.Entities.ProductReleaseType.ProductReleaseType> ProductReleaseTypes = TuningFactory.ListProductReleaseTypes("english");
                    List<TuningLibrary.BL.Entities.HardwareClassType.HardwareClassType> HardwareClassTypes = TuningFactory.ListHardwareClassTypes("english");
                    List<TuningLibrary.BL.Entities.FirmwareClassType.FirmwareClassType> FirmwareClassTypes = TuningFactory.ListFirmwareClassTypes("english");
                    List<TuningLibrary.BL.Entities.FirmwareVersionType.FirmwareVersionType> FirmwareVersionTypes = TuningFactory.ListFirmwareVersionTypes();
                    List<TuningLibrary.BL.Entities.HardwareReleaseType.HardwareReleaseType> HardwareReleaseTypes = TuningFactory.ListHardwareReleaseTypes(ApplicationBranding.CustomerCode);

                    //populate the screen controls
                    //display flash ID first
                    string flashSerialNumber = ProductInfo.FlashSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber0.ToString().PadLeft(3, '0');
                    // Serial numbers are read from ProductInfo rather than from the product
                    // argument. The two are the same object when this is called from the load
                    // path.
                    string deviceSerialNumber = ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                    deviceSerialNumberTextBox.Text = deviceSerialNumber;

                    // An all-255 flash serial is shown as it is. Otherwise, when the flash bytes
                    // differ from device serial bytes 2 to 0, they are reformatted with two-digit
                    // padding. Flash bytes 2 to 0 with values 7, 6 and 5 then display as '07 06
                    // 05' instead of '007 006 005'. Values above 99 look the same either way.
                    if (flashSerialNumber != "255 255 255")
                    {
                        if (flashSerialNumber != ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0'))
                            flashSerialNumber = ProductInfo.FlashSerialNumber2.ToString().PadLeft(2, '0') + " " + ProductInfo.FlashSerialNumber1.ToString().PadLeft(2, '0') + " " + ProductInfo.FlashSerialNumber0.ToString().PadLeft(2, '0');
                    }

                    flashSerialNumberTextBox.Text = flashSerialNumber;

                    // A matching hardware release also picks the device picture from its
                    // description. Without a match, only the raw ID is shown and the picture is
                    // left unchanged.
                    var hardwareRelease = HardwareReleaseTypes.Find(h => h.ID == product.CalculatedHardwareReleaseID);
                    if (hardwareRelease != null)
                    {
                        hardwareReleaseTextBox.Text = hardwareRelease.Description;
                        TuningLibrary.BL.Methods.SharedDeviceMethods.SetDeviceImage(ApplicationBranding.CustomerCode, hardwareReleaseTextBox.Text, devicePictureBox);
                    }
                    else
                    {
                        hardwareReleaseTextBox.Text = product.CalculatedHardwareReleaseID.ToString();
                    }

                    // Product release, hardware class and firmware class use the same fallback as
                    // the hardware release: the description when the lookup finds the ID,
                    // otherwise the raw ID.
                    var productRelease = ProductReleaseTypes.Find(p => p.ID == product.ProductReleaseID);
                    if (productRelease != null)
                    {
                        productReleaseTextBox.Text = productRelease.Description;
                    }
                    else
                    {
                        productReleaseTextBox.Text = product.ProductReleaseID.ToString();
                    }

                    var hardwareClass = HardwareClassTypes.Find(h => h.ID == product.HardwareClassID);
                    if (hardwareClass != null)
                    {
                        hardwareClassTextBox.Text = hardwareClass.Description;
                    }
                    else
                    {
                        hardwareClassTextBox.Text = product.HardwareClassID.ToString();
                    }

                    var firmwareClass = FirmwareClassTypes.Find(f => f.ID == product.FirmwareClassID);
                    if (firmwareClass != null)
                    {
                        firmwareClassTextBox.Text = firmwareClass.Description;
                    }
                    else
                    {
                        firmwareClassTextBox.Text = product.FirmwareClassID.ToString();
                    }

                    //Reflect locks - first set text - Firmware number locked
                    if (product.FirmwareNumberLocked > 0)
                    {
                        // Zero means no program lock. Any positive value is shown as the locked
                        // program number.
                        programRestrictionTextBox.Text = "Restricted to program " + product.FirmwareNumberLocked;
                    }
                    else
                    {
                        programRestrictionTextBox.Text = "No restrictions";
                    }

                    //Firmware Type Locked
                    if (product.FirmwareTypeLocked > 0)
                    {
                        // Values 1 to 11 have named firmware types, and any other positive value
                        // is shown as a number. Zero or below shows 'No restrictions'.
                        switch (product.FirmwareTypeLocked)
                        {
                            case 1:
                                productNumberTextBox.Text = "Restricted to ECU";
                                break;
                            case 2:
                                productNumberTextBox.Text = "Restricted to TCU";
                                break;
                            case 3:
                                productNumberTextBox.Text = "Restricted to Cam Control";
                                break;
                            case 4:
                                productNumberTextBox.Text = "Restricted to Throttle by Wire";
                                break;
                            case 5:
                                productNumberTextBox.Text = "Restricted to Simulator";
                                break;
                            case 6:
                                productNumberTextBox.Text = "Restricted to Boost Control";
                                break;
                            case 7:
                                productNumberTextBox.Text = "Restricted to Serializer";
                                break;
                            case 8:
                                productNumberTextBox.Text = "Restricted to Test Program";
                                break;
                            case 9:
                                productNumberTextBox.Text = "Restricted to Recover Program";
                                break;
                            case 10:
                                productNumberTextBox.Text = "Restricted to WiFi Module";
                                break;
                            case 11:
                                productNumberTextBox.Text = "Restricted to Body Computer";
                                break;
                            default: productNumberTextBox.Text = "Restricted to firmware type " + product.FirmwareTypeLocked;
                                break;
                        }
                    }
                    else
                    {
                        productNumberTextBox.Text = "No restrictions";
                    }

                    //Software
                    programNumberTextBox.Text = product.FirmwareProgramNo.ToString();

                    // The version text is software.protocol, followed by the upper-cased firmware
                    // version description when FirmwareVersion has a lookup entry. For example, 3,
                    // 2 and a description of 'b' give '3.2.B'.
                    var firmwareVersion = FirmwareVersionTypes.Find(f => f.ID == product.FirmwareVersion);
                    if(firmwareVersion!=null)
                    {
                        versionTextBox.Text = product.SoftwareVersion.ToString() + "." + product.ProtocolVersion.ToString() + "." + firmwareVersion.Description.ToString().ToUpper();
                    }
                    else
                    {
                        versionTextBox.Text = product.SoftwareVersion.ToString() + "." + product.ProtocolVersion.ToString();
                    }
                    
                    brandCodeTextBox.Text = product.CalculatedCustomerCode.ToString();

                    // Bits 0 to 3 of DeviceStatus each choose one of two label texts, and a zero
                    // bit selects the first text. All four labels are then made visible.
                    if (Convert.ToInt32(SharedDeviceMethods.GetBit(product.DeviceStatus, 0)) == 0)
                    {
                        bootloaderLabel.Content = "Bootloader not present";
                    }
                    else
                    {
                        bootloaderLabel.Content = "Bootloader present";
                    }

                    if (Convert.ToInt32(SharedDeviceMethods.GetBit(product.DeviceStatus, 1)) == 0)
                    {
                        deviceStatusLabel.Content = "Flash ID";
                    }
                    else
                    {
                        deviceStatusLabel.Content = "Device ID";
                    }

                    if (Convert.ToInt32(SharedDeviceMethods.GetBit(product.DeviceStatus, 2)) == 0)
                    {
                        mobileCapableLabel.Content = "Mobile - No";
                    }
                    else
                    {
                        mobileCapableLabel.Content = "Mobile - Yes";
                    }

                    if (Convert.ToInt32(SharedDeviceMethods.GetBit(product.DeviceStatus, 3)) == 0)
                    {
                        flashMapLabel.Content = "Flash Map";
                    }
                    else
                    {
                        flashMapLabel.Content = "Device Map";
                    }

                    mobileCapableLabel.Visibility = Visibility.Visible;
                    deviceStatusLabel.Visibility = Visibility.Visible;
                    bootloaderLabel.Visibility = Visibility.Visible;
                    flashMapLabel.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error occured processing harware release data. Error: " + ex.ToString());
            }
        }

        public void ProcessSetupTable(byte[] data)
        {
            try
            {
                // A null array, or one shorter than five bytes, leaves the flash memory box as it
                // was. Otherwise byte 4 is shown.
                if (data != null && data.Length > 4)
                {
                    flashMemoryTextBox.Text = data[4].ToString();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error occured applying setup data to UI. Error: " + ex.ToString());
            }
        }
    }
}
