/*
 * Handles the main window's offline map writing, its device limit table parsing, login and logout,
 * and the rules that decide which device action buttons are shown. An opened map file is rebuilt
 * into a write buffer and sent on a BackgroundWorker through FlashMaphWrite, which pauses the
 * device connection thread, writes the buffer, rereads the setup table and product info, and
 * reprocesses the screen. SetScreenAccess recomputes screen access after a save or any login
 * change. It collapses the action buttons it manages, then reveals some of them based on product
 * release, serial number bytes, the portal record and the session user. Releases other than 0, 7
 * and 8 go on to OpenDeviceAccess once a portal record is found. Several failure paths set
 * BreakOutOfConnectionLoop and put a message in codeSpaceErasedLabel, and the methods share the
 * connection factory, SetupTableData, ProductInfo, ConnectedDeviceDetails and SessionUser.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Windows;

using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Methods;
using DeviceManager.WPF.Controls.Login;
using DeviceManager.WPF.Entities.User;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF
{
    public partial class MainWindow : Window
    {
        #region Map actions

        /// <summary>
        /// Offline open method
        /// </summary>
        /// <param name="path"></param>
        public void OpenMapOfflineOperation(string path)
        {
            // Any failure while reading or building the buffer is caught below, shown to the user
            // and logged, so nothing is thrown to the caller. That includes an OverflowException
            // from Convert.ToByte when the byte at 1792 is 254 or 255.
            try
            {
                // The file's bytes replace SetupTableData straight away, before any length check
                // or device write, so the window's copy holds the file contents even if the file
                // is later rejected.
                SetupTableData = GlobalMethods.ReadSetupDataFromFile(path);

                // Index 1792 is read below, so the file must be at least 1793 bytes long. Shorter
                // files are rejected with the compatibility warning.
                if (SetupTableData.Length >= 1793)
                {
                    // The buffer is one byte longer than the file because the file is shifted
                    // right by one to make room for the leading command byte. For example, a
                    // 1793-byte file gives a 1794-byte buffer in which file byte i sits at index i
                    // + 1.
                    byte[] newSetupBytes = new byte[SetupTableData.Length + 1];

                    // Get setup byetes
                    SetupTableData.CopyTo(newSetupBytes, 1);

                    // Copy command
                    newSetupBytes[0] = 251;

                    // Advanced function bit
                    newSetupBytes[1793] = Convert.ToByte((SetupTableData[1792] + 2));

                    // The array was just allocated, so this test passes whenever the code gets
                    // this far.
                    if (newSetupBytes != null)
                    {
                        // Only the start of the background write is guarded here. Errors raised
                        // inside FlashMaphWrite are caught and logged by that method itself.
                        try
                        {
                            // The wait panel is shown through the dispatcher so that it appears
                            // before the worker starts.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                this.loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                                this.loadingPleaseWaitPanelText.Text = "Writing file to device...";
                            }));

                            // The write runs on a worker thread so the window stays responsive
                            // while FlashMaphWrite sleeps and waits for the serial reply.
                            // WorkerCompleted is called once DoWork returns.
                            var worker = new BackgroundWorker { WorkerReportsProgress = true };
                            // The lambda captures newSetupBytes. Because that local belongs to
                            // this call only, every open operation sends its own buffer.
                            worker.DoWork += (obj, e) => this.FlashMaphWrite(newSetupBytes);
                            worker.RunWorkerCompleted += this.WorkerCompleted;
                            // The method returns right after this call, while the write is still
                            // in progress.
                            worker.RunWorkerAsync();
                        }
                        catch (Exception exc)
                        {
                            // If the worker could not be started, the wait panel shown above is
                            // hidden again so the window is not left in a loading state.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                this.loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                                this.loadingPleaseWaitPanelText.Text = "";

                                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, 
                                    "An error occured reading and processing the selected map file.", "Error", 
                                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            }));

                            // The error is logged after the message box on the UI thread has been
                            // closed, because Dispatcher.Invoke waits for the dialog.
                            TuningFactory.LogError("An error occured starting the writing file to the device. Error: " + exc.ToString());
                        }
                    }
                    else
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, 
                            "No setup table data in file.", "Missing fields", System.Windows.MessageBoxButton.OK, 
                            System.Windows.MessageBoxImage.Error);
                }
                else
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, 
                        "The map file is not compatible with the device manager! Please try another file.", 
                        "Not compatible", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Reached for file read failures and for any exception while building the buffer.
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, 
                    "An error occured reading and processing the selected map file.", "Error", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                TuningFactory.LogError("An error occured reading and processing the selected map file. Error: " + ex.ToString());
            }
        }

        #endregion

        #region Device setup table operations

        /// <summary>
        /// Runs on the BackgroundWorker thread started by OpenMapOfflineOperation, so every UI
        /// change goes through the dispatcher. The success test expects the device to echo the
        /// first byte of the command's data as the first byte of its reply. On success, the
        /// device's setup table and product info are read back and the screen is rebuilt.
        /// </summary>
        public void FlashMaphWrite(byte[] mapData)
        {
            // Exceptions are logged and not rethrown. Execution therefore always falls through to
            // the lines after the catch, which restore the connection flags.
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.loadingPleaseWaitPanelText.Text = "Saving...";
                }));

                // Asks the connection thread to stand aside while this method uses the serial
                // link. The 200 ms sleep gives it time to do so before the write.
                PauseDeviceConnectionThread = true;

                Thread.Sleep(200);

                // The command carries the whole map buffer, including the leading command byte
                // placed in it by OpenMapOfflineOperation.
                Command command = new Command(CommandType.CloneWrite, mapData);

                // Writes over the configured link and returns the device's reply, using the
                // Bluetooth device setting and delay from the view model.
                var writeResponse = connectionFactory.WriteToSerial(command, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                // All three conditions must hold. A null reply, an empty reply, or a first byte
                // that differs from the command's first data byte is treated as a failed save.
                if (writeResponse != null && writeResponse.Length > 0 && writeResponse[0] == command.CommandData[0])
                {
                    // Everything from here to the end of this branch runs on the UI thread,
                    // including the 1000 ms sleep and the serial read of the new setup table. The
                    // window is unresponsive for that time.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.loadingPleaseWaitPanelText.Text = "Loading, Please wait...";

                        this.statusLabel.Content = "Save was successful.";

                        // Clear old commands
                        commands.Clear();

                        // Waits before reading back so the device has time to apply the new table.
                        System.Threading.Thread.Sleep(1000);

                        // Reads the setup table that the device now holds. The screen is rebuilt
                        // from this table, not from the file that was written.
                        var deviceNewSetupData = connectionFactory.ReadSetupDataTable();

                        // A null or empty read leaves SetupTableData holding the file contents and
                        // shows a reconnect message instead.
                        if (deviceNewSetupData != null && deviceNewSetupData.Length > 0)
                        {
                            // This call is already on the UI thread. Dispatcher.Invoke runs the
                            // delegate directly and synchronously when called from the
                            // dispatcher's own thread.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                // Order matters here. SetupTableData and ProductInfo must both be
                                // refreshed before ProcessSetupTable and SetScreenAccess, because
                                // SetScreenAccess reads ProductInfo and index 4 of SetupTableData.
                                this.SetupTableData = deviceNewSetupData;

                                // Product info is read again from the device through the
                                // connection factory, and then decoded by the V4 byte-array
                                // reader.
                                ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(SharedDeviceMethods.ReadProductInfoData(connectionFactory, false));

                                this.ProcessProductDetails(ProductInfo);

                                // Process setup table data
                                this.ProcessSetupTable(SetupTableData);

                                // Process screen max values
                                this.SetScreenAccess();
                            }));

                            // The success message appears only after the screen has been rebuilt,
                            // and the connection image is set once it is closed.
                            MessageBox.Show(System.Windows.Application.Current.MainWindow, 
                                "The map was saved successfully to the device.", "Success", 
                                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                            // Marks the link as connected only on a full successful save and
                            // read-back.
                            this.SetConnectionImage("connected");
                        }
                        else
                        {
                            // The write itself succeeded, but the device could not be read back,
                            // so the user is told to reconnect.
                            MessageBox.Show(System.Windows.Application.Current.MainWindow, 
                                "An error occured reading the device new data after the download. Please reconnect the " +
                                "device and try again.", "Error", System.Windows.MessageBoxButton.OK, 
                                System.Windows.MessageBoxImage.Error);
                        }
                    }));
                }
                else
                {
                    // A missing or mismatched reply leaves SetupTableData holding the file
                    // contents that were just written.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBox.Show(System.Windows.Application.Current.MainWindow, 
                            "The save operation was not successful. Please try again!", "Warning", 
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

                        statusLabel.Content = "Save was not successful. Please try again.";

                        // The connection image is set to pending rather than connected, because
                        // the state of the device after a failed write is unknown.
                        this.SetConnectionImage("pending");
                    }));
                }
            }
            catch (Exception ex)
            {
                // Only logged. The user sees no message for exceptions raised inside this method.
                TuningFactory.LogError("An error occured during a major flash process. Error: " + ex.ToString());
            }

            // Both flags are reset after every attempt, whether it succeeded, failed or threw, so
            // the connection thread resumes.
            this.DeviceConnectionLive = true;

            // Cleared last, once DeviceConnectionLive has been set, so the resumed connection
            // thread sees the link marked live.
            PauseDeviceConnectionThread = false;
        }

        /// <summary>
        /// Returns true only when the limit table read from the device contains the end marker
        /// triplet (250, 250, 250). It returns false when there is no connection factory, when the
        /// table is null or empty, when the marker is missing, or when an exception occurs.
        /// </summary>
        public bool ProcessTableLimits()
        {
            // Any exception, including one from the serial read, is shown in a message box on the
            // UI thread and turned into a false return.
            try
            {
                if (connectionFactory != null)
                {
                    // The bytes are read as a flat sequence of triplets: table ID, minimum value,
                    // maximum value.
                    byte[] LimitTableData = connectionFactory.ReadLimitTable();

                    if (LimitTableData != null && LimitTableData.Length > 0)
                    {
                        // These locals hold the triplet currently being assembled. The three flags
                        // record which of its fields have been filled.
                        int currentTableID = 0;
                        int currentMinValue = 0;
                        int currentMaxValue = 0;

                        bool captureTableID = false;
                        bool captureMinValue = false;
                        bool captureMaxValue = false;

                        // A finished triplet is passed on at the start of the next iteration, so
                        // it is handled only when a further byte follows it. For example, [3, 0,
                        // 0, 250, 250, 250] hands (3, 0, 0) on when the first 250 is read, and
                        // then stops at the end marker.
                        foreach (var item in LimitTableData)
                        {
                            // Write current table limits
                            if (captureTableID && captureMinValue && captureMaxValue)
                            {
                                // Passes the finished triplet on, then clears the flags so the
                                // current byte starts a new table ID.
                                ProcessTableLimitDataSet(currentTableID, currentMinValue, currentMaxValue);

                                // The flags are cleared together so the next three bytes fill ID,
                                // min and max in that order again.
                                captureTableID = false;
                                captureMinValue = false;
                                captureMaxValue = false;
                            }

                            // The first unset flag decides which field the current byte fills.
                            // Each byte therefore fills exactly one field.
                            if (captureTableID == false)
                            {
                                // Each byte is widened to an int, so values range from 0 to 255.
                                currentTableID = Convert.ToInt32(item);
                                captureTableID = true;
                            }
                            else if (captureMinValue == false)
                            {
                                // Second byte of the triplet.
                                currentMinValue = Convert.ToInt32(item);
                                captureMinValue = true;
                            }
                            else
                            {
                                // Third byte of the triplet. After it, the triplet is complete and
                                // is checked for the end marker below.
                                currentMaxValue = Convert.ToInt32(item);
                                captureMaxValue = true;
                            }

                            // End process when last table read
                            if (captureMaxValue && captureMinValue && captureTableID && currentMinValue == 250 && currentMaxValue == 250 && currentTableID == 250)
                                return true;
                        }
                    }
                    else
                        return false;
                }

                // Reached when there is no connection factory, or when the loop runs out of bytes
                // without meeting the end marker.
                return false;
            }
            catch (Exception ex)
            {
                // The message is marshalled to the UI thread because the limit table may be read
                // from a non-UI thread.
                this.Dispatcher.Invoke(new Action(() => MessageBox.Show(System.Windows.Application.Current.MainWindow, "Error occured reading the command (250) response. Please contact " +
                    "your service provider. Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error)));
                // The failure is reported only through this return value and the message box.
                // Nothing is logged here.
                return false;
            }
        }

        /// <summary>
        /// Hides the digital readout panel for table IDs 0 to 14 whose limits are both zero.
        /// Nonzero limits and IDs outside that range leave the panels unchanged, and no panel is
        /// ever made visible again here.
        /// </summary>
        public void ProcessTableLimitDataSet(int tableID, int minValue, int maxValue)
        {
            // Failures are logged only. A single bad triplet does not stop the caller's loop.
            try
            {
                // Switches to the UI thread because ProcessTableLimits may run off it.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Each table ID maps to one panel. Every case uses the same rule: min and max
                    // both zero hide the panel.
                    switch (tableID)
                    {
                        // Table 0 maps to the RPM panel.
                        case 0:
                            // Hidden only when both limits are zero. For example, (0, 0, 0) hides
                            // the RPM panel, while (0, 0, 1) leaves it as it is.
                            if (minValue == 0 && maxValue == 0)
                                this.rpmDigitalPanel.Visibility = Visibility.Hidden;

                            // Every case ends with a break, so only one panel can be affected per
                            // call.
                            break;
                        // Table 1 maps to the speed panel.
                        case 1:
                            if (minValue == 0 && maxValue == 0)
                                this.speedDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                        // Table 2 maps to the MAP panel.
                        case 2:
                            if (minValue == 0 && maxValue == 0)
                                this.mapDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                        // Table 3 maps to the throttle TPS panel.
                        case 3:
                            if (minValue == 0 && maxValue == 0)
                                this.throttleTPSDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                        // Table 4 maps to the lambda panel.
                        case 4:
                            if (minValue == 0 && maxValue == 0)
                                this.lambdaDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                        // Table 5 maps to the water temperature panel.
                        case 5:
                            if (minValue == 0 && maxValue == 0)
                                this.waterTemperatureDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                        // Table 6 maps to the air temperature panel.
                        case 6:
                            if (minValue == 0 && maxValue == 0)
                                this.airTemperatureDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                        // Table 7 maps to the pot panel.
                        case 7:
                            if (minValue == 0 && maxValue == 0)
                                this.potDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                        // Table 8 maps to the battery panel.
                        case 8:
                            if (minValue == 0 && maxValue == 0)
                                this.batteryDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                        // Table 9 maps to the altitude panel.
                        case 9:
                            if (minValue == 0 && maxValue == 0)
                                this.altitudeDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                        // Table 10 maps to the fuel pressure panel.
                        case 10:
                            if (minValue == 0 && maxValue == 0)
                                this.fuelPressureDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                        // Table 11 maps to the down switch panel.
                        case 11:
                            if (minValue == 0 && maxValue == 0)
                                this.downSwitchDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                        // Table 12 maps to the up switch panel.
                        case 12:
                            if (minValue == 0 && maxValue == 0)
                                this.upSwitchDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                        // Table 13 maps to the pedal TPS panel.
                        case 13:
                            if (minValue == 0 && maxValue == 0)
                                this.pedalTPSDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                        // Table 14 maps to the error code panel. It is the last ID handled.
                        case 14:
                            if (minValue == 0 && maxValue == 0)
                                this.errorCodeDigitalPanel.Visibility = Visibility.Hidden;

                            break;
                    }
                }));
            }
            catch (Exception ex)
            {
                // The error is logged, but the triplet values are not included in the log text.
                TuningFactory.LogError("Error occured setting limits. Error: " + ex.ToString());
            }
        }

        #endregion

        #region User section events

        /// <summary>
        /// Login clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuLogin_Click(object sender, RoutedEventArgs e)
        {
            // The menu item and loginButton_Click share DoLogin, so both obey the same
            // single-window rule.
            this.DoLogin();
        }

        /// <summary>
        /// Logout click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuLogout_Click(object sender, RoutedEventArgs e)
        {
            // The menu item and logoutButton_Click share DoLogout, so both ask for confirmation.
            this.DoLogout();
        }

        /// <summary>
        /// Logout button click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void logoutButton_Click(object sender, RoutedEventArgs e)
        {
            this.DoLogout();
        }

        /// <summary>
        /// Login click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void loginButton_Click(object sender, RoutedEventArgs e)
        {
            this.DoLogin();
        }

        /// <summary>
        /// Close the application
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuExit_Click(object sender, RoutedEventArgs e)
        {
            // Closes the main window, so any window close handling runs as it normally would.
            this.Close();
        }

        /// <summary>
        /// Do the login
        /// </summary>
        public void DoLogin()
        {
            // Errors while creating or showing the dialog are logged only.
            try
            {
                // The field is non-null while a login window exists, which stops a second one from
                // opening. SetSessionLoginDetails and CloseLoginWindowCallback both reset it to
                // null.
                if (loginWindow == null)
                {
                    // Passes in the login-success and window-close callbacks, the remembered email
                    // address setting and the security service URL.
                    loginWindow = new Login(this.SetSessionLoginDetails, this.CloseLoginWindowCallback, ConfigurationMethods.RetrieveSettings("RememberEmailAddress", TypeCode.String), this.SecurityWCFUrl);
                    loginWindow.Owner = this;
                    // ShowDialog is modal, so this call does not return until the login window is
                    // closed.
                    loginWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the login window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Logout callback
        /// </summary>
        public void CloseLoginWindowCallback()
        {
            // Clearing the field lets the next DoLogin open a fresh window.
            try
            {
                this.loginWindow = null;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the close login window callback method. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Do the logout
        /// </summary>
        public void DoLogout()
        {
            try
            {
                // The logout goes ahead only if the user answers Yes. Any other answer leaves the
                // session unchanged.
                if (System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, 
                    "You are about to logout. Are you sure you want to continue?", "Logout", MessageBoxButton.YesNo, 
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // A null user is how this class represents being logged out.
                    // SetSessionLoginDetails resets the labels and then recomputes screen access.
                    this.SetSessionLoginDetails(null);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured logging out. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds button visibility from scratch. It first collapses the action buttons and sets
        /// login/logout from SessionUser, then decides from ProductInfo which buttons to reveal.
        /// Later steps set control properties directly rather than through the dispatcher, so
        /// callers run it on the UI thread, as FlashMaphWrite and SetSessionLoginDetails do.
        /// </summary>
        public void SetScreenAccess()
        {
            // Failures, including those from portal lookups, are logged and leave whatever
            // visibility had been set up to that point.
            try
            {
                // The reset happens first, so any button left visible from an earlier call is
                // hidden unless the rules below show it again.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.recoverDeviceButton.Visibility = Visibility.Collapsed;
                    this.upgradeDeviceButton.Visibility = Visibility.Collapsed;
                    this.serialiseDeviceButton.Visibility = Visibility.Collapsed;
                    this.printBarcodeButton.Visibility = Visibility.Collapsed;
                    this.assignDeviceButton.Visibility = Visibility.Collapsed;
                    this.fileOpenButton.Visibility = Visibility.Collapsed;
                    this.fileMenu.Visibility = Visibility.Collapsed;

                    this.logoutButton.Visibility = Visibility.Collapsed;
                    this.loginButton.Visibility = Visibility.Visible;
                    this.menuLogout.Visibility = Visibility.Collapsed;
                    this.menuLogin.Visibility = Visibility.Visible;

                    this.uploadFirmwareButton.Visibility = Visibility.Collapsed;

                    // With a session user, the logout controls replace the login controls.
                    if (this.SessionUser != null)
                    {
                        this.logoutButton.Visibility = Visibility.Visible;
                        this.loginButton.Visibility = Visibility.Collapsed;
                        this.menuLogout.Visibility = Visibility.Visible;
                        this.menuLogin.Visibility = Visibility.Collapsed;
                    }
                }));

                // Without product info, only the reset above applies and no device actions are
                // offered.
                if (ProductInfo != null)
                {
                    // A product release ID of 0 gets no further checks. The message is shown and
                    // the connection loop is asked to stop.
                    if (ProductInfo.ProductReleaseID == 0)
                    {
                        this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                        this.codeSpaceErasedLabel.Content = "Product release not initialised! Contact manufacturer!";

                        this.BreakOutOfConnectionLoop = true;
                    }
                    else
                    {
                        // Firmware upload is offered only while the link is live, bit 0 of
                        // DeviceStatus is set and a connection factory exists.
                        if (DeviceConnectionLive && ProductInfo != null && Convert.ToInt32(SharedDeviceMethods.GetBit(ProductInfo.DeviceStatus, 0)) == 1)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                if (connectionFactory != null)
                                    this.uploadFirmwareButton.Visibility = Visibility.Visible;
                            }));
                        }

                        // The four device serial bytes are joined from byte 3 down to byte 0, each
                        // padded to three digits. For example, 1, 23, 4 and 56 give "001 023 004
                        // 056".
                        string useDeviceSerialNumber = ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                        // Only three flash serial bytes exist. They are joined from byte 2 down to
                        // byte 0 in the same three-digit format.
                        string useFlashSerialNumber = ProductInfo.FlashSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber0.ToString().PadLeft(3, '0');

                        // Looks up the device on the portal by its four-byte serial. A null result
                        // means no record was returned, and later branches rely on that.
                        this.ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(this.PortalWCFUrl, useDeviceSerialNumber, true, ProductInfo.CalculatedHardwareReleaseID, false);

                        if (useDeviceSerialNumber != useFlashSerialNumber)
                        {
                            // The same flash bytes are re-padded to two digits, so the comparison
                            // matches only when all three flash bytes are 99.
                            if (ProductInfo.FlashSerialNumber2.ToString().PadLeft(2, '0') + " " + ProductInfo.FlashSerialNumber1.ToString().PadLeft(2, '0') + " " + ProductInfo.FlashSerialNumber0.ToString().PadLeft(2, '0') == "99 99 99")
                            {
                                // Recovery is offered only when the portal record forces
                                // classification and the release ID is 1 to 6, or above 8.
                                if (this.ConnectedDeviceDetails != null && this.ConnectedDeviceDetails.ForceAllowClassification == true && ProductInfo.ProductReleaseID > 0 && (ProductInfo.ProductReleaseID < 7 || ProductInfo.ProductReleaseID > 8))
                                {
                                    // Allow recover
                                    this.recoverDeviceButton.Visibility = Visibility.Visible;
                                    // Returning here skips all release-specific rules, so recover
                                    // is the only action offered.
                                    return;
                                }
                                else
                                {
                                    // In every other case with all flash bytes at 99, the error is
                                    // shown and the connection loop is asked to stop.
                                    this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                    this.codeSpaceErasedLabel.Content = "Code space is erased! Contact manufacturer!";

                                    this.BreakOutOfConnectionLoop = true;
                                    return;
                                }
                            }
                        }

                        // Release 7 actions are offered only to a user whose company type is 4 or
                        // whose company ID is 1. Other users get no release 7 actions.
                        if (ProductInfo.ProductReleaseID == 7)
                        {
                            // The tests below are tried in order, so exactly one of the three
                            // actions is offered.
                            if (this.SessionUser != null && (this.SessionUser.Company.CompanyTypeID == 4 /*Manufacturer*/ || this.SessionUser.Company.CompanyID == 1))
                            {
                                // All three flash bytes must differ from 255 to count as set. A
                                // single 255 byte falls through to the setup table test.
                                if (ProductInfo.FlashSerialNumber0 != 255 && ProductInfo.FlashSerialNumber1 != 255 && ProductInfo.FlashSerialNumber2 != 255)
                                {
                                    // Allow barcode reprint
                                    this.printBarcodeButton.Visibility = Visibility.Visible;
                                }
                                else if (SetupTableData[4] != 255)
                                {
                                    // Enable serialisation page
                                    this.serialiseDeviceButton.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    // Enabling file open
                                    this.fileOpenButton.Visibility = Visibility.Visible;
                                    // Reached when the flash serial is unset and setup table byte
                                    // 4 is 255.
                                    this.fileMenu.Visibility = Visibility.Visible;
                                }
                            }
                        }
                        else if (ProductInfo.ProductReleaseID == 8)
                        {
                            // Old Serial
                            this.fileOpenButton.Visibility = Visibility.Visible;
                            // Release 8 opens file access without any login or portal check.
                            this.fileMenu.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            // For releases 9 and 10, barcode printing needs a company ID 1 user
                            // whose user type is 3 or 4, plus a fully set flash serial.
                            if ((ProductInfo.ProductReleaseID == 9 || ProductInfo.ProductReleaseID == 10) && SessionUser != null && SessionUser.Company.CompanyID == 1)
                            {
                                if ((SessionUser.UserTypeID == 3 || SessionUser.UserTypeID == 4) && ProductInfo.FlashSerialNumber0 != 255 && ProductInfo.FlashSerialNumber1 != 255 && ProductInfo.FlashSerialNumber2 != 255)
                                {
                                    //Print barcode's
                                    this.printBarcodeButton.Visibility = Visibility.Visible;
                                }
                            }

                            // When the first portal lookup succeeded, OpenDeviceAccess decides the
                            // remaining actions. Otherwise a second lookup is tried below, but
                            // only if the flash serial is set.
                            if (this.ConnectedDeviceDetails != null) OpenDeviceAccess(useDeviceSerialNumber, useFlashSerialNumber);
                            else
                            {
                                // An unset flash serial, with any byte at 255, leaves the screen
                                // with only the reset state.
                                if (ProductInfo.FlashSerialNumber0 != 255 && ProductInfo.FlashSerialNumber1 != 255 && ProductInfo.FlashSerialNumber2 != 255)
                                {
                                    // The flash string is compared with device bytes 2 to 0 in the
                                    // same three-digit format. On a mismatch, the lookup key
                                    // becomes the flash bytes padded to two digits, such as "12 34
                                    // 56".
                                    if (useFlashSerialNumber != ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0'))
                                    {
                                        useDeviceSerialNumber = ProductInfo.FlashSerialNumber2.ToString().PadLeft(2, '0') + " " + ProductInfo.FlashSerialNumber1.ToString().PadLeft(2, '0') + " " + ProductInfo.FlashSerialNumber0.ToString().PadLeft(2, '0');
                                    }

                                    // The second lookup uses either the original four-byte serial
                                    // or the two-digit flash form chosen just above.
                                    this.ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(this.PortalWCFUrl, useDeviceSerialNumber, true, ProductInfo.CalculatedHardwareReleaseID, false);

                                    // A null result is first reported as a lost connection. The
                                    // message is refined only if a public site can be reached.
                                    if (this.ConnectedDeviceDetails == null)
                                    {
                                        this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                        this.codeSpaceErasedLabel.Content = "No internet connection!";

                                        try
                                        {
                                            // If the request succeeds, the network is up, so the
                                            // text switches to saying the device is not on the
                                            // portal. Any exception is swallowed and leaves the
                                            // first message.
                                            using (var client = new WebClient())
                                            using (client.OpenRead("http://www.google.com"))
                                                this.codeSpaceErasedLabel.Content = "Device not detected on the portal!";
                                        }
                                        catch { }
                                    }
                                    else this.OpenDeviceAccess(useDeviceSerialNumber, useFlashSerialNumber);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged only. No message is shown to the user.
                TuningFactory.LogError("An error occured setting the screen access. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Needs ConnectedDeviceDetails to be non-null, because it is dereferenced straight away.
        /// Both callers in SetScreenAccess check this first. It works through forced recovery,
        /// release-specific buttons, firmware upgrade or downgrade, and then the portal upgrade
        /// checks, and stops at the first rule that applies.
        /// </summary>
        public void OpenDeviceAccess(string useDeviceSerialNumber, string useFlashSerialNumber)
        {
            // A forced classification from the portal overrides every other rule and offers only
            // recovery.
            if (this.ConnectedDeviceDetails.ForceAllowClassification == true)
            {
                // Allow recover
                this.recoverDeviceButton.Visibility = Visibility.Visible;
                return;
            }

            // Loader with no chip
            if (ProductInfo.ProductReleaseID == 1 || ProductInfo.ProductReleaseID == 2 || ProductInfo.ProductReleaseID == 3 || ProductInfo.ProductReleaseID == 4 || ProductInfo.ProductReleaseID == 5 || ProductInfo.ProductReleaseID == 6)
            {
                // Releases 1 to 6 can only be assigned. That needs a fully set flash serial and an
                // open connection, and the method stops here either way.
                if (ProductInfo.FlashSerialNumber0 != 255 && ProductInfo.FlashSerialNumber1 != 255 && ProductInfo.FlashSerialNumber2 != 255 && connectionFactory != null)
                {
                    this.assignDeviceButton.Visibility = Visibility.Visible;
                    return;
                }
                else
                    return;
            }
            else if (ProductInfo.ProductReleaseID == 9 || ProductInfo.ProductReleaseID == 10)
            {
                // Enabling file open
                this.fileOpenButton.Visibility = Visibility.Visible;
                // Releases 9 and 10 get file access and then continue to the firmware and portal
                // checks. Any other release stops here.
                this.fileMenu.Visibility = Visibility.Visible;
            }
            else
                return;

            // The remaining checks need a fully set flash serial. A 255 in any flash byte ends the
            // method with only file access shown.
            if (ProductInfo.FlashSerialNumber0 != 255 && ProductInfo.FlashSerialNumber1 != 255 && ProductInfo.FlashSerialNumber2 != 255)
            {
                TuningFactory.ListFirmwareVersionTypes();

                // Upgrade is offered for release 10 on firmware 5 with hardware release 6 or 7,
                // but only while bit 1 of DeviceStatus is clear.
                if (ProductInfo.ProductReleaseID == 10 && ProductInfo.FirmwareVersion == 5)
                {
                    if (ProductInfo.CalculatedHardwareReleaseID == 6 || ProductInfo.CalculatedHardwareReleaseID == 7)
                    {
                        if (Convert.ToInt32(SharedDeviceMethods.GetBit(ProductInfo.DeviceStatus, 1)) == 0)
                        {
                            // Enable upgrade page
                            this.upgradeDeviceButton.Visibility = Visibility.Visible;
                            return;
                        }
                    }
                }
                // The mirror case: downgrade is offered for release 9 on firmware 1 with hardware
                // release 6 or 7, but only while bit 1 of DeviceStatus is set.
                if (ProductInfo.ProductReleaseID == 9 && ProductInfo.FirmwareVersion == 1)
                {
                    if (ProductInfo.CalculatedHardwareReleaseID == 6 || ProductInfo.CalculatedHardwareReleaseID == 7)
                    {
                        if (Convert.ToInt32(SharedDeviceMethods.GetBit(ProductInfo.DeviceStatus, 1)) == 1)
                        {
                            // Enable downgrade page
                            this.downgradeDeviceButton.Visibility = Visibility.Visible;
                            return;
                        }
                    }
                }

                // When the flash serial matches device bytes 2 to 0, in the same three-digit form,
                // the device counts as already flashed and no upgrade checks run.
                if (useFlashSerialNumber == ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0'))
                {
                    // The success message appears once, after a portal action. The flag is then
                    // cleared, so the next pass hides the label instead.
                    if (portalActionPerformed == true)
                    {
                        portalActionPerformed = false;

                        this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                        this.codeSpaceErasedLabel.Content = "Device was successfully upgraded on the portal";
                    }
                    else
                        this.codeSpaceErasedLabel.Visibility = Visibility.Hidden;

                    // Flashed
                    return;
                }
                else
                {
                    // The upgrade checks run only for an 8-character serial, which the two-digit
                    // flash form from SetScreenAccess produces when every flash byte is at most 99
                    // (e.g. "12 34 56"). The three-digit, four-group form is 15 characters and
                    // skips them.
                    if (useDeviceSerialNumber.Length == 8)
                    {
                        // Check type not locked
                        if (ProductInfo.FirmwareNumberLocked > 0)
                        {
                            // Error code 4 means the device's firmware number is locked. Each
                            // failed check shows its code and asks the connection loop to stop.
                            this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                            this.codeSpaceErasedLabel.Content = "Upgrade not possible. Error code: 4";

                            BreakOutOfConnectionLoop = true;
                            return;
                        }

                        // No serial number can exist on device
                        if (this.ConnectedDeviceDetails.OldSerialNo != null && this.ConnectedDeviceDetails.OldSerialNo.Trim() != "")
                        {
                            // Error code 1 means the portal record already has an old serial
                            // number.
                            this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                            this.codeSpaceErasedLabel.Content = "Upgrade not possible. Error code: 1";

                            BreakOutOfConnectionLoop = true;
                            return;
                        }

                        // Check for that hardware class, firmware number locked and customer is the same on the new units
                        if (this.ConnectedDeviceDetails.HardwareClassTypeID != ProductInfo.HardwareClassID || this.ConnectedDeviceDetails.FirmwareNumberLocked != ProductInfo.FirmwareNumberLocked || this.ConnectedDeviceDetails.CustomerCode != ProductInfo.CalculatedCustomerCode)
                        {
                            // Error code 3 means the hardware class, firmware lock or customer
                            // code differs between the portal record and the device.
                            this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                            this.codeSpaceErasedLabel.Content = "Upgrade not possible. Error code: 3";

                            BreakOutOfConnectionLoop = true;
                            return;
                        }

                        // Check that the upgrade unit does not exist on portal
                        string theUsedSerialNumber = ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                        // Error code 2 means a portal record already exists for the device's full
                        // four-byte serial.
                        Device oldDevice = SharedDeviceMethods.GetPortalDetails(this.PortalWCFUrl, theUsedSerialNumber, true, ProductInfo.CalculatedHardwareReleaseID, false);

                        if (oldDevice != null)
                        {
                            this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                            this.codeSpaceErasedLabel.Content = "Upgrade not possible. Error code: 2";

                            BreakOutOfConnectionLoop = true;
                            return;
                        }

                        // Upgrade is offered only when the portal record has no old serial and no
                        // firmware lock, the hardware class is positive and the device is
                        // unlocked.
                        if ((this.ConnectedDeviceDetails.OldSerialNo == null || this.ConnectedDeviceDetails.OldSerialNo.Trim() == ""))
                        {
                            if (this.ConnectedDeviceDetails.FirmwareNumberLocked == 0 && ProductInfo.HardwareClassID > 0)
                            {
                                if (ProductInfo.FirmwareNumberLocked == 0)
                                {
                                    // Allow upgrade
                                    this.upgradeDeviceButton.Visibility = Visibility.Visible;
                                    return;
                                }
                            }
                        }

                        // Reached when the upgrade conditions above do not all hold. The label
                        // then shows the success text.
                        this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                        this.codeSpaceErasedLabel.Content = "Device was successfully upgraded on the portal";
                    }
                }
            }
        }

        /// <summary>
        /// Set the details of the login user
        /// </summary>
        /// <param name="userDetails"></param>
        public void SetSessionLoginDetails(User userDetails)
        {
            // Errors are logged, and screen access is not recomputed for that call.
            try
            {
                // Stored before anything else, so that SetScreenAccess, which runs last, sees the
                // new user or null.
                this.SessionUser = userDetails;

                if (this.SessionUser != null)
                {
                    // Default the page back to the start 
                    ConfigurationMethods.SaveSettings("LastUsedBoardNumber", "");
                    // The last used board and batch numbers are cleared on login as well as on
                    // logout.
                    ConfigurationMethods.SaveSettings("LastUsedBatchNumber", "");

                    this.loggedInUserDetailsLabel.Content = this.SessionUser.FirstName + " " + this.SessionUser.LastName;
                    // Reads SessionUser.Company, so a user whose company is null goes to the catch
                    // and is logged.
                    this.loggedInUserCompanyLabel.Content = this.SessionUser.Company.Name;

                    this.logoutButton.Visibility = Visibility.Visible;
                    this.loginButton.Visibility = Visibility.Collapsed;

                    this.menuLogout.Visibility = Visibility.Visible;
                    this.menuLogin.Visibility = Visibility.Collapsed;

                    // Remember email address
                    if (ConfigurationMethods.RetrieveSettings("RememberEmailAddress", TypeCode.String) != this.SessionUser.EmailAddress)
                        ConfigurationMethods.SaveSettings("RememberEmailAddress", this.SessionUser.EmailAddress);

                    if (loginWindow != null)
                    {
                        // Closes and forgets the login window on success, so a later DoLogin can
                        // open a new one.
                        loginWindow.Close();
                        loginWindow = null;
                    }
                }
                else
                {
                    ConfigurationMethods.SaveSettings("LastUsedBoardNumber", "");
                    ConfigurationMethods.SaveSettings("LastUsedBatchNumber", "");

                    this.loggedInUserDetailsLabel.Content = "Not logged in";
                    this.loggedInUserCompanyLabel.Content = "Not logged in";

                    this.logoutButton.Visibility = Visibility.Collapsed;
                    this.loginButton.Visibility = Visibility.Visible;

                    this.menuLogout.Visibility = Visibility.Collapsed;
                    this.menuLogin.Visibility = Visibility.Visible;
                }

                // Run in both branches because button access depends on the session user as well
                // as on the device.
                this.SetScreenAccess();
            }
            catch (Exception ex)
            {
                // Logged only. The session field keeps whatever value it was set to before the
                // failure.
                TuningFactory.LogError("An error occure setting the session logged in user details. Error: " + ex.ToString());
            }
        }

        #endregion

        /// <summary>
        /// Handle the offline file open button click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void fileOpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button is disabled while the file opens, to block repeat clicks.
                this.fileOpenButton.IsEnabled = false;
                this.OpenUnitFile();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the file open button click event. Error: " + ex.ToString());
            }

            // Re-enabled after the catch, so it comes back even if opening the file threw.
            this.fileOpenButton.IsEnabled = true;
        }

        /// <summary>
        /// Handle the offline file open click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuFileOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The menu path opens the file in the same way as the button but does not disable
                // anything.
                this.OpenUnitFile();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the menu file open click event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Handle the menu about click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuAbout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Show is non-modal, so each click opens another release notes window while the
                // main window stays usable.
                DeviceManager.WPF.Controls.ReleaseNotes.ReleaseNotes relNotes = new Controls.ReleaseNotes.ReleaseNotes();
                relNotes.Show();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the menu about click event. Error: " + ex.ToString());
            }
        }
    }
}
