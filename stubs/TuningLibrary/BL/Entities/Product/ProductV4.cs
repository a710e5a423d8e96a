// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
namespace TuningLibrary.BL.Entities.Product
{
    /// <summary>
    /// The product info that a V4 controller reports about itself (28 bytes; the byte layout is
    /// described on SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4).
    /// </summary>
    public class ProductV4
    {
        public int DeviceSerialNumber0 { get; set; }
        public int DeviceSerialNumber1 { get; set; }
        public int DeviceSerialNumber2 { get; set; }
        public int DeviceSerialNumber3 { get; set; }
        public int FlashSerialNumber0 { get; set; }
        public int FlashSerialNumber1 { get; set; }
        public int FlashSerialNumber2 { get; set; }
        public int ProductReleaseID { get; set; }
        public int HardwareClassID { get; set; }
        public int FirmwareClassID { get; set; }
        public int FirmwareTypeLocked { get; set; }
        public int FirmwareNumberLocked { get; set; }
        public int FirmwareProgramNo { get; set; }
        public int FirmwareVersion { get; set; }
        public int SoftwareVersion { get; set; }
        public int ProtocolVersion { get; set; }
        public int CustomerLowByte { get; set; }
        public int CustomerHighByte { get; set; }
        public int HardwareReleaseLowByte { get; set; }
        public int HardwareReleaseHighByte { get; set; }
        public int DeviceStatus { get; set; }

        /// <summary>
        /// The customer (brand) code held in the two customer bytes, high byte first.
        /// </summary>
        public int CalculatedCustomerCode
        {
            get { return (this.CustomerHighByte << 8) | this.CustomerLowByte; }
        }

        /// <summary>
        /// The hardware release ID held in the two hardware release bytes, high byte first.
        /// </summary>
        public int CalculatedHardwareReleaseID
        {
            get { return (this.HardwareReleaseHighByte << 8) | this.HardwareReleaseLowByte; }
        }
    }
}
