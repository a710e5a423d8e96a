// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Entities.Security;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;

namespace TuningLibrary.BL.Methods
{
    /// <summary>
    /// What the device jobs share: the product info and classification packets of the device, the
    /// maker's portal and download server, the blacklist and the brand's pictures.
    /// </summary>
    public static class SharedDeviceMethods
    {
        private const byte ClassificationPacket = 0xF9;
        private const int PortalTimeout = 10000;

        /// <summary>
        /// Asks the device for its product info: 28 bytes from a V4 controller, 17 from a V3 one;
        /// null when it does not answer. The exchange is the same on a first read.
        /// </summary>
        public static byte[] ReadProductInfoData(ConnectionFactory connection, bool firstRead)
        {
            try
            {
                return connection.Exchange(new byte[] { ConnectionFactory.ProductInfoPacket }, false, 0);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reading the product info. Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Fills a ProductV4 from the 28 bytes of a V4 controller's product info, or null for any
        /// other length. Layout: 0-3 device serial number 0-3, 4-6 flash serial number 0-2,
        /// 7 product release, 8 hardware class, 9 firmware class, 10 firmware type locked,
        /// 11 firmware number locked, 12 firmware program number, 13 firmware version, 14 software
        /// version, 15 protocol version, 16 customer low byte, 17 customer high byte, 18 hardware
        /// release low byte, 19 hardware release high byte, 20 device status (bit 0 bootloader
        /// present, 1 device ID, 2 mobile capable, 3 device map), 21-27 not used here.
        /// </summary>
        public static ProductV4 ReadProductInfoDataFromByteArrayV4(byte[] data)
        {
            try
            {
                if (data == null || data.Length != 28)
                {
                    return null;
                }
                return new ProductV4()
                {
                    DeviceSerialNumber0 = data[0],
                    DeviceSerialNumber1 = data[1],
                    DeviceSerialNumber2 = data[2],
                    DeviceSerialNumber3 = data[3],
                    FlashSerialNumber0 = data[4],
                    FlashSerialNumber1 = data[5],
                    FlashSerialNumber2 = data[6],
                    ProductReleaseID = data[7],
                    HardwareClassID = data[8],
                    FirmwareClassID = data[9],
                    FirmwareTypeLocked = data[10],
                    FirmwareNumberLocked = data[11],
                    FirmwareProgramNo = data[12],
                    FirmwareVersion = data[13],
                    SoftwareVersion = data[14],
                    ProtocolVersion = data[15],
                    CustomerLowByte = data[16],
                    CustomerHighByte = data[17],
                    HardwareReleaseLowByte = data[18],
                    HardwareReleaseHighByte = data[19],
                    DeviceStatus = data[20]
                };
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reading the V4 product info. Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Fills a ProductV3 from the 17 bytes of a V3 controller's product info, or null for any
        /// other length. Layout: 14 software version, 15 protocol version; the other bytes are not
        /// read by this program.
        /// </summary>
        public static ProductV3 ReadProductInfoDataFromByteArrayV3(byte[] data)
        {
            try
            {
                if (data == null || data.Length != 17)
                {
                    return null;
                }
                return new ProductV3() { SoftwareVersion = data[14], ProtocolVersion = data[15] };
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reading the V3 product info. Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// The classification packet for this device: 0xF9, hardware class, firmware type locked,
        /// firmware number locked, customer code low and high byte, mobile capable (1 or 0) and
        /// device serial number 0-3. Null when the device or product is missing or a value does
        /// not fit its byte.
        /// </summary>
        public static byte[] BuildClassificationV4(Device device, ProductV4 product)
        {
            try
            {
                if (device == null || product == null)
                {
                    return null;
                }
                int[] values = { ClassificationPacket, device.HardwareClassTypeID, device.FirmwareTypeLocked, device.FirmwareNumberLocked, device.CustomerCode & 0xFF, (device.CustomerCode >> 8) & 0xFF, device.MobileCapable ? 1 : 0, product.DeviceSerialNumber0, product.DeviceSerialNumber1, product.DeviceSerialNumber2, product.DeviceSerialNumber3 };
                if (device.CustomerCode < 0 || values.Any(v => v < 0 || v > 255))
                {
                    return null;
                }
                return values.Select(v => (byte)v).ToArray();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured building the classification. Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Bit number bit of value: 1 or 0.
        /// </summary>
        public static int GetBit(int value, int bit)
        {
            try
            {
                return (value >> bit) & 1;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reading a bit. Error: " + ex.ToString());
                return 0;
            }
        }

        /// <summary>
        /// The portal's record of the device with that serial number (and that hardware release,
        /// when above 0), or null when the portal has none or cannot be reached. The two flags
        /// have no use here.
        /// </summary>
        public static Device GetPortalDetails(string portalUrl, string serialNo, bool isDeviceManager, int hardwareReleaseTypeID, bool isConnecting)
        {
            try
            {
                return JsonConvert.DeserializeObject<Device>(GetText(portalUrl + "/getDeviceDetailsV4?serialNo=" + Uri.EscapeDataString(serialNo) + "&hardwareReleaseTypeID=" + hardwareReleaseTypeID));
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reading the portal details of " + serialNo + ". Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Records on the portal which firmware file was loaded onto the device; true when the
        /// portal recorded it.
        /// </summary>
        public static bool LogLoadedFirmware(string portalUrl, Device device, string firmwareFileName, string applicationTitle)
        {
            try
            {
                IntResponse response = JsonConvert.DeserializeObject<IntResponse>(GetText(portalUrl + "/insertFirmwareLoadLog?deviceID=" + device.DeviceID + "&firmwareFileName=" + Uri.EscapeDataString(firmwareFileName) + "&applicationTitle=" + Uri.EscapeDataString(applicationTitle)));
                return response != null && response.Success && response.Value == 1;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured logging the loaded firmware. Error: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// The names that the listing page at url links to, unescaped (a folder ends in "/");
        /// links out of the folder are left out. Null when the page cannot be read.
        /// </summary>
        public static List<string> ListDirectoryFolders(string url)
        {
            try
            {
                return Regex.Matches(GetText(url), "href=\"([^\"]+)\"", RegexOptions.IgnoreCase)
                    .Cast<Match>()
                    .Select(m => Uri.UnescapeDataString(m.Groups[1].Value))
                    .Where(name => !name.StartsWith("/") && !name.StartsWith("?") && !name.StartsWith("..") && !name.Contains("://"))
                    .ToList();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured listing " + url + ". Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Whether the blacklist holds the device. Each entry is "serial number|hardware release
        /// ID", e.g. "001 002 003 004|6".
        /// </summary>
        public static bool IsDeviceBlacklisted(string serialNo, int hardwareReleaseTypeID, List<string> blacklist)
        {
            try
            {
                string entry = serialNo + "|" + hardwareReleaseTypeID;
                return blacklist != null && blacklist.Any(b => b.Trim() == entry);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured checking the blacklist. Error: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Whether this brand may open a device of that customer code: only its own devices.
        /// </summary>
        public static bool IsDeviceAllowedForCustomerCode(int deviceCustomerCode, short brandCustomerCode)
        {
            try
            {
                return deviceCustomerCode == brandCustomerCode;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured checking the customer code. Error: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Starts the older device manager of that version ("[tunerName] Device Manager V[version]*.exe")
        /// found in the program's folder, the newest by name; false when there is none.
        /// </summary>
        public static bool OpenCorrectApplication(string tunerName, int productReleaseID, string version, Brush color)
        {
            try
            {
                string exe = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, tunerName + " Device Manager V" + version + "*.exe").OrderBy(f => f).LastOrDefault();
                if (exe == null)
                {
                    return false;
                }
                Process.Start(exe);
                return true;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the device manager V" + version + ". Error: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// The brand's picture, or null where the brand has none.
        /// </summary>
        public static ImageSource GetTunerImage(short customerCode)
        {
            return GetBrandPicture(customerCode, "TunerImage");
        }

        /// <summary>
        /// The brand's icon, or null where the brand has none.
        /// </summary>
        public static ImageSource GetTunerIcon(short customerCode)
        {
            return GetBrandPicture(customerCode, "TunerIcon");
        }

        /// <summary>
        /// Shows the picture of that hardware release in the image; the library holds one picture
        /// for every hardware release of a brand that has pictures.
        /// </summary>
        public static void SetDeviceImage(short customerCode, string hardwareReleaseDescription, Image image)
        {
            try
            {
                ImageSource picture = GetBrandPicture(customerCode, "DeviceImage");
                if (picture != null)
                {
                    image.Source = picture;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured setting the picture of " + hardwareReleaseDescription + ". Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// The picture that the brand's row of the data file names under that key, from the
        /// library's Images folder; null when there is none.
        /// </summary>
        private static ImageSource GetBrandPicture(short customerCode, string key)
        {
            try
            {
                JToken brand = TuningFactory.FindBranding(customerCode);
                string name = brand == null ? null : (string)brand[key];
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }
                return new BitmapImage(new Uri("pack://application:,,,/TuningLibrary;component/Images/" + name));
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reading the brand picture " + key + ". Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// The body of a GET on url; throws when the server cannot be reached or answers an error.
        /// </summary>
        private static string GetText(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = PortalTimeout;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
