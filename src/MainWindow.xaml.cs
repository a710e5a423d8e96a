/*
 * Covers part of the main window's device work: printing a barcode label for the connected device,
 * keeping a comma-separated blacklist of devices in step with the portal, writing a lock
 * classification to a device, and flashing firmware over the serial port. A firmware image arrives
 * by download from the selection window or as a local file, is staged as tmpFile.firm, and is then
 * flashed on a BackgroundWorker. The worker puts the device into its bootloader, stops and
 * disconnects the connection thread, runs efm8load.exe and then restarts the connection. The
 * connection thread shares the flags PauseDeviceConnectionThread and BreakOutOfConnectionLoop, and
 * worker threads change the UI through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Shapes;
using TuningLibrary.BL.Entities.Product;
using System.Threading;
using System.Windows.Threading;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Entities.Branding;
using System.Diagnostics;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Factories.ConnectionFactory;
using System.IO;
using DeviceManager.WPF.Controls.Login;
using DeviceManager.WPF.Controls.SearchDevice;
using TuningLibrary.BL.SharedControls.Connection;
using System.Threading.Tasks;
using TuningLibrary.BL.Methods;
using System.Drawing.Printing;
using System.Drawing;
using System.IO.Ports;
using DeviceManager.WPF.Controls.Serailise;
using TuningLibrary.BL.SharedControls.FirmwareSelection;
using DeviceManager.WPF.ViewModel;
using Microsoft.Win32;
using DeviceManager.WPF.Entities.User;
using System.ComponentModel;
using Newtonsoft.Json;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region "VarDecs"
        bool IsBeta = false;

        /// <summary>
        /// Starts as an empty Device rather than null, so the null check in
        /// printBarcodeButton_Click only fails after GetPortalDetails has stored a null result
        /// here.
        /// </summary>
        TuningLibrary.BL.Entities.Device.Device ConnectedDeviceDetails = new TuningLibrary.BL.Entities.Device.Device();
        ApplicationViewModel ApplicationDataViewModel = new ApplicationViewModel();
        User SessionUser;
        TuningLibrary.BL.SharedControls.Settings.Settings SettingsForm;
        Login loginWindow;
        Serialise serialiseWindow;

        public ProductV4 ProductInfo;

        /// <summary>
        /// Set to true while this class sends its own command on the shared serial connection, and
        /// set back to false once the reply is in or the flash is abandoned.
        /// </summary>
        bool PauseDeviceConnectionThread = false;
        public ConnectionFactory connectionFactory;
        /// <summary>
        /// Set to true to make the running connection thread leave its loop, before the port is
        /// closed for flashing or before a new connection thread is started.
        /// </summary>
        bool BreakOutOfConnectionLoop = false;
        /// <summary>
        /// BlackListingDoWork checks this flag once a second and leaves its loop when it is true.
        /// </summary>
        bool ClosingApplication = false;
        System.Threading.Thread BlacklistingThread;
        public bool DeviceConnectionLive = false;
        int PollCounter = 0;
        bool LoadCompleted = false;

        Thread ConnectionThread;

        byte[] SetupTableData;

        TuningLibrary.BL.SharedControls.Connection.Connection ConnectionForm;

        System.Threading.Thread UpdateThread = null;

        bool portalActionPerformed = false;

        string LastOpenedFirmware = "";

        SearchDevice SearchDeviceForm;

        Thread InternetThread;

        TuningLibrary.BL.SharedControls.FirmwareSelection.FirmwareSelection firmContol;

        /// <summary>
        /// Filled by PrintBarcode and read by printDocument_PrintPage, because the PrintPage
        /// handler receives no other way to reach the image.
        /// </summary>
        private System.Drawing.Image barcodeImg;
        private PrintDocument printDocument;

        Process process;
        /// <summary>
        /// Reset to false before each efm8load run and set to true by runTask only when the loader
        /// output holds the success marker; DoDeviceBootloadOperation reads it once the run has
        /// finished.
        /// </summary>
        bool processSuccess = false;
        #endregion

        #region "Print Barcode"
        /// <summary>
        /// Asks for confirmation before printing, then passes the connected device's serial number
        /// and hardware release type to PrintBarcode.
        /// </summary>
        private void printBarcodeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ConnectedDeviceDetails != null)
                {
                    if (MessageBox.Show(Application.Current.MainWindow, "You are about to print the barcode. Are you sure you want to continue?", "Print confirmation?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        PrintBarcode(ConnectedDeviceDetails.SerialNo, ConnectedDeviceDetails.HardwareReleaseTypeID);
                    }
                }
                else
                {
                    MessageBox.Show("No device is connected to the software. Please connect a device and try again.", "No Device Detected", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occured printing the barcode. Please try again.", "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // The user only sees a generic message; the full exception text goes to the error
                // log.
                TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds the barcode text from a two-letter code for the hardware release type followed by
        /// the serial number with its spaces removed. For example, PowerMonitor with serial "001
        /// 002 003 004" gives "PM001002003004". An unlisted type keeps deviceCode empty, so the
        /// barcode holds the serial number alone.
        /// </summary>
        public void PrintBarcode(string serialNo, int hardwareReleaseTypeID)
        {
            try
            {
                string deviceCode = "";

                //Extract new device code
                switch (hardwareReleaseTypeID) {
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.VehicleExportDiagnostics:
                        deviceCode = "VE";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.MotorcycleMarineDiagnostics:
                        deviceCode = "MM";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.PowerUnitMultiCore:
                        deviceCode = "PU";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.PowerUnitAndSupervisor:
                        deviceCode = "MT";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.ExportRepairKit:
                        deviceCode = "ER";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.PowerUnitTester:
                        deviceCode = "PX";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.EaziGo:
                        deviceCode = "SA";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.PreBoot:
                        deviceCode = "PB";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.OnRoadMalaysia:
                        deviceCode = "OR";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.OnRoadBurmaAbove2006:
                        deviceCode = "OB";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.OnRoadThailandAbove2006:
                        deviceCode = "OT";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.NexeoDiagnosticsOnly:
                        deviceCode = "NE";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.VehicleDiagnosticKit:
                        deviceCode = "VD";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.DeviceCloner:
                        deviceCode = "CA";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.MGLUDiagnosticsOnly:
                        deviceCode = "MD";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.PowerMonitor:
                        deviceCode = "PM";
                        break;
                    // Every Export Repair Kit variant shares the "ER" prefix, so the prefix alone
                    // cannot tell these variants apart.
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.ExportRepairKitHM02:
                        deviceCode = "ER";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.ExportRepairKitHM03:
                        deviceCode = "ER";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.MGLUThailand:
                        deviceCode = "NT";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.MGLUBurma:
                        deviceCode = "NB";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.VG43EXP:
                        deviceCode = "VG";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.OnRoadGlobal:
                        deviceCode = "OG";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.MGLUGlobal:
                        deviceCode = "MG";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.SteeringMonitor:
                        deviceCode = "SM";
                        break;
                    case (int)TuningLibrary.BL.Enum.Product.ProductV4.eHardwareReleaseTypeID.BushCare:
                        deviceCode = "BC";
                        break;
                }

                // The encoding, print dialog and printing all run on the UI thread through
                // Dispatcher.Invoke, so this method can be called from a worker thread as well as
                // from the button handler.
                this.Dispatcher.Invoke(new Action(() => {
                    // A null serialNo throws here; the exception is caught below and shown as a
                    // print error.
                    string barcodeMessage = deviceCode + serialNo.Replace(" ", "");

                    DeviceManager.WPF.Methods.Encoder barcode = new DeviceManager.WPF.Methods.Encoder();
                    DeviceManager.WPF.Methods.BarcodeImage barcodeImage = new DeviceManager.WPF.Methods.BarcodeImage();

                    // The encoded bars and the message text are combined into one image, which is
                    // kept in barcodeImg for the PrintPage handler.
                    barcodeImg = barcodeImage.CreateImage(barcode.Encode(barcodeMessage), 1, true, barcodeMessage);

                    System.Windows.Forms.PrintDialog dlg = new System.Windows.Forms.PrintDialog();

                    // A new PrintDocument is made for each print, so the PrintPage handler is
                    // attached only once to each document.
                    printDocument = new PrintDocument();
                    printDocument.PrintPage += printDocument_PrintPage;
                    dlg.Document = printDocument;

                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // Printing only starts if the user confirms the print dialog with OK;
                        // Print raises PrintPage for each page.
                        printDocument.Print();
                    }

                }));
            }
            catch(Exception ex)
            {
                MessageBox.Show("An error occured printing the barcode. Please try again.", "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
                TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Draws the stored barcode image at the left edge, 10 units from the top. HasMorePages is
        /// left at its default of false, so one page is printed.
        /// </summary>
        private void printDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            using (Graphics g = e.Graphics)
            {
                g.DrawImage(barcodeImg, 0, 10);
            }
        }
        #endregion

        #region "Blacklisting methods"
        /// <summary>
        /// Loads the blacklist that the download loop saved locally, so the list is available
        /// before the first download succeeds.
        /// </summary>
        public void GeneratedBlacklistedDevicesList() {
            try
            {
                //Retrieve from local
                BlacklistedDevices = new List<string>();
                // The setting holds the encrypted text as the portal sent it, so it has to be
                // decrypted before it is split.
                string storedBlacklist = ConfigurationMethods.RetrieveSettings("SystemBLSettings", TypeCode.String);

                if (storedBlacklist != "")
                {
                    //Decrypt the string.
                    string unencrypted = EncryptionMethods.DecryptString(storedBlacklist);
                    if (unencrypted != "")
                    {
                        // The decrypted text is split on commas, so "A,B" gives two entries; an
                        // empty decrypt result leaves the list empty.
                        BlacklistedDevices = unencrypted.Split(',').ToList<string>();
                    }
                }
            }
            catch
            {
                //Do nothing for now.
            }
        }

        /// <summary>
        /// Runs as a long-lived loop on its own thread. It downloads the blacklist right away,
        /// because nextDownload starts at the current time, and then every five minutes. It wakes
        /// once a second so that it notices ClosingApplication within about a second.
        /// </summary>
        public void BlackListingDoWork()
        {
            DateTime nextDownload = DateTime.Now;
            // Uses the invariant culture, so any culture-dependent formatting or parsing on this
            // thread does not follow the user's regional settings.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            try
            {
                while (true)
                {
                    if (ClosingApplication) { break; }

                    if (nextDownload <= DateTime.Now)
                    {
                        //Download the list of blacklisted devices from the WCF
                        try
                        {
                            // Calls the ListBlacklistedDevices endpoint under PortalWCFUrl with a
                            // plain GET and no authentication header.
                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PortalWCFUrl + "/ListBlacklistedDevices");
                            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                            {
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    // Encoding.Default is the system's ANSI code page on .NET
                                    // Framework, so the body is read with that encoding and not as
                                    // UTF-8.
                                    Encoding encoding = Encoding.Default;
                                    using (StreamReader sr = new StreamReader(response.GetResponseStream(), encoding))
                                    {
                                        //Read the response stream and output the response.
                                        string message = JsonConvert.DeserializeObject<string>(sr.ReadToEnd());
                                        // The response is a JSON string holding the encrypted
                                        // list, which has to be decrypted before use.
                                        string blacklist = TuningLibrary.BL.Methods.EncryptionMethods.DecryptString(message);
                                        if (blacklist != "")
                                        {
                                            //Store locally
                                            TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("SystemBLSettings", message);
                                            // Swaps the whole list for the new one in a single
                                            // assignment; an empty decrypt result keeps the
                                            // previous list.
                                            BlacklistedDevices = blacklist.Split(',').ToList<string>();
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            //Do nothing for now.
                        }

                        // The next download is scheduled even when this one failed, so a failure
                        // is retried after five minutes and not on the next loop.
                        nextDownload = DateTime.Now.AddMinutes(5);
                    }

                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the sytem bl-mode procedure. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Writes a classification to the device on the given connection, using a Device record
        /// with both firmware lock fields at 255, hardware class type 0, mobile capability off and
        /// the brand's customer code.
        /// </summary>
        public void BlacklistConnectedDevice(ProductV4 prInfo, ConnectionFactory conn)
        {
            try
            {
                TuningLibrary.BL.Entities.Device.Device lockedDevice = new TuningLibrary.BL.Entities.Device.Device();

                lockedDevice.CustomerCode = 1;
                lockedDevice.HardwareClassTypeID = 0;
                lockedDevice.FirmwareNumberLocked = 255;
                lockedDevice.FirmwareTypeLocked = 255;
                // Replaces the CustomerCode of 1 set above with the brand's customer code,
                // converted to Int16; a value outside the Int16 range throws here and is logged.
                lockedDevice.CustomerCode = Convert.ToInt16(ApplicationBranding.CustomerCode);

                lockedDevice.MobileCapable = false;
                // BuildClassificationV4 combines the new lock settings with the product
                // information read from the device to produce the command bytes.
                byte[] classificationData = TuningLibrary.BL.Methods.SharedDeviceMethods.BuildClassificationV4(lockedDevice, prInfo);
                Command classificationCommand = new Command(TuningLibrary.BL.Enum.Shared.CommandType.DeviceClassification, classificationData);
                // The device's reply is not checked, so a rejected write only shows up if it
                // throws.
                conn.WriteToSerial(classificationCommand, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the system bl-write procedure. Error: " + ex.ToString());
            }
        }
        #endregion

        #region "Flash Firmware"
        /// <summary>
        /// Opens the firmware selection window when a device is connected over serial. Flashing
        /// needs the serial port name for efm8load, so connections over WiFi are refused.
        /// </summary>
        private void uploadFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!DeviceConnectionLive)
                {
                    MessageBox.Show(Application.Current.MainWindow, "No device is currently connected. Please connect and try again!", "No Device", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (connectionFactory == null)
                {
                    MessageBox.Show(Application.Current.MainWindow, "There is no COM Port! Please reconnect your device and try again!", "COM Port", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    if (!connectionFactory.IsSerial)
                    {
                        MessageBox.Show(Application.Current.MainWindow, "Functionality not supported over wifi", "WiFi", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    uploadFirmwareButton.IsEnabled = false;
                    // Only one selection window is opened at a time; firmContol stays set until
                    // one of its callbacks clears it.
                    if (firmContol == null)
                    {
                        // The window gets the device's hardware release and firmware locks, plus
                        // two callbacks: DownloadFirmwareSelection with the chosen path and
                        // CloseFirmwareSelection when it closes.
                        firmContol = new TuningLibrary.BL.SharedControls.FirmwareSelection.FirmwareSelection(ProductInfo.CalculatedHardwareReleaseID, DownloadFirmwareSelection, ProductInfo.FirmwareTypeLocked, ProductInfo.FirmwareNumberLocked, CloseFirmwareSelection);
                        firmContol.Owner = this;
                        firmContol.Visibility = System.Windows.Visibility.Visible;
                    }
                    // The button is turned back on right after the window is shown, so it stays
                    // off only while the window is being created.
                    uploadFirmwareButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                this.uploadFirmwareButton.IsEnabled = true;
                this.PauseDeviceConnectionThread = false;
                TuningFactory.LogError("An error occured downloading the firmware to the device! Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Clearing the reference lets the next button click open a new selection window.
        /// </summary>
        public void CloseFirmwareSelection()
        {
            try
            {
                firmContol = null;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Called by the selection window with the chosen firmware's location; shows the loading
        /// panel and starts the download.
        /// </summary>
        public void DownloadFirmwareSelection(string filePath)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() => {
                    statusLabel.Content = "Downloading firmware...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                // The reference is cleared here as well, because the window may not call its close
                // callback after a selection.
                firmContol = null;
                ProcessFirmwareSelection(filePath);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured downloading the firmware from the web! Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Downloads the firmware from filePath, which has to be a valid URI, into tmpFile.firm in
        /// the application folder. StartDeviceFirmwareUpload runs when the download finishes, so
        /// this method returns before the file exists.
        /// </summary>
        private void ProcessFirmwareSelection(string filePath)
        {
            // The original path is kept so the portal log written after a successful flash names
            // the firmware that was chosen, not the temporary file.
            useFirmwareFileName = filePath;
            // Any earlier tmpFile.firm is removed first, because a leftover copy would otherwise
            // be there when the new download starts.
            if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "tmpFile.firm"))
            {
                System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + "tmpFile.firm");
            }
            System.Net.WebClient wc = new System.Net.WebClient();

            wc.DownloadFileCompleted += StartDeviceFirmwareUpload;
            wc.DownloadFileAsync(
                // Param1 = Link of file
                new System.Uri(filePath),
                // Param2 = Path to save
                AppDomain.CurrentDomain.BaseDirectory + "\\tmpFile.firm"
            );
        }

        /// <summary>
        /// Flashes a firmware file the caller already has on disk, without downloading it.
        /// showMessageBox controls the success message and the portal logging after a good flash.
        /// </summary>
        public void manualStartDeviceFirmwareUpload(string filePath, bool showMessageBox)
        {
            try
            {
                useFirmwareFileName = filePath;
                this.Dispatcher.Invoke(new Action(() => {
                    statusLabel.Content = "Uploading firmware...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                BackgroundWorker worker = new BackgroundWorker()
                {
                    WorkerReportsProgress = true
                };

                // The copy and the flash run off the UI thread, so the window can still draw while
                // DoDeviceBootloadOperation waits for the device and the loader.
                worker.DoWork += delegate (object obj, DoWorkEventArgs e)
                {
                    ProcessManualFirmwareSelection(filePath, showMessageBox);
                };
                worker.RunWorkerCompleted += WorkerCompleted;

                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured performing the firmware download to the device. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// The chosen file is copied to tmpFile.firm before flashing, because
        /// DoDeviceBootloadOperation deletes the file it is given in its finally block; flashing
        /// the copy keeps the user's file.
        /// </summary>
        private void ProcessManualFirmwareSelection(String fileName, bool showMessageBox)
        {
            try
            {
                if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\tmpFile.firm"))
                {
                    System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\tmpFile.firm");
                }
                // File.Copy throws if fileName is missing; the error is logged, and
                // DoDeviceBootloadOperation is not called.
                System.IO.File.Copy(fileName, AppDomain.CurrentDomain.BaseDirectory + "\\tmpFile.firm");
                DoDeviceBootloadOperation(connectionFactory.SerialPort.PortName, AppDomain.CurrentDomain.BaseDirectory + "\\tmpFile.firm", showMessageBox);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured performing the firmware download to the device. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// DownloadFileCompleted handler. It stops on a failed or cancelled download; otherwise it
        /// flashes tmpFile.firm on a BackgroundWorker, as the manual path does.
        /// </summary>
        public void StartDeviceFirmwareUpload(object sender, AsyncCompletedEventArgs ec)
        {
            try
            {
                if (ec.Error != null || ec.Cancelled)
                {
                    // Cancellation leaves Error null, so for a cancelled download the log line
                    // ends with an empty error.
                    TuningFactory.LogError("An error occured downloading the firmware from the web! Error: " + ec.Error);
                    this.Dispatcher.Invoke(new Action(() => {
                        loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                        MessageBox.Show(Application.Current.MainWindow, "The firmware was not downloaded from the web. Please ensure that you have an internet connection and try again!", "Download Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                    return;
                }

                this.Dispatcher.Invoke(new Action(() => {
                    statusLabel.Content = "Uploading firmware...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                BackgroundWorker worker = new BackgroundWorker()
                {
                    WorkerReportsProgress = true
                };

                worker.DoWork += delegate (object obj, DoWorkEventArgs e)
                {
                    DoDeviceBootloadOperation(connectionFactory.SerialPort.PortName, AppDomain.CurrentDomain.BaseDirectory + "tmpFile.firm");
                };
                worker.RunWorkerCompleted += WorkerCompleted;

                worker.RunWorkerAsync();
            }
            catch(Exception ex)
            {
                TuningFactory.LogError("An error occured starting the firmware download to the device. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Flashes filePath to the device with efm8load.exe. It asks the device to enter its
        /// bootloader, closes the connection, runs the loader through runTask and waits for it to
        /// finish. It then refreshes the portal details and restarts the connection. It blocks for
        /// the whole run, so it is called from BackgroundWorker threads.
        /// </summary>
        public void DoDeviceBootloadOperation(string comPort, string filePath, bool showMessageBox = true)
        {
            string exePath = AppDomain.CurrentDomain.BaseDirectory + "\\efm8load.exe";
            try
            {
                this.Dispatcher.Invoke(new Action(() => {
                    loadingPleaseWaitPanelText.Text = "Retrieving Firmware file data";
                }));

                // Removes any old loader before CreateExe writes a new one. The Normal attribute
                // clears a read-only flag that would make Delete fail.
                if (File.Exists(exePath))
                {
                    File.SetAttributes(exePath, FileAttributes.Normal);
                    File.Delete(exePath);
                }

                this.Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Confirming exe...";
                }));

                CreateExe();

                // If CreateExe did not produce the exe, the device is never put into bootloader
                // mode, and only the connection thread is restarted.
                if (File.Exists(exePath))
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        loadingPleaseWaitPanelText.Text = "Starting process...";
                    }));

                    // Pauses the connection thread and gives it 200 ms to stop using the port, so
                    // this command's reply is not read by that thread.
                    PauseDeviceConnectionThread = true;
                    Thread.Sleep(200);

                    byte[] enterBootloaderBytes = { (int)TuningLibrary.BL.Enum.Shared.eBootLoaderMode.SisterMode248 };
                    Command bootloaderBootCommand = new Command(TuningLibrary.BL.Enum.Shared.CommandType.FlashWrite, enterBootloaderBytes);

                    this.Dispatcher.Invoke(new Action(() => {
                        loadingPleaseWaitPanelText.Text = "Setting device to boot mode 248...";
                    }));

                    byte[] bootloaderBoot = connectionFactory.WriteToSerial(bootloaderBootCommand, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);
                    // The device has to echo the bootloader mode value as the first byte of its
                    // reply; a null, empty or different reply stops the flash with the device
                    // still on the normal connection.
                    if (bootloaderBoot == null || bootloaderBoot.Length == 0 || bootloaderBoot[0] != (int)TuningLibrary.BL.Enum.Shared.eBootLoaderMode.SisterMode248)
                    {
                        PauseDeviceConnectionThread = false;
                        this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "Device did not return 248. Process stopped!", "Error", MessageBoxButton.OK, MessageBoxImage.Error)));
                    }
                    else
                    {
                        // The connection thread is told to leave its loop and is unpaused so it
                        // can see that flag; the 200 ms wait lets it exit before the port is
                        // disconnected.
                        BreakOutOfConnectionLoop = true;
                        PauseDeviceConnectionThread = false;

                        Thread.Sleep(200);
                        
                        this.Dispatcher.Invoke(new Action(() => {
                            loadingPleaseWaitPanelText.Text = "Closing Com Port...";
                        }));

                        if (connectionFactory != null)
                        {
                            connectionFactory.Disconnect();
                        }

                        this.Dispatcher.Invoke(new Action(() => {
                            loadingPleaseWaitPanelText.Text = "Com Port Closed!";
                        }));

                        this.Dispatcher.Invoke(new Action(() => {
                            loadingPleaseWaitPanelText.Text = "Confirming Com Port Status...";
                        }));

                        // A new SerialPort object is created for the same port name and then
                        // closed and disposed. The sleeps after Close and Dispose give the port
                        // time to be released before the loader opens it.
                        SerialPort confirmComPortStatus = new SerialPort(comPort);
                        if (!confirmComPortStatus.IsOpen)
                        {
                            confirmComPortStatus.Close();
                            Thread.Sleep(200);
                            confirmComPortStatus.Dispose();
                            Thread.Sleep(400);

                            // processSuccess and messageStr are reset so a result from an earlier
                            // run cannot count as success for this one.
                            processSuccess = false;
                            messageStr = "";
                            Task t1 = Task.Factory.StartNew(() => runTask(comPort, System.IO.Path.GetFileName(filePath)));
                            // This thread polls every 100 ms until the loader task is done, so
                            // processSuccess has been set by the time it is read below.
                            while (!t1.IsCompleted) { Thread.Sleep(100); }

                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                loadingPleaseWaitPanelText.Text = "Completed";
                                loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                                if (!processSuccess)
                                {
                                    MessageBox.Show(Application.Current.MainWindow, "Firmware was not successfully downloaded to the device. Success code was not received! Please turn device off and reconnect again before attemting another firmware download!" + Environment.NewLine + Environment.NewLine + messageStr, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                    // This return leaves only the dispatched action. On this path
                                    // the connection thread is not restarted, so the device has to
                                    // be reconnected, as the message asks.
                                    return;
                                }
                                else
                                {
                                    // Builds the serial number from four bytes, highest first,
                                    // each padded to three digits: bytes 12, 5, 0, 99 for numbers
                                    // 3 to 0 give "012 005 000 099".
                                    string deviceSerialNo = ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                                    // The portal details are fetched again after the flash and
                                    // replace ConnectedDeviceDetails; a null result leaves no
                                    // details for later barcode printing.
                                    this.ConnectedDeviceDetails = TuningLibrary.BL.Methods.SharedDeviceMethods.GetPortalDetails(PortalWCFUrl, deviceSerialNo, true, ProductInfo.CalculatedHardwareReleaseID,false);
                                    if (showMessageBox)
                                    {
                                        if (ConnectedDeviceDetails != null)
                                        {
                                            // The flash is logged to the portal only when messages
                                            // are shown and the portal returned details; the log
                                            // uses the file chosen by the user, not tmpFile.firm.
                                            TuningLibrary.BL.Methods.SharedDeviceMethods.LogLoadedFirmware(PortalWCFUrl, ConnectedDeviceDetails, useFirmwareFileName, this.Title);
                                        }
                                        MessageBox.Show(Application.Current.MainWindow, "Firmware was successfully downloaded to the device!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                                    }

                                    
                                    StartConnectionAgain();
                                }

                            }));
                        }
                        else
                        {
                            // The connection is restarted before the locked-port message is shown.
                            StartConnectionAgain();
                            this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "The com port is open. Please close all other programs that could lock the port and try again!","Locked COM Port",MessageBoxButton.OK,MessageBoxImage.Error)));
                        }
                    }
                }
                else
                {
                    StartConnectionAgain();
                    this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "The efm8load.exe file is missing. Please contact support or try again!", "Missing file", MessageBoxButton.OK, MessageBoxImage.Error)));
                }

                
            }
            catch (Exception ex)
            {
                StartConnectionAgain();
                TuningFactory.LogError("An error occured performing the firmware download to the device. Error: " + ex.ToString());
            }
            finally
            {
                // The loader and the firmware file passed in are deleted whatever the outcome.
                // Errors are ignored so that a file held by another process does not hide the
                // flash result.
                try
                {
                    if (File.Exists(exePath))
                    {
                        File.SetAttributes(exePath, FileAttributes.Normal);
                        File.Delete(exePath);
                    }

                    if (File.Exists(filePath))
                    {
                        File.SetAttributes(filePath, FileAttributes.Normal);
                        File.Delete(filePath);
                    }
                }
                catch { 
                    //Do nothing.
                }
            }
        }

        /// <summary>
        /// Replaces the connection thread. A thread that is still running is told to leave its loop
        /// and is unpaused, and gets 200 ms to exit before the new thread starts.
        /// </summary>
        public void StartConnectionAgain()
        {
            try { 
                if (ConnectionThread != null && ConnectionThread.IsAlive)
                {
                    BreakOutOfConnectionLoop = true;
                    PauseDeviceConnectionThread = false;
                    Thread.Sleep(200);
                }

                SetConnectionImage("disconnected");
                ConnectionThread = new System.Threading.Thread(new ThreadStart(ConnectionDoWork));
                // As a background thread it does not keep the process running when the window
                // closes.
                ConnectionThread.IsBackground = true;
                ConnectionThread.Start();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured starting the connection thread after firmware load!. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Runs efm8load on the task started by DoDeviceBootloadOperation. It passes the port with
        /// -p and the firmware's file name without its directory, then checks the loader's output
        /// for success.
        /// </summary>
        public void runTask(string comPort, string fileName)
        {
            this.Dispatcher.Invoke(new Action(() => {
                loadingPleaseWaitPanelText.Text = "Writing firmware to device. Please do not switch the power off!";
            }));

            runProc("-p " + comPort + " " + fileName);
            // Waits 250 ms after the loader returns before the output in messageStr is checked.
            Thread.Sleep(250);

            this.Dispatcher.Invoke(new Action(() => {
                // The run counts as successful only if the output contains "[ 0 ]". The check runs
                // through the synchronous Dispatcher.Invoke, so processSuccess is set before this
                // task completes.
                if (messageStr.Contains("[ 0 ]"))
                {
                    processSuccess = true;
                }
            }));
        }
        #endregion
    }
}
