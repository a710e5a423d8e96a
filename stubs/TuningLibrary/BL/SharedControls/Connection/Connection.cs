// Stand-in written for the device manager: replaces the maker's TuningLibrary (not available).
using System.Windows;

namespace TuningLibrary.BL.SharedControls.Connection
{
    /// <summary>
    /// Connection window of the library. The device manager only declares a field of this type
    /// and never opens it, so the stand-in is an empty window.
    /// </summary>
    public class Connection : Window
    {
    }
}
