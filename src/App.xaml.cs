/*
 * Runs startup checks before the WPF application opens. The constructor first counts running
 * processes that share this process's name and shuts down if another copy is found. Otherwise it
 * hooks assembly resolution so missing DLLs can be loaded from embedded resources, then calls
 * ConfiurationChecks. That method makes sure the exe config file exists, seeds
 * LastUsedBatchNumber, adds shared settings and saves. Any failure shows an error box and shuts
 * the application down.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Diagnostics;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            try 
            {
                Process proc = Process.GetCurrentProcess();
                // The count includes this process itself, so one other running copy gives 2.
                int count = Process.GetProcesses().Where(p =>
                p.ProcessName == proc.ProcessName).Count();

                if (count > 1)
                {
                    MessageBox.Show("There is another instance of this application already running If you cannot see the instance running, then please check you processes under the Windows Task Manager. This instance will now close!", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    Current.Shutdown();
                }
                else
                {
                    // New AssemblyBinds
                    AppDomain currentDomain = AppDomain.CurrentDomain;
                    // The handler is attached before ConfiurationChecks runs. This lets that
                    // method's library types be resolved from embedded resources when the method
                    // is first called.
                    currentDomain.AssemblyResolve += OnResolveAssembly;

                    // ConfiurationChecks reports failure by returning false rather than throwing,
                    // so its errors arrive through this branch.
                    if (!ConfiurationChecks())
                    {
                        MessageBox.Show("An error occured starting your application. Please download te latest version or contact your service provider. Application will now exit!", "Startup failure", MessageBoxButton.OK, MessageBoxImage.Error);
                        Current.Shutdown();
                    }
                }
            }
            catch (Exception ex)
            {
                // This covers exceptions from process enumeration or handler registration, and
                // shows the same message as a failed configuration check.
                MessageBox.Show("An error occured starting your application. Please download te latest version or contact your service provider. Application will now exit!", "Startup failure", MessageBoxButton.OK, MessageBoxImage.Error);
                Current.Shutdown();
            }
        }

        /// <summary>
        /// Returns true only if every step completes. Any exception is logged through
        /// TuningFactory.LogError and turns the result into false.
        /// </summary>
        public bool ConfiurationChecks()
        {
            bool valid = true;
            try
            {
                string AppConfigPath = AppDomain.CurrentDomain.BaseDirectory + "\\" + AppDomain.CurrentDomain.FriendlyName + ".config";
                if (!File.Exists(AppConfigPath))
                {
                    var _asm = System.Reflection.Assembly.GetExecutingAssembly();
                    var resources = _asm.GetManifestResourceNames();
                    // Takes the first resource whose name contains the config file name. If there
                    // is none, indexing [0] throws and the method returns false.
                    var res = Array.FindAll(resources, s => s.Contains("DeviceManager.WPF.exe.config"))[0];
                    using (Stream stream = _asm.GetManifestResourceStream(res))
                    {
                        if (stream != null)
                        {
                            using (var fileStream = new System.IO.FileStream(AppConfigPath, FileMode.Create, FileAccess.Write))
                                stream.CopyTo(fileStream);
                        }
                    }
                }
                // Checked again because a null resource stream leaves the file uncreated.
                if (!File.Exists(AppConfigPath))
                {
                    throw new Exception("Configuration file missing!");
                }

                System.Configuration.Configuration _config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // A missing key and an empty value both lead to the default of "1".
                if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["LastUsedBatchNumber"]))
                {
                    // Add appends ",1" to a key that is there with an empty value.
                    _config.AppSettings.Settings.Remove("LastUsedBatchNumber");
                    _config.AppSettings.Settings.Add("LastUsedBatchNumber", "1");
                }

                // Adds the shared settings under the "DeviceManager" name to the same
                // configuration object before it is saved.
                ConfigurationMethods.CreateSharedSettings(_config, "DeviceManager");

                // Modified writes only changed settings. RefreshSection makes later
                // ConfigurationManager.AppSettings reads return the saved values instead of cached
                // ones.
                _config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(_config.AppSettings.SectionInformation.Name);
            }
            catch (Exception ex)
            {
                valid = false;
                TuningFactory.LogError("An error occured confirming the application configuration. Error: " + ex.ToString());
            }

            return valid;
        }

        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                Assembly _excutingAssembly = Assembly.GetExecutingAssembly();
                // A name without a comma makes IndexOf return -1, and Substring then throws. The
                // catch below turns that into null.
                string assemblyName = args.Name.Substring(0, args.Name.IndexOf(',')) + ".dll";
                string[] resoureceName = _excutingAssembly.GetManifestResourceNames();
                string resourcePath = null;
                for (int i = 0; i < resoureceName.Length; i++)
                {
                    string element = resoureceName[i];
                    if (element.EndsWith(assemblyName))
                    {
                        resourcePath = element;
                        break;
                    }
                }
                if (!string.IsNullOrWhiteSpace(resourcePath))
                {
                    using (Stream stream = _excutingAssembly.GetManifestResourceStream(resourcePath))
                    {
                        Byte[] assemblyData = new Byte[stream.Length];
                        stream.Read(assemblyData, 0, assemblyData.Length);
                        return Assembly.Load(assemblyData);
                    }
                }
                return null;
            }
            catch
            {
                // Any failure while reading or loading is reported as not found.
                return null;
            }
        }
    }
}
