// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
using System;
using System.IO;
using TuningLibrary.BL.Factories.Tuning;

namespace TuningLibrary.BL.Methods
{
    /// <summary>
    /// File helpers of the library.
    /// </summary>
    public static class GlobalMethods
    {
        /// <summary>
        /// The bytes of a unit file: the setup table as the device stores it.
        /// </summary>
        public static byte[] ReadSetupDataFromFile(string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reading the unit file " + path + ". Error: " + ex.ToString());
                throw;
            }
        }
    }
}
