// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
namespace TuningLibrary.BL.Entities.Product
{
    /// <summary>
    /// The part of a V3 controller's product info (17 bytes) that tells its version.
    /// </summary>
    public class ProductV3
    {
        public int SoftwareVersion { get; set; }
        public int ProtocolVersion { get; set; }
    }
}
