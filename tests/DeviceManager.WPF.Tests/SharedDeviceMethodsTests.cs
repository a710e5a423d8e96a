/*
 * Checks the classification packet built from a portal record and a V4 product, and the blacklist
 * lookup on the decrypted portal list. The packet is expected as 0xF9, class type, firmware type
 * lock, firmware number lock, customer code low then high byte, the mobile flag, then serial bytes
 * 0 to 3. A field too large for a byte, or a null record, gives null. Blacklist entries pair a
 * serial with a hardware release ID, and a match needs both.
 */
using System.Linq;
using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Methods;
using Xunit;

namespace DeviceManager.WPF.Tests
{
    /// <summary>
    /// The classification packet and the blacklist that the classify, recover, upgrade and
    /// blacklisting jobs rest on.
    /// </summary>
    public class SharedDeviceMethodsTests
    {
        // "001 002 003 006|6,001 002 003 009|3" encrypted as the portal sends the blacklist.
        private const string PortalBlacklist = "MLR9bQZhpfhMB+EYlbLMiuyxcgCbT5PK5NEoud406R4AJ8kI62erm/S4BbWYCmUjJeph3qUDa2MfhlG5uepOqQ==";

        // "001 002 003 006|6" encrypted under another key.
        private const string ForeignBlacklist = "MLR9bQZhpfhMB+EYlbLMiuJ7wG6f1tPpAlMXfmMlCBvRDlWUbnGkmeXGLrdygZyA";

        [Fact]
        public void ClassificationCarriesThePortalRecordForThisSerial()
        {
            Device record = new Device() { HardwareClassTypeID = 3, FirmwareTypeLocked = 2, FirmwareNumberLocked = 0, CustomerCode = 258, MobileCapable = true };
            ProductV4 product = new ProductV4() { DeviceSerialNumber0 = 4, DeviceSerialNumber1 = 3, DeviceSerialNumber2 = 2, DeviceSerialNumber3 = 1 };

            // Customer code 258 is 0x0102, so it goes out as 2 then 1, and MobileCapable true
            // becomes 1.
            Assert.Equal(new byte[] { 0xF9, 3, 2, 0, 2, 1, 1, 4, 3, 2, 1 }, SharedDeviceMethods.BuildClassificationV4(record, product));

            // BlacklistConnectedDevice locks the device with 255s; a value past a byte cannot be sent.
            Device locking = new Device() { HardwareClassTypeID = 0, FirmwareTypeLocked = 255, FirmwareNumberLocked = 255, CustomerCode = 1 };
            Assert.Equal(new byte[] { 0xF9, 0, 255, 255, 1, 0, 0, 4, 3, 2, 1 }, SharedDeviceMethods.BuildClassificationV4(locking, product));
            // 256 does not fit a byte, so the whole packet is refused rather than truncated.
            locking.HardwareClassTypeID = 256;
            Assert.Null(SharedDeviceMethods.BuildClassificationV4(locking, product));
            Assert.Null(SharedDeviceMethods.BuildClassificationV4(null, product));
        }

        [Fact]
        public void TheDecryptedBlacklistHoldsADeviceOnlyForItsHardwareRelease()
        {
            // The decrypted text is split on commas into entries, each holding a serial and a
            // release ID.
            var blacklist = EncryptionMethods.DecryptString(PortalBlacklist).Split(',').ToList();

            Assert.True(SharedDeviceMethods.IsDeviceBlacklisted("001 002 003 006", 6, blacklist));
            Assert.True(SharedDeviceMethods.IsDeviceBlacklisted("001 002 003 009", 3, blacklist));
            // The same serial under another hardware release is not held.
            Assert.False(SharedDeviceMethods.IsDeviceBlacklisted("001 002 003 006", 3, blacklist));
            Assert.False(SharedDeviceMethods.IsDeviceBlacklisted("001 002 003 007", 6, blacklist));
            // Text encrypted under another key, or not base64 at all, decrypts to an empty string
            // rather than throwing.
            Assert.Equal("", EncryptionMethods.DecryptString(ForeignBlacklist));
            Assert.Equal("", EncryptionMethods.DecryptString("not base64"));
        }
    }
}
