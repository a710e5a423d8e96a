// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
using System;
using System.Configuration;
using TuningLibrary.BL.Factories.Tuning;

namespace TuningLibrary.BL.Methods
{
    /// <summary>
    /// Reads and writes the appSettings of the program's own config file.
    /// </summary>
    public static class ConfigurationMethods
    {
        private static readonly object SaveLock = new object();

        /// <summary>
        /// The setting's value as text, or the type's default as text ("False", "0" or "") when the
        /// key is missing.
        /// </summary>
        public static string RetrieveSettings(string key, TypeCode typeCode)
        {
            try
            {
                string value = ConfigurationManager.AppSettings[key];
                if (value != null)
                {
                    return value;
                }
                switch (typeCode)
                {
                    case TypeCode.Boolean:
                        return "False";
                    case TypeCode.Byte:
                    case TypeCode.SByte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return "0";
                    default:
                        return "";
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reading the setting " + key + ". Error: " + ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Adds or sets the setting in the program's config file, saves it and refreshes
        /// appSettings so that the next read sees it.
        /// </summary>
        public static void SaveSettings(string key, string value)
        {
            try
            {
                lock (SaveLock)
                {
                    Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    if (config.AppSettings.Settings[key] == null)
                    {
                        config.AppSettings.Settings.Add(key, value);
                    }
                    else
                    {
                        config.AppSettings.Settings[key].Value = value;
                    }
                    config.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured saving the setting " + key + ". Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Adds each setting that the library's own code reads, with a working default, when the
        /// config lacks it. The caller saves the config.
        /// </summary>
        public static void CreateSharedSettings(Configuration config, string applicationName)
        {
            try
            {
                AddMissingSetting(config, "LoadingIndicatorColor", "0,120,215");
                AddMissingSetting(config, "BluetoothDevice", "False");
                AddMissingSetting(config, "BluetoothDeviceDelay", "10");
                AddMissingSetting(config, "MaxPollErrorCount", "3");
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured creating the shared settings of " + applicationName + ". Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Adds the setting when the config does not hold it.
        /// </summary>
        private static void AddMissingSetting(Configuration config, string key, string value)
        {
            try
            {
                if (config.AppSettings.Settings[key] == null)
                {
                    config.AppSettings.Settings.Add(key, value);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured adding the setting " + key + ". Error: " + ex.ToString());
            }
        }
    }
}
