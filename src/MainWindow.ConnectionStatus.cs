/*
 * Keeps the main window's connection display up to date and handles the recover and connect
 * buttons. CheckInternetConnection is a polling loop that shows whether the portal answers and
 * turns the portal-dependent buttons on or off. ResetRealtimeValues and SetConnectionImage clear
 * the live readings and swap the status images, and they send control changes through the
 * Dispatcher so that worker threads can call them. The recover handler builds a serial string from
 * ProductInfo, stores the portal's answer in ConnectedDeviceDetails, and starts classification
 * only when the portal allows it. The connect handler disables its button, saves a setting and
 * calls ReconnectDevice.
 */
using System;
using System.Dynamic;
using System.Globalization;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;

using DeviceManager.WPF;
using DeviceManager.WPF.Entities.User;
using DeviceManager.WPF.ViewModel;

using WpfAnimatedGif;

using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The loop only ends when ClosingApplication is set, so calling this on the UI thread
        /// would freeze the window. It needs a dedicated thread, and every control change inside it
        /// goes through Dispatcher.Invoke.
        /// </summary>
        public void CheckInternetConnection()
        {
            // Only this polling thread gets the invariant culture. Other threads keep their own
            // culture.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

            while (true)
            {
                try
                {
                    // The flag is checked once per pass, so shutdown is noticed about one cycle
                    // later, up to the request timeout plus the one-second sleep.
                    if (ClosingApplication)
                    {
                        break;
                    }

                    HttpWebRequest request = WebRequest.Create(PortalWCFUrl + "/confirmInternet") as HttpWebRequest;
                    // A portal that takes longer than 1000 ms makes GetResponse throw, and the
                    // catch below then reports the portal as offline.
                    request.Timeout = 1000;

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        // HttpWebRequest throws a WebException for error statuses such as 404 or
                        // 500. This else branch therefore only sees non-200 responses that do not
                        // throw, such as 204.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                internetPresentLabel.Foreground = Brushes.Green;
                                internetPresentLabel.Content = "Portal Online";

                                uploadFirmwareButton.IsEnabled = true;
                                assignDeviceButton.IsEnabled = true;
                            });
                        }
                        else
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                internetPresentLabel.Foreground = Brushes.Red;
                                internetPresentLabel.Content = "Portal Offline";

                                uploadFirmwareButton.IsEnabled = false;
                                assignDeviceButton.IsEnabled = false;
                            });
                        }
                    }
                }
                catch
                {
                    // Any failure, including timeouts, DNS errors and HTTP error statuses, is
                    // shown as offline and disables the upload and assign buttons. The loop then
                    // keeps polling.
                    this.Dispatcher.Invoke(() =>
                    {
                        internetPresentLabel.Foreground = Brushes.Red;
                        internetPresentLabel.Content = "Portal Offline";

                        uploadFirmwareButton.IsEnabled = false;
                        assignDeviceButton.IsEnabled = false;
                    });
                }

                // With the 1000 ms timeout and this sleep, each polling cycle takes about one to
                // two seconds.
                Thread.Sleep(1000);
            }
        }

        //This function resets all the real time readings displayed on the screen.
        public void ResetRealtimeValues()
        {
            try
            {
                // The view-model readings are zeroed on the calling thread. Only the direct
                // control changes below are marshalled to the UI thread.
                ApplicationDataViewModel.RPM = 0;
                ApplicationDataViewModel.Speed = 0;
                ApplicationDataViewModel.Map = 0;
                ApplicationDataViewModel.ThrottleTPS = 0;
                ApplicationDataViewModel.Lambda = 0;
                ApplicationDataViewModel.WaterTemperature = 0;
                ApplicationDataViewModel.AirTemperature = 0;
                ApplicationDataViewModel.POT = 0;
                ApplicationDataViewModel.Battery = 0;
                ApplicationDataViewModel.Altitude = 0;
                ApplicationDataViewModel.FuelPressure = 0;
                ApplicationDataViewModel.DownSwitch = 0;
                ApplicationDataViewModel.UpSwitch = 0;
                ApplicationDataViewModel.PedalTPS = 0;
                ApplicationDataViewModel.ErrorCode = 0;

                // Hiding the file menu and every device action button, and switching back to the
                // information tab, stops device-specific actions from being offered once the
                // readings are cleared.
                this.Dispatcher.Invoke(() =>
                {
                    fileMenu.Visibility = Visibility.Hidden;
                    fileOpenButton.Visibility = Visibility.Hidden;
                    informationTabPage.IsSelected = true;

                    recoverDeviceButton.Visibility = Visibility.Hidden;
                    upgradeDeviceButton.Visibility = Visibility.Hidden;
                    downgradeDeviceButton.Visibility = Visibility.Hidden;
                    assignDeviceButton.Visibility = Visibility.Hidden;
                    serialiseDeviceButton.Visibility = Visibility.Hidden;
                    printBarcodeButton.Visibility = Visibility.Hidden;
                });
            }
            catch (Exception ex)
            {
                // Errors are only logged and not rethrown, so the caller cannot tell whether the
                // reset finished partway.
                TuningFactory.LogError("An error occured resetting the real time values. Error: " + ex.ToString());
            }
        }

        //This function will set the image determining the connection with the device based on the supplied mode.
        public void SetConnectionImage(String mode)
        {
            try
            {
                // The mode match ignores case. A null mode throws inside the try and is only
                // logged. Any text other than the three handled values matches no case and leaves
                // the images as they are.
                switch (mode.ToLower())
                {
                    case "connected":
                        // Each of the three controls is updated in its own Invoke: the animated
                        // picture, the 32x32 connect-button icon and the 16x16 status icon.
                        connectionPictureBox.Dispatcher.Invoke(() =>
                        {
                            BitmapImage image = new BitmapImage();
                            image.BeginInit();
                            image.UriSource = new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/ConnectedGif.gif");
                            image.EndInit();

                            ImageBehavior.SetAnimatedSource(connectionPictureBox, image);

                            ImageBehavior.SetRepeatBehavior(connectionPictureBox, new System.Windows.Media.Animation.RepeatBehavior(0));
                            ImageBehavior.SetRepeatBehavior(connectionPictureBox, System.Windows.Media.Animation.RepeatBehavior.Forever);
                        });

                        // Unlike the other two modes, "connected" does not change
                        // connectionStatusLabel, so the label keeps whatever text it already has.
                        connectDeviceButtonImage.Dispatcher.Invoke(() =>
                        {
                            connectDeviceButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Connect32x32.png"));
                        });

                        connectionStatusButtonImage.Dispatcher.Invoke(() =>
                        {
                            connectionStatusButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Connect16x16.png"));
                        });

                        break;

                    // "pending" and "disconnected" differ only in the animated GIF. Both show the
                    // disconnected icons and reset the label to "No device connected.".
                    case "pending":
                        connectionPictureBox.Dispatcher.Invoke(() =>
                        {
                            BitmapImage image = new BitmapImage();
                            image.BeginInit();
                            image.UriSource = new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/PendingGif.gif");
                            image.EndInit();

                            ImageBehavior.SetAnimatedSource(connectionPictureBox, image);

                            ImageBehavior.SetRepeatBehavior(connectionPictureBox, new System.Windows.Media.Animation.RepeatBehavior(0));
                            ImageBehavior.SetRepeatBehavior(connectionPictureBox, System.Windows.Media.Animation.RepeatBehavior.Forever);
                        });

                        connectDeviceButtonImage.Dispatcher.Invoke(() =>
                        {
                            connectDeviceButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected32x32.png"));
                        });

                        connectionStatusButtonImage.Dispatcher.Invoke(() =>
                        {
                            connectionStatusLabel.Content = "No device connected.";
                            connectionStatusButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected16x16.png"));
                        });

                        break;

                    case "disconnected":
                        connectionPictureBox.Dispatcher.Invoke(() =>
                        {
                            BitmapImage image = new BitmapImage();
                            image.BeginInit();
                            image.UriSource = new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/DisconnectedGif.gif");
                            image.EndInit();

                            ImageBehavior.SetAnimatedSource(connectionPictureBox, image);

                            ImageBehavior.SetRepeatBehavior(connectionPictureBox, new System.Windows.Media.Animation.RepeatBehavior(0));
                            ImageBehavior.SetRepeatBehavior(connectionPictureBox, System.Windows.Media.Animation.RepeatBehavior.Forever);
                        });

                        connectDeviceButtonImage.Dispatcher.Invoke(() =>
                        {
                            connectDeviceButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected32x32.png"));
                        });

                        connectionStatusButtonImage.Dispatcher.Invoke(() =>
                        {
                            connectionStatusLabel.Content = "No device connected.";
                            connectionStatusButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected16x16.png"));
                        });

                        break;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured setting the connection status images. Error: " + ex.ToString());
            }
        }

        private void recoverDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                try
                {
                    // The details are cleared first so that a lookup that fails or returns nothing
                    // cannot leave a previously connected device's details in place.
                    ConnectedDeviceDetails = null;

                    // The flag is set before the lookup, so it stays set whatever the outcome.
                    this.portalActionPerformed = true;

                    // The serial string is built from parts 3 down to 0, each left-padded with
                    // zeros to three characters and separated by spaces. For example, parts 1, 23,
                    // 4 and 150 give "001 023 004 150". PadLeft never shortens a value, so a part
                    // longer than three digits is kept whole.
                    String serialNumberString = this.ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + this.ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + this.ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + this.ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                    // A null result is treated below as "device not found on the portal", and a
                    // non-null result is checked for ForceAllowClassification.
                    ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(
                        this.PortalWCFUrl,
                        serialNumberString,
                        true,
                        this.ProductInfo.CalculatedHardwareReleaseID,
                        false);

                    // Recovery goes ahead only when the portal has set ForceAllowClassification.
                    // Otherwise the user sees a message naming the serial string.
                    if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification)
                    {
                        if (SessionUser != null)
                        {
                            // The session user's ID is passed when someone is logged in. Otherwise
                            // the else branch passes 1. The remaining arguments are the same in
                            // both calls.
                            StartDeviceClassification(SessionUser.UserID, 2, false, true, false, true);
                        }
                        else
                        {
                            StartDeviceClassification(1, 2, false, true, false, true);
                        }
                    }
                    else if (ConnectedDeviceDetails != null)
                    {
                        System.Windows.MessageBox.Show(
                            System.Windows.Application.Current.MainWindow,
                            "The device serial number (" + serialNumberString + ") is not set to recovering mode on the portal. Please contact your manufacturer.",
                            "Device invalid mode",
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(
                            System.Windows.Application.Current.MainWindow,
                            "The device serial number (" + serialNumberString + ") was not detected on the portal. Please contact your manufacturer.",
                            "Device not detected",
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                }
                catch
                {
                    // Failures in the lookup or classification leave ConnectedDeviceDetails null
                    // and go on to the logging catch below.
                    ConnectedDeviceDetails = null;
                    // A bare throw keeps the original stack trace, so the outer catch logs where
                    // the failure actually happened.
                    throw;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the device recovering process. Error: " + ex.ToString());
                // The user only sees a generic retry message. The exception details go to the log
                // alone.
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured during the device recovering process. Please try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void connectDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The label update is queued at ApplicationIdle priority, so it runs only after
                // this handler returns and the dispatcher has no higher-priority work, not
                // straight away.
                statusLabel.Dispatcher.BeginInvoke((Action)(() =>
                {
                    statusLabel.Content = "No device connected";
                }), DispatcherPriority.ApplicationIdle, null);

                //Disable the connect button so that re-connecting cannot be pressed while connecting.
                connectDeviceButton.IsEnabled = false;

                //Force the listening to stop.
                ConfigurationMethods.SaveSettings("LockCOMPort", "false");

                // Any exception from ReconnectDevice is caught and logged below and is not shown
                // to the user.
                ReconnectDevice();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the connect device button click event. Error: " + ex.ToString());
            }

            // This runs after the try/catch whether or not ReconnectDevice threw, so the button is
            // always re-enabled when the handler finishes.
            connectDeviceButton.IsEnabled = true;
        }
    }
}
