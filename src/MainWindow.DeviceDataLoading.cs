using System;
using System.IO;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;

using Microsoft.VisualBasic;

using TuningLibrary.BL;
using TuningLibrary.BL.Entities;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Entities.HardwareReleaseType;

using System.Windows.Ink;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using System.Windows.Forms;
using WpfAnimatedGif;
using TextBox = System.Windows.Controls.TextBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Application = System.Windows.Application;
using Orientation = System.Windows.Controls.Orientation;
using Binding = System.Windows.Data.Binding;
using Control = System.Windows.Forms.Control;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using File = System.IO.File;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read data and initialise controls, show tunable controls: the first device shown makes
        /// the device panel visible, then loads like any new device data. Runs on the UI thread.
        /// </summary>
        public void LoadDeviceDataFirstTime()
        {
            try
            {
                this.deviceControllerPanel.Visibility = Visibility.Visible;
                this.LoadDeviceData();
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured loading the device data for the first time. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// New get new device data: ProductInfo still holds the previous device, so the product info
        /// is read from the device again before LoadConnectedDeviceDetails shows it; that ends by
        /// setting LoadCompleted, which starts live polling. Runs on the UI thread while the
        /// connection thread waits, so nothing else talks to the device meanwhile.
        /// </summary>
        public void LoadDeviceData()
        {
            try
            {
                // Live polling stays off until the new device's details are loaded.
                this.LoadCompleted = false;
                this.ProductInfo = TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoData(this.connectionFactory, false));
                this.testerTabPage.Visibility = Visibility.Visible;
                this.LoadConnectedDeviceDetails(this.SetupTableData);
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured loading the device data. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Show only device id controls, add a label to say the device is in bootloader mode.
        /// </summary>
        public void LoadDeviceDataDeviceInBootloader()
        {
            try
            {
                this.codeSpaceErasedLabel.Content = "Device is in bootloader mode";
                this.codeSpaceErasedLabel.Visibility = Visibility.Visible;
                this.LoadDeviceDataDeviceInBootloaderFirstTime();
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured loading the device data in bootloader mode. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Show only device id controls: the device's identity from its product info, read again,
        /// without the tester tab; SetScreenAccess then offers the firmware upload. Live polling
        /// stops, as the device in bootloader mode does not answer the realtime table.
        /// </summary>
        public void LoadDeviceDataDeviceInBootloaderFirstTime()
        {
            try
            {
                this.LoadCompleted = false;
                this.ProductInfo = TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoData(this.connectionFactory, false));
                this.deviceControllerPanel.Visibility = Visibility.Visible;
                this.testerTabPage.Visibility = Visibility.Collapsed;
                this.informationTabPage.IsSelected = true;
                this.ProcessProductDetails(this.ProductInfo);
                this.SetScreenAccess();
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured loading the device data in bootloader mode for the first time. Error: " + ex.ToString());
            }
        }
    }

}
