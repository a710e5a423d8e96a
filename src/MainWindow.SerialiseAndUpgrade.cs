/*
 * Serialises a connected device and moves it between tuning versions, working with a web portal
 * and the device's serial link. Serialising runs in a fixed order: SerialiseDeviceSerialNumber
 * asks the portal whether the four-part serial is free. SaveSerialNumberToDevice then patches the
 * shared SetupTableData buffer and wraps it in a packet. FlashSerialisationWrite sends the packet,
 * reads the device back, checks the flash serial and records the device on the portal. The upgrade
 * and downgrade handlers look the device up on the portal and, after checks and a confirmation,
 * hand off to StartDeviceClassification; these paths share ProductInfo, SetupTableData,
 * ConnectedDeviceDetails, serialiseWindow and the PauseDeviceConnectionThread flag.
 */
using System;
using System.Net;
using System.Text;
using Microsoft.Win32;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Drawing.Imaging;
using DeviceManager.WPF.ViewModel;
using DeviceManager.WPF.Entities.User;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Branding;
using DeviceManager.WPF.Controls.Serailise;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Entities.Security;
using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Entities.Product;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using WpfAnimatedGif;
using DeviceManager.WPF.Entities;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Confirms the serial number with the portal and writes it to the device
        /// </summary>
        /// <param name="batchNo">Batch number string</param>
        /// <param name="boardSerialNumber">Board serial number string</param>
        public void SerialiseDeviceSerialNumber(string batchNo, string boardSerialNumber)
        {
            // Any exception from the request, the response read or the JSON parse lands in the
            // catch below, which logs it and shows the serialise window again so the user can
            // retry.
            try
            {
                // Builds the portal form of the serial with the highest part first, each part
                // zero-padded to three digits and separated by spaces; parts 3 to 0 of 7, 45, 123
                // and 1 give "007 045 123 001".
                String serialNumber = ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');

                // The query is built by plain concatenation of the hardware release ID, the spaced
                // serial, the session user's ID and the board serial; SessionUser is dereferenced
                // directly here, so a null user ends in the catch.
                HttpWebRequest request = WebRequest.Create(PortalWCFUrl + "/ConfirmSerialiseDeviceV4?hardwareReleaseTypeID=" + ProductInfo.CalculatedHardwareReleaseID.ToString() + "&serialNumber=" + serialNumber + "&logUserID=" + this.SessionUser.UserID.ToString() + "&boardSerialNumber=" + boardSerialNumber) as HttpWebRequest;

                // The response is disposed when this block ends; a status other than OK that does
                // come back falls to the else branch with the internet-access message.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // Encoding.Default is the system's ANSI code page.
                        var encoding = Encoding.Default;
                        using (var reader = new System.IO.StreamReader(response.GetResponseStream(), encoding))
                        {
                            var result = reader.ReadToEnd();
                            // The portal replies with an IntResponse JSON body; Success false gets
                            // the same message as a non-OK status, and only a successful reply
                            // reaches the switch on Value.
                            IntResponse intResultValue = JsonConvert.DeserializeObject<IntResponse>(result);
                            if (intResultValue.Success == true)
                            {
                                // Value codes: -2 means the board serial is already used, -1 means
                                // the device already exists, 0 is a portal error and 1 means the
                                // serial is free. Each refusal shows a message and reopens the
                                // serialise window, and only 1 continues to the device write.
                                switch (intResultValue.Value)
                                {
                                    case -2:
                                        {
                                            this.Dispatcher.Invoke(() => { MessageBox.Show(Application.Current.MainWindow, "The board serial number already exists for the hardware. The device was not serialised. Please contact your manufacturer!", "Already in use", MessageBoxButton.OK, MessageBoxImage.Warning); if (serialiseWindow != null) { serialiseWindow.Show(); } });
                                            break;
                                        }
                                    case -1:
                                        {
                                            this.Dispatcher.Invoke(() => { MessageBox.Show(Application.Current.MainWindow, "The device already exists. The device was not serialised. Please contact your manufacturer!", "Already in use", MessageBoxButton.OK, MessageBoxImage.Warning); if (serialiseWindow != null) { serialiseWindow.Show(); } });
                                            break;
                                        }
                                    case 0:
                                        {
                                            this.Dispatcher.Invoke(() => { MessageBox.Show(Application.Current.MainWindow, "An error occured confirming the device. Please try again!", "Error", MessageBoxButton.OK, MessageBoxImage.Error); if (serialiseWindow != null) { serialiseWindow.Show(); } });
                                            break;
                                        }
                                    case 1:
                                        {
                                            this.Dispatcher.Invoke(() => { loadingPleaseWaitPanelText.Text = "Writing the serial number to device..."; });
                                            // Passes the parts highest first, so
                                            // SaveSerialNumberToDevice's serialNumber0 is
                                            // DeviceSerialNumber3 and its serialNumber3 is
                                            // DeviceSerialNumber0. The call runs synchronously, so
                                            // the close step below waits for the whole write,
                                            // read-back and portal insert.
                                            SaveSerialNumberToDevice(ProductInfo.DeviceSerialNumber3, ProductInfo.DeviceSerialNumber2, ProductInfo.DeviceSerialNumber1, ProductInfo.DeviceSerialNumber0, batchNo, boardSerialNumber);
                                            // The serialise window closes only on the confirmed
                                            // path, after the device write has returned, and only
                                            // when a refused write did not show it again for a retry.
                                            this.Dispatcher.Invoke(() => { if (serialiseWindow != null && !serialiseWindow.IsVisible) { serialiseWindow.Close(); } });
                                            break;
                                        }
                                    // Any other value, for example 2 or -3, is treated as a failed
                                    // service call.
                                    default:
                                        {
                                            this.Dispatcher.Invoke(() => { MessageBox.Show(Application.Current.MainWindow, "The device was not serialised successfully due to unsuccessfull service call. Please ensure that you have access to the internet and try again", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Warning); if (serialiseWindow != null) { serialiseWindow.Show(); } });
                                            break;
                                        }
                                }
                            }
                            else
                            {
                                this.Dispatcher.Invoke(() => { MessageBox.Show(Application.Current.MainWindow, "The device was not serialised successfully due to no internet connection. Please ensure that you have access to the internet and try again", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Warning); if (serialiseWindow != null) { serialiseWindow.Show(); } });
                            }
                        }
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() => { MessageBox.Show(Application.Current.MainWindow, "The device was not serialised successfully due to no internet connection. Please ensure that you have access to the internet and try again", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Warning); if (serialiseWindow != null) { serialiseWindow.Show(); } });
                    }
                }
            }
            catch (Exception error)
            {
                // Logs the full exception text, including the stack trace, before informing the
                // user.
                TuningFactory.LogError("An error occured serialising the device. Error: " + error.ToString());
                // Here the window is shown before the message box, the reverse order of the other
                // failure branches.
                this.Dispatcher.Invoke(() => { if (serialiseWindow != null) { serialiseWindow.Show(); } MessageBox.Show(Application.Current.MainWindow, "An error occured confirming that the serial number is available for serialisation. Please ensure that your internet connection is working and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); });
            }
        }

        /// <summary>
        /// Writes the new serial number to the device
        /// </summary>
        /// <param name="serialNumber0">Device serial number slot 1</param>
        /// <param name="serialNumber1">Device serial number slot 2</param>
        /// <param name="serialNumber2">Device serial number slot 3</param>
        /// <param name="serialNumber3">Device serial number slot 4</param>
        /// <param name="batchNo">Batch number string</param>
        /// <param name="boardSerialNumber">Board serial number string</param>
        public void SaveSerialNumberToDevice(int serialNumber0, int serialNumber1, int serialNumber2, int serialNumber3, string batchNo, string boardSerialNumber)
        {

            // Each listed hardware release ID writes its own fixed trio of bytes into
            // SetupTableData at indices 13, 63 and 102. An ID with no case, such as 23 or 27,
            // leaves those three bytes unchanged. The shared buffer is changed in place, so it
            // keeps these edits even if the later write fails.
            switch (ProductInfo.CalculatedHardwareReleaseID)
            {
                case 1: { SetupTableData[13] = 33; SetupTableData[63] = 56; SetupTableData[102] = 11; break; }
                case 2: { SetupTableData[13] = 5; SetupTableData[63] = 27; SetupTableData[102] = 84; break; }
                case 3: { SetupTableData[13] = 12; SetupTableData[63] = 19; SetupTableData[102] = 90; break; }
                case 4: { SetupTableData[13] = 85; SetupTableData[63] = 12; SetupTableData[102] = 65; break; }
                case 5: { SetupTableData[13] = 15; SetupTableData[63] = 1; SetupTableData[102] = 48; break; }
                case 6: { SetupTableData[13] = 36; SetupTableData[63] = 77; SetupTableData[102] = 3; break; }
                case 7: { SetupTableData[13] = 82; SetupTableData[63] = 89; SetupTableData[102] = 20; break; }
                case 8: { SetupTableData[13] = 44; SetupTableData[63] = 30; SetupTableData[102] = 9; break; }
                case 9: { SetupTableData[13] = 9; SetupTableData[63] = 2; SetupTableData[102] = 57; break; }
                case 10: { SetupTableData[13] = 75; SetupTableData[63] = 61; SetupTableData[102] = 16; break; }
                case 11: { SetupTableData[13] = 22; SetupTableData[63] = 1; SetupTableData[102] = 99; break; }
                case 12: { SetupTableData[13] = 54; SetupTableData[63] = 30; SetupTableData[102] = 28; break; }
                case 13: { SetupTableData[13] = 82; SetupTableData[63] = 3; SetupTableData[102] = 97; break; }
                case 14: { SetupTableData[13] = 19; SetupTableData[63] = 6; SetupTableData[102] = 87; break; }
                case 15: { SetupTableData[13] = 55; SetupTableData[63] = 29; SetupTableData[102] = 88; break; }
                case 16: { SetupTableData[13] = 9; SetupTableData[63] = 82; SetupTableData[102] = 12; break; }
                case 17: { SetupTableData[13] = 55; SetupTableData[63] = 69; SetupTableData[102] = 1; break; }
                case 18: { SetupTableData[13] = 55; SetupTableData[63] = 108; SetupTableData[102] = 224; break; }
                case 19: { SetupTableData[13] = 16; SetupTableData[63] = 8; SetupTableData[102] = 162; break; }
                case 20: { SetupTableData[13] = 69; SetupTableData[63] = 12; SetupTableData[102] = 4; break; }
                case 21: { SetupTableData[13] = 56; SetupTableData[63] = 42; SetupTableData[102] = 97; break; }
                case 22: { SetupTableData[13] = 3; SetupTableData[63] = 9; SetupTableData[102] = 55; break; }
                case 24: { SetupTableData[13] = 99; SetupTableData[63] = 242; SetupTableData[102] = 78; break; }
                case 25: { SetupTableData[13] = 98; SetupTableData[63] = 199; SetupTableData[102] = 18; break; }
                case 26: { SetupTableData[13] = 87; SetupTableData[63] = 49; SetupTableData[102] = 201; break; }
                case 30: { SetupTableData[13] = 8; SetupTableData[63] = 76; SetupTableData[102] = 32; break; }
                case 40: { SetupTableData[13] = 99; SetupTableData[63] = 1; SetupTableData[102] = 53; break; }
            }

            // Stores three of the four serial parts at indices 239 to 241. Given the caller's
            // order these are DeviceSerialNumber2, 1 and 0, the same three that
            // FlashSerialisationWrite later compares with the flash serial. The byte casts keep
            // only the low 8 bits, so 300 would be stored as 44. The highest part, serialNumber0,
            // is not placed in the table and travels on only for the barcode text.
            SetupTableData[239] = (byte)serialNumber1;
            SetupTableData[240] = (byte)serialNumber2;
            SetupTableData[241] = (byte)serialNumber3;

            // The packet is one byte longer than the table, with the table copied from index 1, so
            // packet[k] holds table[k-1]; a 256-byte table gives a 257-byte packet.
            byte[] mapDataWithPacketId = new byte[SetupTableData.Length + 1];
            SetupTableData.CopyTo(mapDataWithPacketId, 1);
            // Writing 60 at the packet's second-to-last index overwrites the copy of the table's
            // second-to-last byte (packet index 255, table index 254 in the 256-byte case). The
            // leading slot left free by the offset copy then receives 251.
            mapDataWithPacketId[mapDataWithPacketId.Length - 2] = 60;
            mapDataWithPacketId[0] = 251;

            // Returns only after the device write, the read-back and the portal insert have
            // completed or failed; all user messages for those steps come from
            // FlashSerialisationWrite.
            FlashSerialisationWrite(mapDataWithPacketId, serialNumber0, serialNumber1, serialNumber2, serialNumber3, batchNo, boardSerialNumber);

        }

        /// <summary>
        /// Clears the serialisation window reference once the window has been closed
        /// </summary>
        public void CloseDeviceSerialisationCallback()
        {
            try
            {
                // Clearing the reference makes every "serialiseWindow != null" check in these
                // methods skip the window once it has closed, so a closed window is never shown
                // again.
                serialiseWindow = null;
            }
            catch (Exception error)
            {
                TuningFactory.LogError("An error occured during the close serailisation window callback method. Error: " + error.ToString());
            }
        }

        /// <summary>
        /// Writes the map data and the serial number to the device ECU
        /// </summary>
        /// <param name="mapData">Byte array containing the map data</param>
        /// <param name="serialNumber0">Device serial number slot 1</param>
        /// <param name="serialNumber1">Device serial number slot 2</param>
        /// <param name="serialNumber2">Device serial number slot 3</param>
        /// <param name="serialNumber3">Device serial number slot 4</param>
        /// <param name="batchNo">Batch number string</param>
        /// <param name="boardSerialNumber">Board serial number string</param>
        public void FlashSerialisationWrite(byte[] mapData, int serialNumber0, int serialNumber1, int serialNumber2, int serialNumber3, string batchNo, string boardSerialNumber)
        {
            try
            {
                this.Dispatcher.Invoke(() => { loadingPleaseWaitPanelText.Text = "Confirming serial number..."; });

                // Sets the pause flag and waits 200 ms before the serial write. Both this flag and
                // DeviceConnectionLive are set again at the end of the method, whether the write
                // succeeds, fails or throws.
                PauseDeviceConnectionThread = true;
                Thread.Sleep(200);

                Command cmd = new Command(TuningLibrary.BL.Enum.Shared.CommandType.DeviceSerialisation, mapData);

                // Sends the packet over the selected Bluetooth device using its configured delay;
                // a null or empty reply counts as a failed write.
                byte[] commsPacketResponse = connectionFactory.WriteToSerial(cmd, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                // Success needs a reply whose first byte equals the first byte of the command
                // data. No reply, or a different first byte, goes to the else branch, which
                // reopens the serialise window and marks the connection pending.
                if (commsPacketResponse != null && commsPacketResponse.Length > 0 && commsPacketResponse[0] == cmd.CommandData[0])
                {
                    // Everything after a good write runs inside one Dispatcher.Invoke, so the 750
                    // ms sleep, the setup-table read, the product-info read and the portal request
                    // all block the UI thread until they finish. Nested Dispatcher.Invoke calls
                    // inside run inline because they are already on the dispatcher thread. An
                    // exception thrown in here is rethrown by Invoke and reaches the outer catch.
                    this.Dispatcher.Invoke(() =>
                    {
                        loadingPleaseWaitPanelText.Text = "Reading device data. Please wait...";
                        // Empties the pending command list before the device is read back.
                        commands.Clear();
                        Thread.Sleep(750);

                        // SetupTableData is replaced only when the read returns data; a null or
                        // empty read leads to the reconnect message and keeps the patched buffer.
                        byte[] deviceNewSetupData = connectionFactory.ReadSetupDataTable();

                        if (deviceNewSetupData != null && deviceNewSetupData.Length > 0)
                        {
                            SetupTableData = deviceNewSetupData;
                            // Refreshes ProductInfo from the device, so every serial string below
                            // reflects what the device now reports, not the values passed in.
                            ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(SharedDeviceMethods.ReadProductInfoData(connectionFactory, false));
                            string flashSerialNumber = ProductInfo.FlashSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber0.ToString().PadLeft(3, '0');
                            string deviceSerialNumber = ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');

                            // The write is accepted only when the three flash parts are not all
                            // 255 and match DeviceSerialNumber2 to 0, for example "007 045 123" on
                            // both sides.
                            if (flashSerialNumber != "255 255 255" && flashSerialNumber == deviceSerialNumber)
                            {
                                loadingPleaseWaitPanelText.Text = "Saving to the portal, Please wait...";

                                // Rebuilds the four-part serial from the refreshed ProductInfo for
                                // the portal insert.
                                string serialNumber = ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');

                                // Same query shape as the confirm call, with the batch number
                                // added; this request runs on the UI thread.
                                HttpWebRequest request = WebRequest.Create(PortalWCFUrl + "/insertSerialiseDeviceV4?hardwareReleaseTypeID=" + ProductInfo.CalculatedHardwareReleaseID.ToString() + "&serialNumber=" + serialNumber + "&logUserID=" + this.SessionUser.UserID.ToString() + "&batchNo=" + batchNo + "&boardSerialNumber=" + boardSerialNumber) as HttpWebRequest;

                                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                                {
                                    if (response.StatusCode == HttpStatusCode.OK)
                                    {
                                        var encoding = Encoding.Default;
                                        using (var reader = new System.IO.StreamReader(response.GetResponseStream(), encoding))
                                        {
                                            var result = reader.ReadToEnd();
                                            IntResponse intResultValue = JsonConvert.DeserializeObject<IntResponse>(result);
                                            if (intResultValue.Success == true)
                                            {
                                                // Only Value 1 counts as recorded. Any other value,
                                                // Success false or a non-OK status shows the same
                                                // "serialised to the device but not to the portal"
                                                // error, and the serialise window is not reopened on
                                                // these paths, so the caller's close step closes it.
                                                if (intResultValue.Value == 1)
                                                {
                                                    // Updates the main window's device details from the
                                                    // new setup data and reapplies screen access before
                                                    // asking about the barcode.
                                                    this.Dispatcher.Invoke(() => { ProcessProductDetails(ProductInfo); LoadConnectedDeviceDetails(deviceNewSetupData); SetScreenAccess(); });
                                                    if (MessageBox.Show(Application.Current.MainWindow, "The device was serialiased successfully! " + Environment.NewLine + Environment.NewLine + " Do you want to print the device barcode?", "Print confirmation?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                                    {
                                                        // The barcode text is the four parameters
                                                        // concatenated without spaces, each padded to three
                                                        // digits; with the caller's order this is highest
                                                        // part first, so 7, 45, 123 and 1 give
                                                        // "007045123001".
                                                        PrintBarcode(serialNumber0.ToString().PadLeft(3, '0') + serialNumber1.ToString().PadLeft(3, '0') + serialNumber2.ToString().PadLeft(3, '0') + serialNumber3.ToString().PadLeft(3, '0'), ProductInfo.CalculatedHardwareReleaseID);
                                                    }
                                                }
                                                else
                                                {
                                                    MessageBox.Show(Application.Current.MainWindow, "The serial number was serialialised successfully to the device but an error occured inserting the device to the portal. Please contact your supplier!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                }
                                            }
                                            else
                                            {
                                                MessageBox.Show(Application.Current.MainWindow, "The serial number was serialialised successfully to the device but an error occured inserting the device to the portal. Please contact your supplier!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        MessageBox.Show(Application.Current.MainWindow, "The serial number was serialialised successfully to the device but an error occured inserting the device to the portal. Please contact your supplier!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                    }
                                }
                            }
                            else
                            {
                                // On a mismatch, the panel text, the warning and the reopened
                                // serialise window let the user retry; SetupTableData and
                                // ProductInfo keep the values just read back.
                                loadingPleaseWaitPanelText.Text = "Invalid device data!";
                                MessageBox.Show(Application.Current.MainWindow, "The device was not serialised. The serial numbers did not match the flash serial number!", "Flash Serial invalid", MessageBoxButton.OK, MessageBoxImage.Warning);
                                this.Dispatcher.Invoke(() => { if (serialiseWindow != null) { serialiseWindow.Show(); } });
                            }
                        }
                        else
                        {
                            // No retry window is shown on this path, so the caller's close step
                            // closes the serialise window.
                            MessageBox.Show(Application.Current.MainWindow, "An error occured reading the device new data after the download. Please reconnect the device and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        // Runs after every outcome inside this lambda, including portal failures
                        // and a serial mismatch, unless an exception leaves the lambda early.
                        SetConnectionImage("connected");
                    });
                }
                else
                {
                    // A failed write leaves the device data untouched, updates the status label,
                    // sets the pending image and shows the serialise window again.
                    this.Dispatcher.Invoke(() => { MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning); statusLabel.Content = "Save was not successful. Please try again."; SetConnectionImage("pending"); if (serialiseWindow != null) { serialiseWindow.Show(); } });
                }
            }
            catch (Exception error)
            {
                // Logs the full exception; the serialise window is reopened so the user can try
                // again.
                TuningFactory.LogError("An error occured during a major flash process. Error: " + error.ToString());
                this.Dispatcher.Invoke(() => { MessageBox.Show(Application.Current.MainWindow, "An error occured serialising the device. Please try again!", "Error", MessageBoxButton.OK, MessageBoxImage.Error); if (serialiseWindow != null) { serialiseWindow.Show(); } });
            }

            // Runs after both the try and the catch, so background connection work always resumes
            // when this method returns.
            DeviceConnectionLive = true;
            PauseDeviceConnectionThread = false;
        }

        #region Upgrade Functions

        /// <summary>
        /// Upgrades the device to V4 allowing new tuning to be download to the device
        /// </summary>
        /// <param name="sender">Object sending the request</param>
        /// <param name="e">Routed event args</param>
        private void upgradeDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Set true at the start and cleared again only in the special-device branch below.
                portalActionPerformed = true;
                ConnectedDeviceDetails = null;
                // The first lookup uses the four-part serial, highest part first, as in the
                // serialisation methods.
                String deviceSerialNumber = ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(this.PortalWCFUrl, deviceSerialNumber, true, this.ProductInfo.CalculatedHardwareReleaseID, false);


                // ForceAllowClassification skips every other check and the confirmation dialog.
                // The fourth argument is true here, and the fifth is false where the downgrade
                // handler passes true.
                if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification == true)
                {
                    // Without a session user, 1 is passed as the user ID; every
                    // StartDeviceClassification call in these handlers follows this pattern.
                    if (SessionUser != null)
                    {
                        StartDeviceClassification(SessionUser.UserID, 2, false, true, false, true);
                    }
                    else
                    {
                        StartDeviceClassification(1, 2, false, true, false, true);
                    }

                }
                else
                {
                    // Special case: product release 10, firmware 5, hardware release 6, with bit 1
                    // of DeviceStatus clear. For this device, a record found by the first lookup
                    // does not block the upgrade and leads straight to confirmation with the last
                    // argument false.
                    if (ProductInfo.ProductReleaseID == 10 && ProductInfo.FirmwareVersion == 5 && ProductInfo.CalculatedHardwareReleaseID == 6 && Convert.ToInt32(SharedDeviceMethods.GetBit(ProductInfo.DeviceStatus, 1)) == 0)
                    {
                        portalActionPerformed = false;
                        // With no record under the four-part serial, the lookup is retried using
                        // the flash serial.
                        if (ConnectedDeviceDetails == null)
                        {
                            String flashSerialNumber = ProductInfo.FlashSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber0.ToString().PadLeft(3, '0');

                            // If all three flash parts are 255, nothing further happens and no
                            // message is shown.
                            if (flashSerialNumber != "255 255 255")
                            {
                                if (flashSerialNumber != (ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0')))
                                {
                                    // When the flash and device serials differ, the key switches
                                    // to the flash serial with two-digit padding, so 7, 45 and 123
                                    // give "07 45 123". When they match, the same four-part key is
                                    // looked up again.
                                    deviceSerialNumber = ProductInfo.FlashSerialNumber2.ToString().PadLeft(2, '0') + " " + ProductInfo.FlashSerialNumber1.ToString().PadLeft(2, '0') + " " + ProductInfo.FlashSerialNumber0.ToString().PadLeft(2, '0');
                                }

                                // A null result from this second lookup is reported as a missing
                                // internet connection.
                                ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(PortalWCFUrl, deviceSerialNumber, true, ProductInfo.CalculatedHardwareReleaseID, false);
                                if (ConnectedDeviceDetails == null)
                                {
                                    MessageBox.Show(Application.Current.MainWindow, "The device cannot be upgraded due to an internet connection not being present. Please connect to the internet and try again.", "Internet Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                                else
                                {

                                    if (MessageBox.Show(Application.Current.MainWindow, "You are about to upgrade the device to V4. Are you sure you want to continue?", "Upgrade Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                    {
                                        if (SessionUser != null)
                                        {
                                            // Paths that found the device through the flash-serial
                                            // lookup pass true as the last argument.
                                            StartDeviceClassification(SessionUser.UserID, 2, false, false, false, true);
                                        }
                                        else
                                        {
                                            StartDeviceClassification(1, 2, false, false, false, true);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (MessageBox.Show(Application.Current.MainWindow, "You are about to upgrade the device to V4. Are you sure you want to continue?", "Upgrade Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                if (SessionUser != null)
                                {
                                    StartDeviceClassification(SessionUser.UserID, 2, false, false, false, false);
                                }
                                else
                                {
                                    StartDeviceClassification(1, 2, false, false, false, false);
                                }
                            }
                        }
                    }
                    else if (ConnectedDeviceDetails != null)
                    {
                        MessageBox.Show(Application.Current.MainWindow, "The device serial number (" + deviceSerialNumber + ") already exists on the portal on another device. Please contact your manufacturer.", "Device already exists", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        // With no record, the flash-serial lookup runs as above, followed by the
                        // blacklist, activation and firmware-lock checks in that order before the
                        // confirmation.
                        String flashSerialNumber = ProductInfo.FlashSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.FlashSerialNumber0.ToString().PadLeft(3, '0');

                        if (flashSerialNumber != "255 255 255")
                        {
                            if (flashSerialNumber != (ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0')))
                            {
                                deviceSerialNumber = ProductInfo.FlashSerialNumber2.ToString().PadLeft(2, '0') + " " + ProductInfo.FlashSerialNumber1.ToString().PadLeft(2, '0') + " " + ProductInfo.FlashSerialNumber0.ToString().PadLeft(2, '0');
                            }

                            ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(PortalWCFUrl, deviceSerialNumber, true, ProductInfo.CalculatedHardwareReleaseID, false);
                            if (ConnectedDeviceDetails == null)
                            {
                                MessageBox.Show(Application.Current.MainWindow, "The device cannot be upgraded due to an internet connection not being present. Please connect to the internet and try again.", "Internet Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            else
                            {
                                if (ConnectedDeviceDetails.Blacklisted)
                                {
                                    MessageBox.Show(Application.Current.MainWindow, "The device is locked. Device will not be upgraded! Please contact your service provider with any enquiries.", "Device Locked", MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                                else
                                {
                                    // Reported as not activated only when the hardware class type
                                    // is 0 and the customer codes match; class type 0 with a
                                    // different customer code moves on to the firmware-lock check.
                                    if (ConnectedDeviceDetails.HardwareClassTypeID == 0 && ProductInfo.CalculatedCustomerCode == ConnectedDeviceDetails.CustomerCode)
                                    {
                                        MessageBox.Show(Application.Current.MainWindow, "The device is not activated. Please contact your service provider", "Device not activated", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    }
                                    else if (ConnectedDeviceDetails.FirmwareNumberLocked != 0)
                                    {
                                        // Any nonzero firmware lock stops the upgrade and names
                                        // the locked firmware number.
                                        MessageBox.Show(Application.Current.MainWindow, "The device firmware number is locked to " + ConnectedDeviceDetails.FirmwareNumberLocked + ". Please contact your service provider", "Device not activated", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    }
                                    else
                                    {
                                        if (MessageBox.Show(Application.Current.MainWindow, "You are about to upgrade the device to V4. Are you sure you want to continue?", "Upgrade Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                        {
                                            if (SessionUser != null)
                                            {
                                                StartDeviceClassification(SessionUser.UserID, 2, false, false, false, true);
                                            }
                                            else
                                            {
                                                StartDeviceClassification(1, 2, false, false, false, true);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Clears the portal details and logs the error; no message is shown to the user on
                // this path.
                ConnectedDeviceDetails = null;
                TuningFactory.LogError("An error occured during the device upgrade process. Error: " + error.ToString());
            }
        }

        /// <summary>
        /// Downgreades the device to allow an older tuning to be downloaded to the device
        /// </summary>
        /// <param name="sender">Object sending the request</param>
        /// <param name="e">Routed event args</param>
        private void downgradeDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the same first lookup as the upgrade handler, with true as the fifth
                // argument to StartDeviceClassification wherever the upgrade handler passes false.
                ConnectedDeviceDetails = null;
                portalActionPerformed = true;
                String deviceSerialNumber = ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(this.PortalWCFUrl, deviceSerialNumber, true, this.ProductInfo.CalculatedHardwareReleaseID, false);

                // ForceAllowClassification again skips all checks and the confirmation dialog.
                if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification == true)
                {
                    if (SessionUser != null)
                    {
                        StartDeviceClassification(SessionUser.UserID, 2, false, true, true, false);
                    }
                    else
                    {
                        StartDeviceClassification(1, 2, false, true, true, false);
                    }

                }
                else
                {
                    // Unlike the upgrade handler, there is no flash-serial fallback and no
                    // activation or firmware-lock check; a missing record ends here and only a
                    // blacklisted record blocks the downgrade.
                    if (ConnectedDeviceDetails == null)
                    {
                        MessageBox.Show(Application.Current.MainWindow, "The device cannot be downgraded due to an internet connection not being present. Please connect to the internet and try again.", "Internet Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else if (ConnectedDeviceDetails.Blacklisted)
                    {
                        MessageBox.Show(Application.Current.MainWindow, "The device is locked. Device will not be downgraded! Please contact your service provider with any enquiries.", "Device Locked", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        if (MessageBox.Show(Application.Current.MainWindow, "You are about to downgrade the device. Are you sure you want to continue?", "Upgrade Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            if (SessionUser != null)
                            {
                                StartDeviceClassification(SessionUser.UserID, 2, false, false, true, false);
                            }
                            else
                            {
                                StartDeviceClassification(1, 2, false, false, true, false);
                            }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Clears the portal details and logs the error without showing a message.
                ConnectedDeviceDetails = null;
                TuningFactory.LogError("An error occured during the device downgrade process. Error: " + error.ToString());
            }
        }

        #endregion

        #region Offline Mode

        /// <summary>
        /// Displays the 'Open Unit File' dialog box for the 'Select Device' action
        /// </summary>
        public void OpenUnitFile()
        {
            // LoadCompleted stays false while the dialog and the file open run, and is set true
            // after every outcome.
            LoadCompleted = false;
            // The pause flag is cleared here only when the dialog is cancelled; a valid file, an
            // invalid extension or an exception leaves it set.
            PauseDeviceConnectionThread = true;

            try
            {
                OpenFileDialog choofdlog = new OpenFileDialog();
                choofdlog.Title = "Select a file";
                // The branding extension list serves as both the filter's label and its pattern.
                choofdlog.Filter = "Files (" + ApplicationBranding.DeviceManagerFileExtensions + ")|" + ApplicationBranding.DeviceManagerFileExtensions;
                choofdlog.RestoreDirectory = true;

                // Starts in the last-used folder only when the stored setting is non-blank and the
                // folder still exists.
                string mapFilePath = ConfigurationMethods.RetrieveSettings("MapPath", TypeCode.String);
                if (mapFilePath != null && mapFilePath.Trim() != "" && Directory.Exists(mapFilePath))
                {
                    choofdlog.InitialDirectory = mapFilePath;
                }

                if (choofdlog.ShowDialog() == true)
                {
                    // The extension list is lowercased, stripped of asterisks and split on
                    // semicolons, so "*.AAA;*.bbb" becomes ".aaa" and ".bbb". The list is then
                    // checked for the chosen file's lowercased extension.
                    if (ApplicationBranding.DeviceManagerFileExtensions.ToLower().Replace("*", "").Split(';').ToList().Contains(Path.GetExtension(choofdlog.FileName).ToLower()))
                    {
                        // Remembers the folder before opening the file, so it is stored even if
                        // the open then fails.
                        ConfigurationMethods.SaveSettings("MapPath", Path.GetDirectoryName(choofdlog.FileName));
                        OpenFile(choofdlog.FileName);
                    }
                    else
                    {
                        MessageBox.Show(Application.Current.MainWindow, "Invalid file selected file. Please try again.", "Invalid File", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    PauseDeviceConnectionThread = false;
                }
            }
            catch (Exception error)
            {
                TuningFactory.LogError("An error occured opening the selected file. Error: " + error.ToString());
                // Unlike OpenFile, errors here are shown to the user as well as logged.
                MessageBox.Show(Application.Current.MainWindow, "An error occured opening the selected file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            LoadCompleted = true;
        }

        /// <summary>
        /// Opens the file for the file path that has been passed through
        /// </summary>
        /// <param name="path">Path string to the file</param>
        public void OpenFile(string path)
        {
            try
            {
                // Errors from the offline open are logged with the path, and no message is shown
                // here.
                OpenMapOfflineOperation(path);
            }
            catch (Exception error)
            {
                TuningFactory.LogError("An error occured opening file: " + path + ". Error: " + error.ToString());
            }
        }

        #endregion

        #region Shared

        /// <summary>
        /// Checks that the data holds no two consecutive 255 byte values
        /// </summary>
        /// <param name="dataToWrite">Byte array of data</param>
        /// <returns>False if two consecutive 255 bytes are found, otherwise true</returns>
        public bool Check255Checks(byte[] dataToWrite)
        {
            // writeData refers to the same array as dataToWrite, so each assignment below puts a
            // byte back where it already was and the contents stay unchanged.
            byte[] writeData = dataToWrite;
            int i = 0;
            // Returns false at the first pair of adjacent 255s: [1, 255, 255] fails at index 2,
            // while [255, 1, 255] passes because the 255s are not neighbours.
            foreach (byte b in dataToWrite)
            {
                if (i > 0)
                {
                    if (b == 255 && writeData[i - 1] == 255)
                    {
                        return false;
                    }

                    writeData[i] = b;
                }
                else
                {
                    writeData[i] = b;
                }
                i++;
            }
            // An empty or single-byte array has no adjacent pair and returns true.
            return true;
        }

        #endregion
    }
}
