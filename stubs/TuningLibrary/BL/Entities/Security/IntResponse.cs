// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
namespace TuningLibrary.BL.Entities.Security
{
    /// <summary>
    /// The portal's answer to an action: whether the call succeeded and the value it returned.
    /// </summary>
    public class IntResponse
    {
        public bool Success { get; set; }
        public int Value { get; set; }
    }
}
