// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
namespace TuningLibrary.BL.Entities.Device
{
    /// <summary>
    /// A device's record on the maker's portal, as the portal sends it in JSON.
    /// </summary>
    public class Device
    {
        public int DeviceID { get; set; }
        public string SerialNo { get; set; }
        public short CustomerCode { get; set; }
        public int HardwareClassTypeID { get; set; }
        public int HardwareReleaseTypeID { get; set; }
        public int FirmwareTypeLocked { get; set; }
        public int FirmwareNumberLocked { get; set; }
        public bool MobileCapable { get; set; }
        public bool ForceAllowClassification { get; set; }
        public bool Blacklisted { get; set; }
        public bool Classified { get; set; }
        public bool TestOneCompleted { get; set; }
        public bool TestTwoCompleted { get; set; }
        public string OldSerialNo { get; set; }
    }
}
