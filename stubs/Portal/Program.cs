// Stand-in written for the device manager: replaces the maker's web portal, login service and
// download server (not available). This file starts and stops the server.

using System;
using System.IO;
using System.Threading;

namespace DeviceManager.Portal
{
    /// <summary>Console entry point: Portal.exe [port] (80 by default); runs until "stop" is typed or Ctrl+C.</summary>
    internal static class Program
    {
        /// <summary>Set when the server is to stop.</summary>
        private static readonly ManualResetEvent StopRequested = new ManualResetEvent(false);

        /// <summary>Loads the state, starts the server and waits for the stop request; 0 after a normal stop.</summary>
        private static int Main(string[] args)
        {
            try
            {
                int port = 80;
                if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 1 || port > 65535))
                {
                    Console.Error.WriteLine("Usage: Portal.exe [port]   (port 1-65535, default 80)");
                    return 1;
                }

                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                PortalData data = PortalData.Load(Path.Combine(baseDirectory, "portal-data.json"));
                if (data == null)
                {
                    return 1;
                }

                PortalServer server = new PortalServer();
                if (!server.Start(port, data, Path.Combine(baseDirectory, "downloads")))
                {
                    return 1;
                }

                Console.CancelKeyPress += OnCancelKeyPress;
                new Thread(ReadCommands) { IsBackground = true }.Start();
                StopRequested.WaitOne();
                server.Stop();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured running the portal stand-in. Error: " + ex.ToString());
                return 1;
            }
        }

        /// <summary>Ctrl+C: cancels the hard stop and asks Main for a clean one.</summary>
        private static void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            try
            {
                e.Cancel = true;
                StopRequested.Set();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured handling Ctrl+C. Error: " + ex.ToString());
            }
        }

        /// <summary>Reads standard input until "stop" is typed; at its end the server keeps running.</summary>
        private static void ReadCommands()
        {
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (string.Equals(line.Trim(), "stop", StringComparison.OrdinalIgnoreCase))
                    {
                        StopRequested.Set();
                        return;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Mono ends this background thread this way when the program exits.
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured reading commands. Error: " + ex.ToString());
            }
        }
    }
}
