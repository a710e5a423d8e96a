// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
// The rows of the lookup lists that TuningFactory reads from the library's data file.
namespace TuningLibrary.BL.Entities.HardwareReleaseType
{
    /// <summary>
    /// A hardware release of the controller.
    /// </summary>
    public class HardwareReleaseType
    {
        public int ID { get; set; }
        public string Description { get; set; }
    }
}

namespace TuningLibrary.BL.Entities.ProductReleaseType
{
    /// <summary>
    /// A product release of the controller.
    /// </summary>
    public class ProductReleaseType
    {
        public int ID { get; set; }
        public string Description { get; set; }
    }
}

namespace TuningLibrary.BL.Entities.HardwareClassType
{
    /// <summary>
    /// A hardware class that a controller is classified to.
    /// </summary>
    public class HardwareClassType
    {
        public int ID { get; set; }
        public string Description { get; set; }
    }
}

namespace TuningLibrary.BL.Entities.FirmwareClassType
{
    /// <summary>
    /// A class of firmware.
    /// </summary>
    public class FirmwareClassType
    {
        public int ID { get; set; }
        public string Description { get; set; }
    }
}

namespace TuningLibrary.BL.Entities.FirmwareVersionType
{
    /// <summary>
    /// A firmware version, whose description is shown after the software version.
    /// </summary>
    public class FirmwareVersionType
    {
        public int ID { get; set; }
        public string Description { get; set; }
    }
}
