// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
using TuningLibrary.BL.Enum.Shared;

namespace TuningLibrary.BL.Entities.Command
{
    /// <summary>
    /// A write to the device: its kind, the packet to send (the first byte is the packet ID that
    /// the device echoes when it accepts it) and how often it was tried.
    /// </summary>
    public class Command
    {
        /// <summary>
        /// Creates a command of the given kind carrying the given packet.
        /// </summary>
        public Command(CommandType type, byte[] data)
        {
            this.Type = type;
            this.CommandData = data;
        }

        public CommandType Type { get; set; }
        public byte[] CommandData { get; set; }
        public int Tries { get; set; }
    }
}
