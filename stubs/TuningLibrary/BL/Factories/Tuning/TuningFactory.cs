// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TuningLibrary.BL.Entities.FirmwareClassType;
using TuningLibrary.BL.Entities.FirmwareVersionType;
using TuningLibrary.BL.Entities.HardwareClassType;
using TuningLibrary.BL.Entities.HardwareReleaseType;
using TuningLibrary.BL.Entities.ProductReleaseType;

namespace TuningLibrary.BL.Factories.Tuning
{
    /// <summary>
    /// The error log and the lookup lists of the library's data file (TuningLibraryData.json,
    /// copied beside the program). The data file holds English rows only, so every language gets
    /// them.
    /// </summary>
    public static class TuningFactory
    {
        private static readonly object LogLock = new object();

        /// <summary>
        /// Appends a time-stamped line to TuningLibraryErrors.log in the program's folder. Never
        /// throws.
        /// </summary>
        public static void LogError(string message)
        {
            try
            {
                lock (LogLock)
                {
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TuningLibraryErrors.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
                // The log is the last resort; a failure to write it is dropped.
            }
        }

        /// <summary>
        /// The hardware releases. The data file holds one list for every brand.
        /// </summary>
        public static List<HardwareReleaseType> ListHardwareReleaseTypes(short customerCode)
        {
            return ReadList<HardwareReleaseType>("HardwareReleaseTypes");
        }

        /// <summary>
        /// The product releases.
        /// </summary>
        public static List<ProductReleaseType> ListProductReleaseTypes(string language)
        {
            return ReadList<ProductReleaseType>("ProductReleaseTypes");
        }

        /// <summary>
        /// The hardware classes.
        /// </summary>
        public static List<HardwareClassType> ListHardwareClassTypes(string language)
        {
            return ReadList<HardwareClassType>("HardwareClassTypes");
        }

        /// <summary>
        /// The firmware classes.
        /// </summary>
        public static List<FirmwareClassType> ListFirmwareClassTypes(string language)
        {
            return ReadList<FirmwareClassType>("FirmwareClassTypes");
        }

        /// <summary>
        /// The firmware versions.
        /// </summary>
        public static List<FirmwareVersionType> ListFirmwareVersionTypes()
        {
            return ReadList<FirmwareVersionType>("FirmwareVersionTypes");
        }

        /// <summary>
        /// The data file's row of the brand with the given customer code, or null.
        /// </summary>
        internal static JToken FindBranding(short customerCode)
        {
            try
            {
                JToken brandings = ReadData()["Brandings"];
                return brandings == null ? null : brandings.FirstOrDefault(b => (short)b["CustomerCode"] == customerCode);
            }
            catch (Exception ex)
            {
                LogError("An error occured reading the brandings. Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Reads one list of the data file; an empty list when the file cannot be read.
        /// </summary>
        private static List<T> ReadList<T>(string name)
        {
            try
            {
                JToken list = ReadData()[name];
                return list == null ? new List<T>() : list.ToObject<List<T>>();
            }
            catch (Exception ex)
            {
                LogError("An error occured reading the list " + name + ". Error: " + ex.ToString());
                return new List<T>();
            }
        }

        /// <summary>
        /// Reads the library's data file; an empty object when it cannot be read.
        /// </summary>
        private static JObject ReadData()
        {
            try
            {
                return JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TuningLibraryData.json")));
            }
            catch (Exception ex)
            {
                LogError("An error occured reading the library's data file. Error: " + ex.ToString());
                return new JObject();
            }
        }
    }
}
