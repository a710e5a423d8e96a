/*
 * Runs the background loop that finds a device on the available serial ports or a fixed socket
 * endpoint, identifies it and keeps polling it, and holds the button and callback handlers that
 * start device serialisation. ConnectionDoWork runs on a worker thread. It shares flags and state
 * with the UI thread: BreakOutOfConnectionLoop, PauseDeviceConnectionThread, connectionFactory,
 * ProductInfo, ConnectedDeviceDetails and the commands queue. ReconnectDevice stops that thread by
 * setting BreakOutOfConnectionLoop, or starts a new thread when none is running. Once a device is
 * identified and accepted, ContinueDeviceManagerOpen reads its setup data and picks which UI load
 * routine to run. From then on, each loop pass either sends the next queued command or processes a
 * realtime table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.HardwareReleaseType;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using Application = System.Windows.Application;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Functions
        /// <summary>
        /// Runs until BreakOutOfConnectionLoop or ClosingApplication is seen at the top of a pass;
        /// the thread then ends. Each pass takes one of two modes. With no connectionFactory it
        /// scans ports and identifies a device; with one it polls the device. Label updates use
        /// BeginInvoke, which does not block this thread. Dispatcher.Invoke calls wait for the UI
        /// thread to run them.
        /// </summary>
        public void ConnectionDoWork()
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                // Any exception thrown inside one pass is caught by the inner handler, so a single
                // failed read or write does not end the thread.
                while (true)
                {
                    try
                    {
                        // While paused, the loop only sleeps 200 ms per pass and touches neither
                        // the device nor the flags.
                        if (this.PauseDeviceConnectionThread == false)
                        {
                            // This is the only exit from the loop. The connection is torn down and
                            // the flag is cleared, so a thread started later by ReconnectDevice
                            // does not exit on its first pass.
                            if (this.BreakOutOfConnectionLoop || this.ClosingApplication)
                            {
                                if (this.connectionFactory != null)
                                {
                                    this.connectionFactory.Disconnect();
                                    this.connectionFactory = null;
                                    // Because the last-activity time is stamped at disconnect, the
                                    // 5-second COM-port lock window below restarts from this
                                    // moment.
                                    lastActiveConnectionTime = DateTime.Now;
                                }
                                this.DeviceConnectionLive = false;
                                ConnectedDeviceDetails = null;
                                this.BreakOutOfConnectionLoop = false;
                                this.ResetRealtimeValues();
                                this.SetConnectionImage("disconnected");
                                // ApplicationIdle priority means the label changes only after the
                                // UI thread has finished its pending work. This thread does not
                                // wait for it.
                                this.statusLabel.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    this.statusLabel.Content = "No device connected";
                                }), DispatcherPriority.ApplicationIdle);
                                break;
                            }

                            // Scan mode: build an ordered list of ports, then try each one until a
                            // device is accepted or the break flag is set.
                            if (this.connectionFactory == null)
                            {
                                ProductV4 newProductInfo = null;
                                // GetPortNames returns the serial port names the OS reports at
                                // this moment, so the list is rebuilt on every scan pass.
                                var comPortNames = System.IO.Ports.SerialPort.GetPortNames().ToList();
                                var comPortsToTest = new List<string>();

                                // DefaultComPortName holds the last port that produced a device.
                                // LockCOMPort, when true, limits scanning to that port only.
                                var defaultComPortName = Convert.ToString(ConfigurationMethods.RetrieveSettings("DefaultComPortName", System.TypeCode.String));
                                var continueCOMDelay = Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("LockCOMPort", System.TypeCode.Boolean));


                                // Example: the saved default is "COM4" and the ports are COM3,
                                // COM4 and COM7. With the lock active only COM4 is tried. With it
                                // released the order is COM4, COM3, COM7. A saved default that is
                                // not present now is not tried.
                                if (string.IsNullOrEmpty(defaultComPortName) == false)
                                {
                                    // The lock is released only when three things hold: it is set,
                                    // more than 5 seconds have passed since
                                    // lastActiveConnectionTime, and resetComs is true. Release
                                    // clears both the local copy and the saved setting.
                                    if(continueCOMDelay == true && DateTime.Now > lastActiveConnectionTime.AddSeconds(5) && this.resetComs == true)
                                    {
                                        continueCOMDelay = false;
                                        //we have failed to connect for 5 seconds on the last known com port, so release the lock
                                        ConfigurationMethods.SaveSettings("LockCOMPort", "false");
                                    }

                                    if (comPortNames.Contains(defaultComPortName))
                                    {
                                        comPortsToTest.Add(defaultComPortName);
                                    }

                                    // With the lock active this loop is skipped, so no port other
                                    // than the default is ever probed.
                                    if (continueCOMDelay == false)
                                    {
                                        foreach (var comPortName in comPortNames)
                                        {
                                            if (comPortName != defaultComPortName)
                                            {
                                                comPortsToTest.Add(comPortName);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // With no saved default, every reported port is tried in the
                                    // order GetPortNames returned.
                                    comPortsToTest = comPortNames;
                                }

                                // Each iteration opens a fresh ConnectionFactory. Only the one
                                // that gets accepted is stored in this.connectionFactory; rejected
                                // ones are disconnected.
                                foreach (var comportName in comPortsToTest)
                                {
                                    // This is checked before each port, so a reconnect request or
                                    // a blacklisted device stops the scan between attempts. The
                                    // top of the while loop then tears down.
                                    if (this.BreakOutOfConnectionLoop)
                                    {
                                        //fi we are disconnecting or changing devices
                                        break;
                                    }

                                    // The lambda captures the foreach variable, so each queued
                                    // label update shows the port it was queued for.
                                    this.statusLabel.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        this.statusLabel.Content = "Searching for device " + comportName;
                                    }), DispatcherPriority.ApplicationIdle);


                                    ConnectionFactory conFactory = null;

                                    // Names containing "COM" in any case are opened as serial
                                    // ports. Any other name is probed over a socket on a fixed
                                    // endpoint and port 8882.
                                    if (comportName.ToUpper().Contains("COM"))
                                    {
                                        conFactory = new ConnectionFactory(comportName);
                                        // If the port did not open, the factory is dropped. The
                                        // null conFactory then leads to the else branch near the
                                        // end of the loop, which waits 200 ms before the next
                                        // port.
                                        if(conFactory.SerialPort == null || !conFactory.SerialPort.IsOpen)
                                        {
                                            this.SetConnectionImage("disconnected");
                                            if (conFactory != null)
                                            {
                                                conFactory.Disconnect();
                                                conFactory = null;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // logic for sockets
                                        conFactory = new ConnectionFactory("192.168.4.1", 8882);
                                        // This is the same check as the serial branch, made on the
                                        // socket's Connected state.
                                        if (conFactory.Socket == null || !conFactory.Socket.Connected)
                                        {
                                            this.SetConnectionImage("disconnected");
                                            if (conFactory != null)
                                            {
                                                conFactory.Disconnect();
                                                conFactory = null;
                                            }
                                        }
                                    }

                                    // A reply length of 28 is parsed as a V4 product record and 17
                                    // as a V3 record. Any other length, or null, leaves
                                    // newProductInfo unset, and the factory is disconnected
                                    // further down.
                                    if (conFactory != null)
                                    {
                                        byte[] productInfo = SharedDeviceMethods.ReadProductInfoData(conFactory, true);
                                        if (productInfo != null && productInfo.Length == 28)
                                        {
                                            newProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(productInfo);
                                            // The version is built as text and then parsed. For
                                            // example, SoftwareVersion 3 and ProtocolVersion 6
                                            // give "3.6", which is 3.6.
                                            double newProductVersion = Convert.ToDouble(newProductInfo.SoftwareVersion.ToString() + "." + newProductInfo.ProtocolVersion.ToString());
                                            // Only versions from 3.5 up to but not including 4 are
                                            // handed off. A V4-format reply at version 4 or above
                                            // goes on to identification below.
                                            if (newProductVersion < 4 && newProductVersion >= 3.5)
                                            {
                                                //it is a V3.6 controller
                                                this.Dispatcher.Invoke(new Action(() =>
                                                {
                                                    // This runs on the UI thread through Invoke, so the
                                                    // worker waits for the result. A false result shows
                                                    // the message and then ends the whole process with
                                                    // exit code 1.
                                                    if (SharedDeviceMethods.OpenCorrectApplication(ApplicationBranding.TunerName, 9, "3.6", new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 255, 0))) == false)
                                                    {
                                                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device is not compatible with Device Manager software. Please open the Device Manager V" + newProductVersion.ToString("N1") + " software package after the application closes.", "Device Manager", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                                                        System.Environment.Exit(1);
                                                    }
                                                }));
                                            }
                                        }
                                        else if (productInfo != null && productInfo.Length == 17)
                                        {
                                            //it is a V3.6 controller
                                            ProductV3 tempProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV3(productInfo);
                                            // A 17-byte reply is always handed to the same 3.6
                                            // application check. newProductInfo is never set on
                                            // this path, so the port is disconnected afterwards
                                            // unless the process has exited.
                                            double newProductVersion = Convert.ToDouble(tempProductInfo.SoftwareVersion.ToString() + "." + tempProductInfo.ProtocolVersion.ToString());
                                            this.Dispatcher.Invoke(new Action(() =>
                                            {
                                                if (SharedDeviceMethods.OpenCorrectApplication(ApplicationBranding.TunerName, 9, "3.6", new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 255, 0))) == false)
                                                {
                                                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device is not compatible with Device Manager software. Please open the Device Manager V" + newProductVersion.ToString("N1") + " software package after the application closes.", "Device Manager", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                                                    System.Environment.Exit(1);
                                                }
                                            }));
                                        }

                                        // Invoke, unlike the earlier BeginInvoke, makes sure the
                                        // "Searching…" text is cleared before identification
                                        // continues.
                                        this.Dispatcher.Invoke(new Action(() =>
                                        {
                                            this.statusLabel.Content = "";
                                        }));
                                        // Past this point the device replied with a V4 record.
                                        // Every branch below either adopts conFactory and breaks
                                        // out of the port scan, or blacklists the device and sets
                                        // the break flag.
                                        if (newProductInfo != null)
                                        {
                                            // Clearing resetComs stops the 5-second lock release
                                            // near the top of the scan until something sets it
                                            // true again.
                                            this.resetComs = false;
                                            this.portalActionPerformed = false;
                                            if (conFactory.IsSerial == true)
                                            {
                                                //save the current com port as default
                                                if (defaultComPortName != conFactory.SerialPort.PortName.ToUpper())
                                                {
                                                    ConfigurationMethods.SaveSettings("DefaultComPortName", conFactory.SerialPort.PortName.ToUpper());
                                                    defaultComPortName = conFactory.SerialPort.PortName.ToUpper();
                                                }
                                            }
                                            else
                                            {
                                                // logic for sockets
                                                if (defaultComPortName != "192.168.4.1")
                                                {
                                                    ConfigurationMethods.SaveSettings("DefaultComPortName", "192.168.4.1");
                                                    defaultComPortName = "192.168.4.1";
                                                }
                                            }

                                            // A successful identification locks scanning to this
                                            // port for later scans, until the release condition
                                            // above is met.
                                            if (continueCOMDelay == false)
                                            {
                                                ConfigurationMethods.SaveSettings("LockCOMPort", "true");
                                                continueCOMDelay = true;
                                            }

                                            // Serial text is four zero-padded groups from byte 3
                                            // down to byte 0. For example, bytes 3..0 of 12, 5,
                                            // 200 and 7 give "012 005 200 007".
                                            string testSerialNumber = newProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                                            this.ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(this.PortalWCFUrl, testSerialNumber, true, newProductInfo.CalculatedHardwareReleaseID, true);

                                            // This fallback runs only when the portal lookup by
                                            // device serial returned nothing.
                                            if (this.ConnectedDeviceDetails == null)
                                            {
                                                string flashSerialNumber = newProductInfo.FlashSerialNumber2.ToString().PadLeft(3, '0') + " " + newProductInfo.FlashSerialNumber1.ToString().PadLeft(3, '0') + " " + newProductInfo.FlashSerialNumber0.ToString().PadLeft(3, '0');
                                                // The second lookup is skipped when all three flash
                                                // serial bytes format as 255.
                                                if (flashSerialNumber != "255 255 255")
                                                {
                                                    // The flash serial is used as the lookup key only
                                                    // when it differs from the low three device serial
                                                    // groups. When they match, the lookup is repeated
                                                    // with the full device serial.
                                                    if (flashSerialNumber != (newProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0')))
                                                    {
                                                        testSerialNumber = newProductInfo.FlashSerialNumber2.ToString().PadLeft(2, '0') + " " + newProductInfo.FlashSerialNumber1.ToString().PadLeft(2, '0') + " " + newProductInfo.FlashSerialNumber0.ToString().PadLeft(2, '0');
                                                    }
                                                    this.ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(this.PortalWCFUrl, testSerialNumber, true, newProductInfo.CalculatedHardwareReleaseID, true);
                                                }
                                            }

                                            // Portal details marked ForceAllowClassification skip
                                            // every customer-code and blacklist check. The
                                            // connection is adopted, marked live, and
                                            // classification starts.
                                            if (this.ConnectedDeviceDetails != null && this.ConnectedDeviceDetails.ForceAllowClassification == true)
                                            {
                                                this.connectionFactory = conFactory;
                                                this.ProductInfo = newProductInfo;
                                                this.DeviceConnectionLive = true;
                                                if (this.SessionUser != null)
                                                {
                                                    // The session user's ID is passed when logged in;
                                                    // otherwise 1 is passed. Both calls use the same
                                                    // remaining arguments, and break ends the port scan.
                                                    this.StartDeviceClassification(this.SessionUser.UserID, 2, false, true, false, true);
                                                    break;
                                                }
                                                else
                                                {
                                                    this.StartDeviceClassification(1, 2, false, true, false, true);
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // This checks the customer code stored on the device
                                                // against this application's branding. The portal's
                                                // customer code is checked separately in the
                                                // branches below.
                                                bool allowedToOpen = SharedDeviceMethods.IsDeviceAllowedForCustomerCode(newProductInfo.CalculatedCustomerCode, this.ApplicationBranding.CustomerCode);

                                                if (allowedToOpen == true)
                                                {
                                                    // With no portal record, a device whose own code is
                                                    // allowed is opened fully. Passing false means setup
                                                    // data is read, not just the serial shown.
                                                    if (this.ConnectedDeviceDetails == null)
                                                    {
                                                        this.connectionFactory = conFactory;
                                                        this.ContinueDeviceManagerOpen(newProductInfo, false);
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        // When both the device code and the portal code are
                                                        // allowed, the device is opened fully, subject to
                                                        // the blacklist check. When the portal code is not
                                                        // allowed, it is opened with device info only.
                                                        if (SharedDeviceMethods.IsDeviceAllowedForCustomerCode((int)this.ConnectedDeviceDetails.CustomerCode, this.ApplicationBranding.CustomerCode) == true)
                                                        {
                                                            string newDeviceSerialNumber = newProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                                                            // The blacklist is consulted only for
                                                            // HardwareClassID above 1. Lower classes skip it.
                                                            if (newProductInfo.HardwareClassID > 1 && SharedDeviceMethods.IsDeviceBlacklisted(newDeviceSerialNumber, newProductInfo.CalculatedHardwareReleaseID, this.BlacklistedDevices) == true)
                                                            {
                                                                this.BlacklistConnectedDevice(newProductInfo, conFactory);

                                                                this.Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(Application.Current.MainWindow, "The current device is locked and will not be accessable. Please contact your dealer for more information.", "Device Locked", MessageBoxButton.OK, MessageBoxImage.Exclamation)));
                                                                // Setting the flag makes the next foreach iteration
                                                                // break. The next while pass then runs the teardown
                                                                // and the thread ends.
                                                                this.BreakOutOfConnectionLoop = true;
                                                                this.SetConnectionImage("disconnected");
                                                                // conFactory is not stored in this.connectionFactory
                                                                // on this path.
                                                                continue;
                                                            }
                                                            // The connection is adopted before
                                                            // ContinueDeviceManagerOpen runs, because that
                                                            // method reads setup and realtime data through
                                                            // this.connectionFactory.
                                                            this.connectionFactory = conFactory;
                                                            if (this.ConnectedDeviceDetails != null && this.ConnectedDeviceDetails.ForceAllowClassification == true)
                                                            {
                                                                this.ProductInfo = newProductInfo;
                                                                this.DeviceConnectionLive = true;
                                                                if (this.SessionUser != null)
                                                                {
                                                                    this.StartDeviceClassification(this.SessionUser.UserID, 2, false, true, false, true);
                                                                    break;
                                                                }
                                                                else
                                                                {
                                                                    this.StartDeviceClassification(1, 2, false, true, false, true);
                                                                    break;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                this.ContinueDeviceManagerOpen(newProductInfo, false);
                                                                break;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // The portal code is not allowed for this
                                                            // application, so the device is opened with
                                                            // showOnlyDeviceInfo true. Only its serial is shown
                                                            // and no setup data is read.
                                                            this.connectionFactory = conFactory;
                                                            this.ProductInfo = newProductInfo;
                                                            this.ContinueDeviceManagerOpen(newProductInfo, true);
                                                            break;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // The device's own customer code is not allowed
                                                    // here. A full open is still possible in two cases:
                                                    // forced classification, or a rebrandable
                                                    // application facing a device whose two customer
                                                    // bytes are both 0xFF.
                                                    if ((this.ConnectedDeviceDetails != null && this.ConnectedDeviceDetails.ForceAllowClassification == true) || (this.ApplicationBranding.CanRebrand && newProductInfo.CustomerLowByte == 0xFF && newProductInfo.CustomerHighByte == 0xFF))
                                                    {
                                                        // The full open also needs portal details whose
                                                        // customer code is allowed. Otherwise the device is
                                                        // opened with device info only.
                                                        if (this.ConnectedDeviceDetails != null && SharedDeviceMethods.IsDeviceAllowedForCustomerCode((int)this.ConnectedDeviceDetails.CustomerCode, this.ApplicationBranding.CustomerCode) == true)
                                                        {
                                                            string newDeviceSerialNumber = newProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                                                            if (newProductInfo.HardwareClassID > 1 && SharedDeviceMethods.IsDeviceBlacklisted(newDeviceSerialNumber, newProductInfo.CalculatedHardwareReleaseID, this.BlacklistedDevices) == true)
                                                            {
                                                                this.BlacklistConnectedDevice(newProductInfo, conFactory);

                                                                this.Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(Application.Current.MainWindow, "The current device is locked and will not be accessable. Please contact your dealer for more information.", "Device Locked", MessageBoxButton.OK, MessageBoxImage.Exclamation)));
                                                                this.BreakOutOfConnectionLoop = true;
                                                                this.SetConnectionImage("disconnected");
                                                                continue;
                                                            }
                                                            this.connectionFactory = conFactory;
                                                            if (this.ConnectedDeviceDetails != null && this.ConnectedDeviceDetails.ForceAllowClassification == true)
                                                            {
                                                                this.ProductInfo = newProductInfo;
                                                                if (this.SessionUser != null)
                                                                {
                                                                    this.StartDeviceClassification(this.SessionUser.UserID, 2, false, true, false, true);
                                                                    break;
                                                                }
                                                                else
                                                                {
                                                                    this.StartDeviceClassification(1, 2, false, true, false, true);
                                                                    break;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                this.ContinueDeviceManagerOpen(newProductInfo, false);
                                                                break;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            this.connectionFactory = conFactory;
                                                            this.ProductInfo = newProductInfo;
                                                            this.ContinueDeviceManagerOpen(newProductInfo, true);
                                                            break;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Otherwise, the portal's customer code alone
                                                        // decides between a full open and an info-only open.
                                                        if (this.ConnectedDeviceDetails != null)
                                                        {
                                                            if (SharedDeviceMethods.IsDeviceAllowedForCustomerCode((int)this.ConnectedDeviceDetails.CustomerCode, this.ApplicationBranding.CustomerCode) == true)
                                                            {
                                                                this.connectionFactory = conFactory;
                                                                if (this.ConnectedDeviceDetails != null && this.ConnectedDeviceDetails.ForceAllowClassification == true)
                                                                {
                                                                    this.ProductInfo = newProductInfo;
                                                                    if (this.SessionUser != null)
                                                                    {
                                                                        this.StartDeviceClassification(this.SessionUser.UserID, 2, false, true, false, true);
                                                                        break;
                                                                    }
                                                                    else
                                                                    {
                                                                        this.StartDeviceClassification(1, 2, false, true, false, true);
                                                                        break;
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    this.ContinueDeviceManagerOpen(newProductInfo, false);
                                                                    break;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                this.connectionFactory = conFactory;
                                                                this.ProductInfo = newProductInfo;
                                                                this.ContinueDeviceManagerOpen(newProductInfo, true);
                                                                break;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // A device with no portal record and a disallowed
                                                            // code is still adopted, but only its serial is
                                                            // shown.
                                                            this.connectionFactory = conFactory;
                                                            this.ProductInfo = newProductInfo;
                                                            this.ContinueDeviceManagerOpen(newProductInfo, true);
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else if (conFactory != null)
                                        {
                                            // No V4 product record was read from this port, so it
                                            // is released before the next one is tried.
                                            conFactory.Disconnect();
                                        }
                                    }
                                    else
                                    {
                                        // The port failed to open; the 200 ms wait spaces out
                                        // attempts across ports.
                                        SetConnectionImage("disconnected");
                                        if (conFactory != null)
                                        {
                                            conFactory.Disconnect();
                                        }
                                        System.Threading.Thread.Sleep(200);
                                    }
                                }
                                // After each scan of the port list, the loop waits 200 ms before
                                // rebuilding the list and scanning again.
                                System.Threading.Thread.Sleep(200);
                            }
                            else
                            {
                                // Poll mode does nothing until LoadCompleted is true.
                                if (this.LoadCompleted == true)
                                {
                                    // Table 27 is read by default and table 19 for hardware
                                    // release 40. ContinueDeviceManagerOpen makes the same choice.
                                    int realtimeTableID = 27;

                                    if (ProductInfo.CalculatedHardwareReleaseID == 40)
                                    {
                                        realtimeTableID = 19;
                                    }
                                    byte[] realTimeData = this.connectionFactory.ReadRealTimeTable(realtimeTableID);

                                    // Example: with a PollCounter of 3, three empty reads in a row
                                    // each decrement it and try Reopen. The fourth finds 0 and
                                    // drops the connection.
                                    if (realTimeData == null || realTimeData.Length == 0)
                                    {
                                        // The UI is reset on the UI thread. connectionFactory is
                                        // then nulled, which puts the next pass back into scan
                                        // mode.
                                        if (this.PollCounter <= 0)
                                        {
                                            this.Dispatcher.Invoke(new Action(() =>
                                            {
                                                this.DeviceConnectionLive = false;
                                                this.ResetRealtimeValues();
                                                this.ClearControlsToDefaults();
                                                this.SetConnectionImage("disconnected");
                                                this.connectionStatusLabel.Content = "Connection lost!";
                                            }));
                                            if (this.connectionFactory != null)
                                            {
                                                this.connectionFactory.Disconnect();
                                            }
                                            this.connectionFactory = null;
                                        }
                                        else
                                        {
                                            this.PollCounter--;
                                            System.Threading.Thread.Sleep(1);
                                            if (this.connectionFactory != null)
                                            {
                                                try
                                                {
                                                    // Reopen failures are ignored, so the next empty
                                                    // read keeps counting down toward the disconnect.
                                                    this.connectionFactory.Reopen();

                                                }
                                                catch
                                                {
                                                    //swallow the error
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Refreshing this timestamp on each good read keeps the
                                        // 5-second COM-lock release from firing while the device
                                        // answers.
                                        lastActiveConnectionTime = DateTime.Now;
                                        // Queued commands and realtime processing run only while
                                        // the tester tab is visible. The error budget is also
                                        // refilled only here, so reads on other tabs do not reset
                                        // it.
                                        if (this.Dispatcher.Invoke(new Func<Visibility>(() => this.testerTabPage.Visibility)) == Visibility.Visible)
                                        {
                                            this.PollCounter = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("MaxPollErrorCount", System.TypeCode.Int32));

                                            if (commands == null)
                                            {
                                                commands = new List<Command>();
                                            }
                                            // One command is sent per pass, and realtime data is
                                            // processed only when the queue is empty. This keeps
                                            // writes from interleaving with display updates.
                                            if (commands.Count > 0)
                                            {
                                                Command commandToSend = commands[0];
                                                if (commandToSend.Type == CommandType.FlashWrite)
                                                {
                                                    this.Dispatcher.Invoke(new Action(() =>
                                                    {
                                                        this.statusLabel.Content = "Saving...";
                                                    }));
                                                }
                                                // This sends only the head of the queue. It stays
                                                // queued until its outcome is decided below.
                                                var returnData = this.connectionFactory.WriteToSerial(commandToSend, this.ApplicationDataViewModel.BluetoothDevice, this.ApplicationDataViewModel.BluetoothDeviceDelay);

                                                // A write counts as successful when the first byte
                                                // of the reply equals the first byte of the command
                                                // that was sent.
                                                if (returnData != null && returnData.Length > 0 && returnData[0] == commands[0].CommandData[0])
                                                {
                                                    if (commandToSend.Type == CommandType.FlashWrite)
                                                    {
                                                        this.Dispatcher.Invoke(new Action(() =>
                                                        {
                                                            this.statusLabel.Content = "Save was successful!";
                                                        }));
                                                        this.SetConnectionImage("connected");
                                                    }
                                                    else
                                                    {
                                                        this.SetConnectionImage("pending");
                                                    }
                                                    commands.RemoveAt(0);
                                                }
                                                else
                                                {
                                                    // A failed flash write is dropped at once and not
                                                    // retried. The user is asked to try again.
                                                    if (commandToSend.Type == CommandType.FlashWrite)
                                                    {
                                                        commands.RemoveAt(0);
                                                        this.Dispatcher.Invoke(new Action(() =>
                                                        {
                                                            this.statusLabel.Content = "Save was not successful. Please try again.";
                                                        }));
                                                    }
                                                    else
                                                    {
                                                        // Other commands move from the front to the back of
                                                        // the queue with Tries incremented, so the rest of
                                                        // the queue gets a turn between retries.
                                                        this.SetConnectionImage("connected");
                                                        this.Dispatcher.Invoke(new Action(() =>
                                                        {
                                                            this.statusLabel.Content = "Write was not successful. Retrying...";
                                                        }));
                                                        commands.RemoveAt(0);
                                                        commandToSend.Tries = commandToSend.Tries + 1;
                                                        // Once the incremented count exceeds 10, the whole
                                                        // queue is discarded and the loop is told to
                                                        // disconnect. The message box is raised
                                                        // synchronously on the application dispatcher.
                                                        if (commandToSend.Tries > 10)
                                                        {
                                                            this.commands = new List<Command>();
                                                            this.BreakOutOfConnectionLoop = true;
                                                            this.ResetRealtimeValues();
                                                            this.SetConnectionImage("disconnected");
                                                            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
                                                            {
                                                                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The write operation to the device was not successful after 10 tries. The device will now be disconnected. Please connect and press upload or download to device.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                            }));
                                                        }
                                                        else
                                                        {
                                                            // The 200 ms pause spaces out retries of the same
                                                            // command before it is re-queued.
                                                            System.Threading.Thread.Sleep(200);
                                                            commands.Add(commandToSend);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The table just read is used only when no command
                                                // is waiting. Reads made while commands are queued
                                                // serve only as a liveness check.
                                                ProcessRealTimeData(realTimeData);
                                            }
                                        }
                                    }
                                }
                            }

                        }
                        else
                        {
                            System.Threading.Thread.Sleep(200);
                        }
                    }
                    catch
                    {
                        // Any exception inside a pass disconnects the current factory. The loop
                        // then carries on with its next pass.
                        if (this.connectionFactory != null)
                        {
                            this.connectionFactory.Disconnect();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called on the connection thread after the caller has stored this.connectionFactory.
        /// showOnlyDeviceInfo true stops after showing the serial. False also reads the setup table
        /// and picks how the UI loads the device. Any exception is logged and not rethrown.
        /// </summary>
        public void ContinueDeviceManagerOpen(ProductV4 newProductInfo, Boolean showOnlyDeviceInfo)
        {
            try
            {
                this.DeviceConnectionLive = true;
                // This gives the poll loop a fresh error budget for the new device, read from
                // MaxPollErrorCount.
                this.PollCounter = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("MaxPollErrorCount", System.TypeCode.Int32));

                TuningFactory.ListHardwareReleaseTypes(this.ApplicationBranding.CustomerCode);
                SetConnectionImage("connected");
                // Controls are reset on the UI thread before the new serial is shown, so values
                // from an earlier device do not linger.
                this.Dispatcher.Invoke(new Action(this.ClearControlsToDefaults));
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.deviceSerialNumberTextBox.Text = newProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                }));

                if (showOnlyDeviceInfo == false)
                {
                    // The setup table is read before the realtime probe. A null result shows an
                    // error here, and the null or empty check below then drops the connection.
                    byte[] deviceSetupData = this.connectionFactory.ReadSetupDataTable();
                    if (deviceSetupData == null)
                    {
                        //control setup data read and return if not ok
                        this.Dispatcher.Invoke(new System.Action(() =>
                        {
                            string deviceSerialNumber = newProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + newProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "It was not possible to connect to the device " + deviceSerialNumber + ". Please try to manually reset and retry the connection.", "Read Device Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }));
                    }

                    if (deviceSetupData != null && deviceSetupData.Length > 0)
                    {
                        this.SetupTableData = deviceSetupData;

                        // This is the same table choice as the poll loop: 27 by default, 19 for
                        // hardware release 40.
                        int realtimeTableID = 27;

                        if (newProductInfo.CalculatedHardwareReleaseID == 40)
                        {
                            realtimeTableID = 19;
                        }
                        byte[] testRealTimeData = this.connectionFactory.ReadRealTimeTable(realtimeTableID);

                        // The probe counts as normal mode only for a 27-byte reply whose byte 9 is
                        // 0xFA. Any other reply, including null, takes the bootloader branch.
                        if (testRealTimeData != null && testRealTimeData.Length == 27 && testRealTimeData[9] == 0xFA)
                        {
                            //not bootloader mode
                            if (this.Dispatcher.Invoke(new Func<bool>(() => this.deviceControllerPanel.IsVisible)) == true && this.ProductInfo != null)
                            {
                                // This compares serials joined without padding or spaces against
                                // whatever ProductInfo holds now. For example, bytes 12, 5, 200
                                // and 7 give "1252007". A match with an unchanged SoftwareVersion
                                // only resets controls; anything else reloads device data.
                                if ((newProductInfo.DeviceSerialNumber3.ToString() + newProductInfo.DeviceSerialNumber2.ToString() + newProductInfo.DeviceSerialNumber1.ToString() + newProductInfo.DeviceSerialNumber0.ToString()) == (ProductInfo.DeviceSerialNumber3.ToString() + ProductInfo.DeviceSerialNumber2.ToString() + ProductInfo.DeviceSerialNumber1.ToString() + ProductInfo.DeviceSerialNumber0.ToString()))
                                {
                                    //same device is connected
                                    if (newProductInfo.SoftwareVersion != ProductInfo.SoftwareVersion)
                                    {
                                        //new get new device data
                                        this.Dispatcher.Invoke(new Action(this.LoadDeviceData));
                                    }
                                    else
                                    {
                                        this.Dispatcher.Invoke(new Action(this.ClearControlsToDefaults));
                                    }
                                }
                                else
                                {
                                    //load device data
                                    this.Dispatcher.Invoke(new Action(this.LoadDeviceData));
                                }

                            }
                            else
                            {
                                //read data and initialise controls, show tunable controls
                                this.Dispatcher.Invoke(new Action(this.LoadDeviceDataFirstTime));
                            }
                        }
                        else
                        {
                            // Between the two bootloader loaders, the one used depends only on
                            // whether ProductInfo is already set.
                            if (this.ProductInfo != null)
                            {
                                //show only device id controls, add a label to say the device is in bootloader mode
                                this.Dispatcher.Invoke(new Action(this.LoadDeviceDataDeviceInBootloader));
                            }
                            else
                            {
                                //show only device id controls
                                this.Dispatcher.Invoke(new Action(this.LoadDeviceDataDeviceInBootloaderFirstTime));
                            }
                        }
                    }
                    else
                    {
                        // Nulling the field puts the poll loop back into scan mode on its next
                        // pass.
                        if (this.connectionFactory != null)
                        {
                            this.connectionFactory.Disconnect();
                        }
                        this.connectionFactory = null;
                        SetConnectionImage("disconnected");
                    }
                }
            }
            catch (Exception ex)
            {
                //handle failures to read data from the device
                TuningFactory.LogError("An error occured processing the device details. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Handles three cases. A live connection is stopped through the loop's break flag. A scan
        /// in progress is stopped the same way. Otherwise any factory is closed and a new
        /// connection thread is started if none is running. The first two cases do not start a
        /// thread; a later call, after the old thread has exited and nulled the factory, reaches
        /// the third case.
        /// </summary>
        public void ReconnectDevice()
        {
            try
            {
                // The pause is lifted first, because a paused loop never reads the break flag.
                if (this.connectionFactory != null && this.DeviceConnectionLive == true)
                {
                    if (this.PauseDeviceConnectionThread == true)
                    {
                        this.PauseDeviceConnectionThread = false;
                    }
                    this.BreakOutOfConnectionLoop = true;
                    // The 100 ms pause gives the loop time to notice the flag before this method
                    // marks the device not live. The method does not wait for the thread to exit.
                    System.Threading.Thread.Sleep(100);
                    this.DeviceConnectionLive = false;
                    this.SetConnectionImage("disconnected");
                }
                else if (this.connectionFactory == null && (this.ConnectionThread != null && this.ConnectionThread.IsAlive == true))
                {
                    if (this.PauseDeviceConnectionThread == true)
                    {
                        this.PauseDeviceConnectionThread = false;
                    }
                    this.BreakOutOfConnectionLoop = true;
                    this.DeviceConnectionLive = false;
                    this.SetConnectionImage("disconnected");
                }
                else
                {
                    // Here no live connection is being polled. Any leftover factory is closed
                    // directly from this thread.
                    if (this.connectionFactory != null)
                    {
                        this.BreakOutOfConnectionLoop = true;
                        this.connectionFactory.Disconnect();
                        this.DeviceConnectionLive = false;
                    }
                    this.connectionFactory = null;

                    // A new thread is started only when none is alive, so two loops never share
                    // the connection fields.
                    if (this.ConnectionThread == null || this.ConnectionThread.IsAlive == false)
                    {
                        // The flag is cleared first, so the new loop does not stop on its first
                        // pass because of a value left over from an earlier request.
                        this.BreakOutOfConnectionLoop = false;
                        this.ConnectionThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.ConnectionDoWork));
                        // A background thread does not keep the process running after the main
                        // window closes.
                        this.ConnectionThread.IsBackground = true;
                        this.ConnectionThread.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("Connection error: " + ex.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Requires a logged-in session user and a live connection. It refuses when all three flash
        /// serial bytes are not 0xFF. If any one of them is 0xFF, the serialise dialog opens.
        /// </summary>
        private void serialiseDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.SessionUser != null)
                {
                    // The message mentions the internet, but the only thing tested is
                    // DeviceConnectionLive.
                    if (this.DeviceConnectionLive == false )
                    {
                        System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device cannot be serialised due to an internet connection not being present. Please connect to the internet and try again.", "Internet Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else if (this.ProductInfo.FlashSerialNumber0 != 0xFF && this.ProductInfo.FlashSerialNumber1 != 0xFF && this.ProductInfo.FlashSerialNumber2 != 0xFF)
                    {
                        // Example: flash bytes of 10, 20 and 30 are reported as already
                        // serialised. Flash bytes of 10, 0xFF and 30 let serialisation proceed.
                        System.Windows.MessageBox.Show(Application.Current.MainWindow, "The connected device is already serialised (Serial Number: " + this.deviceSerialNumberTextBox.Text + "). Please connect a valid device and try again.", "Invalid Operation", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    else
                    {
                        // On the first use the window is created with the two callbacks and shown
                        // modally, so this handler waits until it closes. Later uses show the
                        // existing instance non-modally.
                        if (this.serialiseWindow == null)
                        {
                            this.serialiseWindow = new Controls.Serailise.Serialise(this.StartSerialiseDeviceCallback, this.CloseDeviceSerialisationCallback, this.ProductInfo);
                            this.serialiseWindow.Owner = this;
                            this.serialiseWindow.ShowDialog();
                        }
                        else
                        {
                            this.serialiseWindow.Show();
                            this.serialiseWindow.BringIntoView();
                        }
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show(Application.Current.MainWindow, "Please login first and try again.", "Login", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the device serailiser. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Invoked by the serialise window with the batch number and board serial. The panel update
        /// is sent to the UI thread, and then the serial-number work runs on a BackgroundWorker so
        /// the UI stays responsive. WorkerCompleted runs when that work finishes.
        /// </summary>
        public void StartSerialiseDeviceCallback(string batchNo, string boardSerialNumber)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                    this.loadingPleaseWaitPanelText.Text = "Confirming serial number...";
                }));
                System.ComponentModel.BackgroundWorker workerThread = new System.ComponentModel.BackgroundWorker();
                workerThread.WorkerReportsProgress = true;
                // SerialiseDeviceSerialNumber runs on a thread-pool thread, not the UI thread.
                workerThread.DoWork += (object obj, System.ComponentModel.DoWorkEventArgs e) =>
                {
                    this.SerialiseDeviceSerialNumber(batchNo, boardSerialNumber);
                };
                workerThread.RunWorkerCompleted += WorkerCompleted;
                workerThread.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // If starting the worker fails, the serialise window is shown again so the user
                // can retry. The error is logged.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.serialiseWindow.Show();
                }));
                TuningFactory.LogError("An error occured starting the serialising of the device. Error: " + ex.ToString());
            }
        }

    }
}
