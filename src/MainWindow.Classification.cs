/*
 * Runs the classification, recovery, upgrade and downgrade actions of the main window, and also
 * writes out and runs an embedded efm8load.exe while capturing its output. The assign button
 * handler checks that the connection is serial and that the serial numbers match. It then fetches
 * the portal record and passes a chain of gates before it calls StartDeviceClassification. That
 * method shows the wait panel and runs DoDeviceClassification on a BackgroundWorker. The worker
 * pauses the device connection thread, sends the classification command, and on an 0xF9 reply
 * records the result on the portal over HTTP. A portal reply of Success with Value 1 leads to
 * CompletedDeviceClassification, which re-reads the device and refreshes the screen on the UI
 * thread; the four actions share these methods and are told apart by isAssign, isRecovery and
 * isDowngrade, checked in that order.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Entities.Security;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Writes efm8load.exe into the application base directory from an embedded manifest
        /// resource, but only when no file of that name exists there yet, so an existing copy is
        /// never overwritten. Any failure, including a missing resource, is logged and not
        /// rethrown, so callers get no signal that the file is still absent.
        /// </summary>
        public void CreateExe()
        {
            try
            {
                // The path is built by plain concatenation with a backslash. runProc later builds
                // the same path to find its working directory, so the two must stay in step.
                var exe = AppDomain.CurrentDomain.BaseDirectory + "\\efm8load.exe";
                if (!File.Exists(exe))
                {

                    var assembly = Assembly.GetExecutingAssembly();
                    var resources = assembly.GetManifestResourceNames();
                    // Takes the first resource whose name contains "efm8load.exe". If there is
                    // none, indexing the empty array throws IndexOutOfRangeException, which the
                    // catch below logs.
                    var resourceName = Array.FindAll(resources, s => s.Contains("efm8load.exe"))[0];
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        // When the resource stream is null nothing is written, but the one second
                        // wait below still runs.
                        if (stream != null)
                        {
                            using (var fileStream = new FileStream(exe, FileMode.Create, FileAccess.Write))
                            {
                                // The FileStream is created with FileMode.Create, so the copy goes
                                // into a new file of the same size as the resource.
                                stream.CopyTo(fileStream);
                            }
                        }
                    }
                    // The one second wait happens only on the branch where the file was missing,
                    // so a second call with the file already present returns at once.
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured creating the exe. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Handles lines the loader writes to standard error. The runtime raises this event on a
        /// thread other than the UI thread, so the append is passed through the Dispatcher and
        /// every change to messageStr happens on the UI thread.
        /// </summary>
        void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                // Empty or null lines are skipped above. Lines are appended with no separator, so
                // consecutive lines run together in messageStr.
                Dispatcher.Invoke(new Action(() =>
                {
                    messageStr += e.Data;
                }));
            }
        }
        /// <summary>
        /// Handles standard output lines in the same way as the error handler. It also sets
        /// processSuccess once the collected text contains the marker "[ 0 ]".
        /// </summary>
        void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    messageStr += e.Data;

                    // The marker is searched for in the whole of messageStr and not just in the
                    // new line, so a marker split across two appended lines is still found.
                    // Neither handler ever sets processSuccess back to false.
                    if (messageStr.Contains("[ 0 ]"))
                    {
                        processSuccess = true;
                    }
                }));
            }
        }

        /// <summary>
        /// Runs efm8load.exe with the given arguments and returns messageStr after the process has
        /// ended or has been killed. Output arrives through the two handlers above. This method
        /// does not reset messageStr or processSuccess, so the caller has to clear them if it wants
        /// only this run's text.
        /// </summary>
        private string runProc(string args)
        {
            // Waits half a second before every launch. The wait is paid even when the previous run
            // finished long ago.
            Thread.Sleep(500);
            // UseShellExecute must be false for standard output and standard error to be
            // redirected. FileName is a bare name that is resolved against WorkingDirectory, which
            // is the base directory where CreateExe puts the file.
            process = new Process()
            {
                StartInfo = { FileName = "efm8load.exe", Arguments = args,
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory + "\\efm8load.exe") }
            };
            // The handlers are attached before Start, and BeginOutputReadLine and
            // BeginErrorReadLine are called after Start. The async reads cannot begin until the
            // process is running, and no lines are delivered until they are called.
            process.OutputDataReceived += process_OutputDataReceived;
            process.ErrorDataReceived += process_ErrorDataReceived;

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // After 10 seconds a loader still running is stopped. A loader that ended is waited on
            // again, so that all its output has reached the handlers.
            if (process.WaitForExit(10000))
            {
                process.WaitForExit();
            }
            else
            {
                // A loader still running after 10 seconds is killed. Whatever output it produced
                // up to that point stays in messageStr and is returned as normal, so the returned
                // text does not show that a timeout happened.
                process.Kill();
            }
            // The process is disposed here, but the process field still refers to the disposed
            // object until the next call replaces it.
            process.Dispose();

            return messageStr;
        }

        /// <summary>
        /// Puts the device panel back to its disconnected look. It hides the six action buttons and
        /// the status labels, empties the product text boxes, and makes all fifteen digital gauge
        /// panels visible. Any exception is logged and not rethrown.
        /// </summary>
        public void ClearControlsToDefaults()
        {
            try
            {
                this.recoverDeviceButton.Visibility = Visibility.Collapsed;
                this.upgradeDeviceButton.Visibility = Visibility.Collapsed;
                this.downgradeDeviceButton.Visibility = Visibility.Collapsed;
                this.assignDeviceButton.Visibility = Visibility.Collapsed;
                this.serialiseDeviceButton.Visibility = Visibility.Collapsed;
                this.printBarcodeButton.Visibility = Visibility.Collapsed;

                this.deviceSerialNumberTextBox.Text = "";
                this.flashSerialNumberTextBox.Text = "";
                this.hardwareReleaseTextBox.Text = "";
                this.hardwareClassTextBox.Text = "";
                this.productReleaseTextBox.Text = "";
                this.firmwareClassTextBox.Text = "";
                this.programNumberTextBox.Text = "";
                this.productNumberTextBox.Text = "";
                this.versionTextBox.Text = "";
                this.programRestrictionTextBox.Text = "";
                this.brandCodeTextBox.Text = "";

                mobileCapableLabel.Visibility = Visibility.Collapsed;
                deviceStatusLabel.Visibility = Visibility.Collapsed;
                bootloaderLabel.Visibility = Visibility.Collapsed;
                flashMapLabel.Visibility = Visibility.Collapsed;
                codeSpaceErasedLabel.Visibility = Visibility.Collapsed;

                // Unlike the buttons and labels, the gauge panels are set to Visible and not
                // Collapsed, so clearing the form shows every gauge again.
                rpmDigitalPanel.Visibility = Visibility.Visible;
                speedDigitalPanel.Visibility = Visibility.Visible;
                mapDigitalPanel.Visibility = Visibility.Visible;
                throttleTPSDigitalPanel.Visibility = Visibility.Visible;
                lambdaDigitalPanel.Visibility = Visibility.Visible;
                waterTemperatureDigitalPanel.Visibility = Visibility.Visible;
                airTemperatureDigitalPanel.Visibility = Visibility.Visible;
                potDigitalPanel.Visibility = Visibility.Visible;
                batteryDigitalPanel.Visibility = Visibility.Visible;
                altitudeDigitalPanel.Visibility = Visibility.Visible;
                fuelPressureDigitalPanel.Visibility = Visibility.Visible;
                downSwitchDigitalPanel.Visibility = Visibility.Visible;
                upSwitchDigitalPanel.Visibility = Visibility.Visible;
                pedalTPSDigitalPanel.Visibility = Visibility.Visible;
                errorCodeDigitalPanel.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error occured clearing the form. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Decides whether the connected device may be classified and, if so, starts the background
        /// classification. Each refusal ends with a message box and nothing further happens. The
        /// portal record fetched here is kept in ConnectedDeviceDetails, which
        /// DoDeviceClassification later reads to build the command data.
        /// </summary>
        private void assignDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Classification is refused on any non-serial connection before any portal call is
                // made.
                if (!connectionFactory.IsSerial)
                {
                    MessageBox.Show(System.Windows.Application.Current.MainWindow, "Functionality not supported over wifi", "WiFi", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The old record is cleared first, so a failed portal lookup leaves
                // ConnectedDeviceDetails null and not holding the previous device's data.
                this.ConnectedDeviceDetails = null;
                // Each byte is padded to three digits, highest byte first. For example, bytes 3..0
                // of 1, 23, 4 and 200 give "001 023 004 200". The portal lookup and the
                // classifyDeviceV4 URL use this same format.
                string deviceSerialNumber = ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                // The flash serial number uses three bytes in the same format. For example, 23, 4
                // and 200 give "023 004 200".
                string flashSerialNumber = ProductInfo.FlashSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber0.ToString().PadLeft(3, '0');
                // Classification goes ahead when the product release ID is 9 or 10, or when the
                // flash serial number equals the lower three bytes of the device serial number.
                // With the example values above, "023 004 200" matches and the check passes; any
                // other release with a mismatch gets the upgrade message at the end.
                if (ProductInfo.ProductReleaseID == 9 || ProductInfo.ProductReleaseID == 10 || flashSerialNumber
                    == ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0'))
                {
                    // The portal is asked for the record of this serial number and calculated
                    // hardware release. A null result means no record came back, whatever the
                    // cause.
                    this.ConnectedDeviceDetails = TuningLibrary.BL.Methods.SharedDeviceMethods.GetPortalDetails(this.PortalWCFUrl, deviceSerialNumber, true, ProductInfo.CalculatedHardwareReleaseID, false);

                    if (this.ConnectedDeviceDetails == null)
                    {
                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not detected on the portal. Please ensure that you have an internet connection. If the error continues please contact your manufacturer!", "Device not detected", MessageBoxButton.OK, MessageBoxImage.Stop);
                    }
                    else if (this.ConnectedDeviceDetails.ForceAllowClassification)
                    {
                        // ForceAllowClassification is tested before Blacklisted and every other
                        // gate. A forced device is classified at once in mode 0, with no
                        // confirmation, even if it is blacklisted, already classified or untested.
                        if (this.SessionUser != null)
                        {
                            this.StartDeviceClassification(this.SessionUser.UserID, 0, true, false, false, true);
                        }
                        else
                        {
                            // With nobody logged in, user ID 1 is passed as the log user. The
                            // normal path below uses the same default.
                            this.StartDeviceClassification(1, 0, true, false, false, true);
                        }
                    }
                    else if (this.ConnectedDeviceDetails.Blacklisted)
                    {
                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device is locked. Device will not be classified! Please contact your service provider with any enquiries.", "Device Locked", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        // Mode 1, migration, is chosen when the device reports hardware class 0
                        // and its calculated customer code differs from the portal's.
                        // DoDeviceClassification shows "Migrating device..." for this mode.
                        int isMigrating = 0;
                        if (this.ProductInfo.HardwareClassID == 0 && this.ProductInfo.CalculatedCustomerCode != this.ConnectedDeviceDetails.CustomerCode)
                        {
                            isMigrating = 1;
                        }

                        // This gate needs matching customer codes, so a migrating device can never
                        // stop here. A device that is not migrating stops here when the portal
                        // hardware class type is 0.
                        if (this.ConnectedDeviceDetails.HardwareClassTypeID == 0 && this.ProductInfo.CalculatedCustomerCode == this.ConnectedDeviceDetails.CustomerCode)
                        {
                            MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device is not activated. Please contact your service provider", "Device not activated", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else if (this.ConnectedDeviceDetails.Classified)
                        {
                            // The classified and Test One gates apply to migrating devices as
                            // well.
                            MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device is already classified and can not be re-classified. Device will not be classified! Please contact your service provider with any enquiries.", "Device already classified", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else if (!this.ConnectedDeviceDetails.TestOneCompleted)
                        {
                            MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device is not yet tested (Test One). Please contact your provider.", "Test One", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            // The user logged against the action stays 1 unless Test Two has not
                            // been completed, in which case the session user is recorded below.
                            int logId = 1;

                            if (isMigrating == 0)
                            {
                                // When Test Two is incomplete a logged-in user is required. This
                                // is what makes SessionUser non-null at the logId assignment
                                // further down.
                                if (!this.ConnectedDeviceDetails.TestTwoCompleted && this.SessionUser == null)
                                {
                                    MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device is not yet tested (Test Two). Please log in first and try again. Alternatively contact your provider.", "Test Two", MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                                else
                                {
                                    // Type IDs outside 0 to 8 keep the default "Micro" as their
                                    // description.
                                    string hardwareClassTypeDescription = "Micro";
                                    switch (this.ConnectedDeviceDetails.HardwareClassTypeID)
                                    {
                                        case 0:
                                            hardwareClassTypeDescription = "Not Initialised";
                                            break;
                                        case 1:
                                            hardwareClassTypeDescription = "Micro";
                                            break;
                                        case 2:
                                            hardwareClassTypeDescription = "Basic Enquiries";
                                            break;
                                        case 3:
                                            hardwareClassTypeDescription = "Standard";
                                            break;
                                        case 4:
                                            hardwareClassTypeDescription = "Intermediate";
                                            break;
                                        case 5:
                                            hardwareClassTypeDescription = "Advance";
                                            break;
                                        case 6:
                                            hardwareClassTypeDescription = "Ultimate";
                                            break;
                                        case 7:
                                            hardwareClassTypeDescription = "Commercial";
                                            break;
                                        case 8:
                                            hardwareClassTypeDescription = "Racing";
                                            break;
                                    }

                                    // The confirmation shows the class description and both
                                    // firmware lock flags.
                                    string msg = "You are about to classify the device with hardware class: " + hardwareClassTypeDescription + ", Firmware Type Locked: " + this.ConnectedDeviceDetails.FirmwareTypeLocked.ToString() + ", Firmware Number Locked: " + this.ConnectedDeviceDetails.FirmwareNumberLocked.ToString() + ". Are you sure you want to continue?";

                                    if (!ConnectedDeviceDetails.TestTwoCompleted)
                                    {
                                        // This line is reached only with Test Two incomplete, and
                                        // by the check above that means SessionUser is set. The
                                        // changed message leaves out the firmware type lock.
                                        logId = this.SessionUser.UserID;
                                        msg = "The second test on the device is not completed if you continue you confirm that the device is working and has been tested. The device will be classified with hardware class: " + hardwareClassTypeDescription + ", Firmware Number Locked: " + this.ConnectedDeviceDetails.FirmwareNumberLocked.ToString() + ". Are you sure you want to continue?";
                                    }

                                    // Classification starts only on an explicit Yes. No, or
                                    // closing the box, does nothing.
                                    if (MessageBox.Show(System.Windows.Application.Current.MainWindow, msg, "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                    {
                                        this.StartDeviceClassification(logId, isMigrating, true, false, false, true);
                                    }
                                }
                            }
                            else
                            {
                                // A migrating device skips the Test Two check and the
                                // confirmation, and always logs user 1.
                                this.StartDeviceClassification(logId, isMigrating, true, false, false, true);
                            }
                        }
                    }
                }
                else
                {
                    MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device serial number and flash serial number does not match. Please upgrade your device first or contact your manufacturer!", "Upgrade device", MessageBoxButton.OK, MessageBoxImage.Stop);
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised before the background worker starts, such as a failed portal
                // call, are only logged. The user sees no message for them.
                TuningFactory.LogError("An error occured during the device classification process. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Shows the wait panel and runs DoDeviceClassification on a BackgroundWorker so the serial
        /// and HTTP work stays off the UI thread. It returns as soon as the worker is queued.
        /// WorkerCompleted is attached to run when the worker finishes.
        /// </summary>
        public void StartDeviceClassification(int logUserID, int mode, bool isAssign, bool isRecovery, bool isDowngrade, bool performDbAction)
        {
            try
            {
                // Dispatcher.Invoke lets this method be called from any thread. The status text is
                // cleared before the panel appears.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    statusLabel.Content = "";
                    this.loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                var backgroundWorker = new BackgroundWorker()
                {
                    WorkerReportsProgress = true,
                };
                // The lambda captures the arguments, so the worker uses the values given to this
                // call.
                backgroundWorker.DoWork += (obj, e) =>
                    DoDeviceClassification(logUserID, mode, isAssign, isRecovery, isDowngrade, performDbAction)
                    ;
                // Only exceptions thrown when setting up the worker reach the catch below.
                // DoDeviceClassification catches its own exceptions, so they never reach
                // WorkerCompleted.
                backgroundWorker.RunWorkerCompleted += WorkerCompleted;
                backgroundWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured starting the classification of the device. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Does the device action on a worker thread. It sends the command built from
        /// ConnectedDeviceDetails and ProductInfo, checks the device's first reply byte, then calls
        /// the portal. When the portal reports success it ends by calling
        /// CompletedDeviceClassification. Every UI change goes through the Dispatcher. The pause
        /// flag set at the start is cleared at the end on both the normal and the caught-exception
        /// path.
        /// </summary>
        public void DoDeviceClassification(int logUserID, int mode, bool isAssign, bool isRecovery, bool isDowngrade, bool performDbAction)
        {
            try
            {
                // Pause the device connection thread:
                this.PauseDeviceConnectionThread = true;
                // There is a 400 ms gap between raising the pause flag and the first serial write
                // below.
                Thread.Sleep(400);


                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (isAssign)
                    {
                        // With isAssign set, mode 0 shows "Classifying" and mode 1 shows
                        // "Migrating". Any other mode leaves the panel text as it was.
                        if (mode == 0)
                        {
                            this.loadingPleaseWaitPanelText.Text = "Classifying device...";
                        }
                        else if (mode == 1)
                        {
                            this.loadingPleaseWaitPanelText.Text = "Migrating device...";
                        }
                    }
                    else if (isRecovery)
                    {
                        this.loadingPleaseWaitPanelText.Text = "Recovering device...";
                    }
                    else if (!isDowngrade)
                    {
                        this.loadingPleaseWaitPanelText.Text = "Upgrading device...";
                    }
                    else
                    {
                        this.loadingPleaseWaitPanelText.Text = "Downgrading device...";
                    }
                }));

                // The command data comes from the portal record and the product info read earlier.
                // A null result is reported as a failed action and nothing is sent to the device.
                byte[] data = TuningLibrary.BL.Methods.SharedDeviceMethods.BuildClassificationV4(this.ConnectedDeviceDetails, this.ProductInfo);
              
                    if (data == null)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            if (isAssign)
                            {
                                MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not classified successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            else if (isRecovery)
                            {
                                MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not recovered successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            else if (!isDowngrade)
                            {
                                MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not upgraded successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            else
                            {
                                MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not downgraded successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }));
                    }
                    else
                    {
                        Command classificationCommand = new Command(CommandType.DeviceClassification, data);
                        // The command is written over the connection factory, using the Bluetooth
                        // device settings from the view model, and the reply bytes are returned.
                        byte[] startClassificationData = this.connectionFactory.WriteToSerial(classificationCommand, this.ApplicationDataViewModel.BluetoothDevice, this.ApplicationDataViewModel.BluetoothDeviceDelay);

                        // Only a reply whose first byte is 0xF9 counts as accepted. A null reply,
                        // an empty reply or any other first byte goes to the "no initiation code"
                        // messages at the end.
                        if (startClassificationData != null && startClassificationData.Length > 0 && startClassificationData[0] == 0xF9)
                        {
                            // performDbAction picks the portal endpoint. When true,
                            // classifyDeviceV4 records the result. When false,
                            // insertUpgradeDowngradeDeviceLog records an upgrade or downgrade.
                            if (performDbAction)
                            {
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    this.loadingPleaseWaitPanelText.Text = "Updating Database...";
                                }));

                                // Update upgrade on the portal:
                                string deviceSerialNumberStr = "";
                                // The serial number is rebuilt in the same padded, space-separated
                                // format used when the portal record was fetched.
                                deviceSerialNumberStr = this.ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + this.ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + this.ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + this.ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                                string httpStr = "";
                                if (isAssign)
                                {
                                    // An assignment always sends isUpgrade=false.
                                    httpStr = this.PortalWCFUrl + "/classifyDeviceV4?deviceID=" + this.ConnectedDeviceDetails.DeviceID.ToString() + "&deviceSerialNo=" + deviceSerialNumberStr + "&isUpgrade=false&logUserID=" + logUserID.ToString();
                                }
                                else
                                {
                                    // Otherwise isUpgrade is !isRecovery. A recovery sends
                                    // "False", while an upgrade or downgrade sends "True", written
                                    // in bool.ToString() casing.
                                    httpStr = this.PortalWCFUrl + "/classifyDeviceV4?deviceID=" + this.ConnectedDeviceDetails.DeviceID.ToString() + "&deviceSerialNo=" + deviceSerialNumberStr + "&isUpgrade=" + (!isRecovery).ToString() + "&logUserID=" + logUserID.ToString();
                                }

                                HttpWebRequest webRequest = System.Net.WebRequest.Create(httpStr) as HttpWebRequest;
                                // GetResponse throws WebException for HTTP error statuses, and
                                // that ends in the catch below with the "not successful" message.
                                // The else branch here covers only non-200 replies that do not
                                // throw.
                                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                                {
                                    if (webResponse.StatusCode == HttpStatusCode.OK)
                                    {
                                        Encoding enc = System.Text.Encoding.Default;
                                        using (StreamReader sr = new StreamReader(webResponse.GetResponseStream(), enc))
                                        {
                                            // The body is read as an IntResponse. Only Success
                                            // true together with Value 1 counts as recorded. If
                                            // the body deserializes to null, accessing Success
                                            // throws and the catch below handles it.
                                            var intResultValue = JsonConvert.DeserializeObject<IntResponse>(sr.ReadToEnd());
                                            if (intResultValue.Success && intResultValue.Value == 1)
                                            {
                                                // CompletedDeviceClassification is called from this
                                                // worker thread and does its own dispatching to the
                                                // UI thread.
                                                this.CompletedDeviceClassification(isAssign, isRecovery, isDowngrade);
                                            }
                                            else
                                            {
                                                this.Dispatcher.Invoke(new Action(() =>
                                                {
                                                    if (isAssign)
                                                    {
                                                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not classified successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                    }
                                                    else if (isRecovery)
                                                    {
                                                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not recovered successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                    }
                                                    else if (!isDowngrade)
                                                    {
                                                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not upgraded successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                    }
                                                    else
                                                    {
                                                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not downgraded successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                    }
                                                }));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // At this point the device has already accepted the
                                        // command, so the message reports success on the device
                                        // but not on the portal.
                                        this.Dispatcher.Invoke(new Action(() =>
                                        {
                                            if (isAssign)
                                            {
                                                MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was classified successfully but not updated on the portal. Please contact manufacurer to confirm!", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Warning);
                                            }
                                            else if (isRecovery)
                                            {
                                                MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was recovered successfully but not updated on the portal. Please contact manufacurer to confirm!", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Warning);
                                            }
                                            else if (!isDowngrade)
                                            {
                                                MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was upgraded successfully but not updated on the portal. Please contact manufacurer to confirm!", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Warning);
                                            }
                                            else
                                            {
                                                MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was downgraded successfully but not updated on the portal. Please contact manufacurer to confirm!", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Warning);
                                            }
                                        }));
                                    }
                                }
                            }
                            else
                            {
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    this.loadingPleaseWaitPanelText.Text = "Updating Database...";
                                }));

                                // The log call sends the device ID, isDowngrade in bool.ToString()
                                // casing, and the log user. No serial number is sent.
                                HttpWebRequest webRequest = System.Net.WebRequest.Create(this.PortalWCFUrl + "/insertUpgradeDowngradeDeviceLog?deviceID=" + this.ConnectedDeviceDetails.DeviceID.ToString() + "&isDowngrade=" + isDowngrade.ToString() + "&logUserID=" + logUserID.ToString()) as HttpWebRequest;
                                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                                {
                                    if (webResponse.StatusCode == HttpStatusCode.OK)
                                    {
                                        Encoding enc = System.Text.Encoding.Default;

                                        using (StreamReader sr = new StreamReader(webResponse.GetResponseStream(), enc))
                                        {
                                            var intResultValue = JsonConvert.DeserializeObject<IntResponse>(sr.ReadToEnd());
                                            // Same success rule as above. The failure messages on
                                            // this path tell only downgrade from upgrade, because
                                            // assign and recovery calls pass performDbAction as
                                            // true.
                                            if (intResultValue.Success && intResultValue.Value == 1)
                                            {
                                                this.CompletedDeviceClassification(isAssign, isRecovery, isDowngrade);
                                            }
                                            else
                                            {
                                                this.Dispatcher.Invoke(new Action(() =>
                                                {
                                                    if (isDowngrade)
                                                    {
                                                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device downgrade was not successful. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                    }
                                                    else
                                                    {
                                                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device upgrade was not successful. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                    }
                                                }));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        this.Dispatcher.Invoke(new Action(() =>
                                        {
                                            if (isDowngrade)
                                            {
                                                MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was downgraded successfully but not updated on the portal. Please contact manufacurer to confirm!", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Warning);
                                            }
                                            else
                                            {
                                                MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was upgraded successfully but not updated on the portal. Please contact manufacurer to confirm!", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Warning);
                                            }
                                        }));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The wording depends on the operation and uses the same order of flag
                            // checks as the other messages.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                if (isAssign)
                                {
                                    MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device classification failed due to no classification initiation code returned. Please try again.", "Failure", MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                                else if (isRecovery)
                                {
                                    MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device recovery failed due to no upgrade initiation code returned. Please try again.", "Failure", MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                                else if (!isDowngrade)
                                {
                                    MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device upgrade failed due to no upgrade initiation code returned. Please try again.", "Failure", MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                                else
                                {
                                    MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device downgrade failed due to no downgrade initiation code returned. Please try again.", "Failure", MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                            }));
                        }
                    }
            }
            catch (Exception ex)
            {
                
                // Any exception in the steps above ends here. The message and the log entry, both
                // chosen by operation, are produced inside the Dispatcher call, and the pause flag
                // below is still cleared afterwards.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (isAssign)
                    {
                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not classified successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        TuningFactory.LogError("An error occured starting the classification of the device. Error: " + ex.ToString());
                    }
                    else if (isRecovery)
                    {
                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not recovered successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        TuningFactory.LogError("An error occured starting the recovering of the device. Error: " + ex.ToString());
                    }
                    else if (!isDowngrade)
                    {
                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not upgraded successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        TuningFactory.LogError("An error occured starting the upgrade of the device. Error: " + ex.ToString());
                    }
                    else
                    {
                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not downgraded successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        TuningFactory.LogError("An error occured starting the downgrade of the device. Error: " + ex.ToString());
                    }
                }));
                
            }
            // Un-pause the device connection thread:
            this.PauseDeviceConnectionThread = false;
        }

        /// <summary>
        /// Refreshes the window after a recorded success. It clears the pending command list, reads
        /// the setup table and product info again, reprocesses them and resets screen access, then
        /// shows the result. The whole body runs inside Dispatcher.Invoke, so the two second wait
        /// and the device reads happen on the UI thread while the calling worker blocks.
        /// </summary>
        public void CompletedDeviceClassification(bool isAssign, bool isRecovery, bool isDowngrade)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // The command list is cleared before the device is read again, so no queued
                // command from before the action is sent afterwards.
                this.loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
                statusLabel.Content = "Save was successful.";

                // Clear the command list.
                commands.Clear();

                // Blocks for two seconds before the setup table is read back from the device.
                Thread.Sleep(2000);

                byte[] validationTableData = this.connectionFactory.ReadSetupDataTable();

                // The branch depends only on whether the read returned any bytes.
                if (validationTableData != null && validationTableData.Length > 0)
                {
                    // SetupTableData is replaced only when data came back. On the other branch it
                    // keeps its old value.
                    this.SetupTableData = validationTableData;
                    // Product info is read from the device again and decoded, replacing the values
                    // used to build the command.
                    this.ProductInfo = TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoData(this.connectionFactory, false));
                    this.ProcessProductDetails(this.ProductInfo);
                    this.LoadConnectedDeviceDetails(validationTableData);
                    this.SetScreenAccess();
                    if (isAssign)
                    {
                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was classified successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else if (isRecovery)
                    {
                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was recovered successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else if (!isDowngrade)
                    {
                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was upgraded successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was downgraded successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    // Even without a setup table the product info and screen access are refreshed.
                    // LoadConnectedDeviceDetails then gets the null or empty array that the read
                    // returned.
                    MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device setup data was not read after the operation. Please reconnect your device!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    this.ProductInfo = TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoData(this.connectionFactory, false));
                    this.ProcessProductDetails(this.ProductInfo);
                    this.LoadConnectedDeviceDetails(validationTableData);
                    this.SetScreenAccess();
                }
            }));
        }

    }
}
