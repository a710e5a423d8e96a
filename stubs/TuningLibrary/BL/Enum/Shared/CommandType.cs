// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
namespace TuningLibrary.BL.Enum.Shared
{
    /// <summary>
    /// The kinds of write that the program sends to the device.
    /// </summary>
    public enum CommandType
    {
        DeviceClassification,
        FlashWrite,
        DeviceSerialisation,
        CloneWrite
    }

    /// <summary>
    /// The packet ID that puts the device into its bootloader, echoed by the device when it obeys.
    /// </summary>
    public enum eBootLoaderMode
    {
        SisterMode248 = 248
    }
}
