// Stand-in written for the device manager: replaces the chip maker's efm8load.exe bootloader program, which
// is not rebuilt here. It takes the same command line (efm8load.exe -p <port> <file>) and answers in the same
// "[ n ]" form the device manager reads, where "[ 0 ]" means the firmware went in. It checks its arguments and
// reads the whole firmware file, but it does NOT open the serial port or talk to a device: it is a stand-in.
using System;
using System.IO;

namespace Efm8Load
{
    /// <summary>
    /// The stand-in loader: checks the command line and the firmware file and reports the result code.
    /// </summary>
    public static class Program
    {
        /// <summary>Result code: the firmware file was read and "loaded".</summary>
        private const int Success = 0;

        /// <summary>Result code: the command line was not "-p &lt;port&gt; &lt;file&gt;".</summary>
        private const int BadArguments = 1;

        /// <summary>Result code: the firmware file is missing, unreadable or empty.</summary>
        private const int BadFile = 2;

        /// <summary>Result code: an unexpected error.</summary>
        private const int Failed = 3;

        /// <summary>
        /// Runs the stand-in; prints "[ 0 ]" and returns 0 only when the arguments are right and the whole
        /// firmware file could be read. Otherwise it prints what is wrong and "[ n ]", and returns n.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                if (args == null || args.Length != 3 || args[0] != "-p" || string.IsNullOrWhiteSpace(args[1]) || args[1].StartsWith("-") || string.IsNullOrWhiteSpace(args[2]))
                {
                    Console.Error.WriteLine("usage: efm8load.exe -p <port> <file>");
                    return Finish(BadArguments);
                }

                string port = args[1];
                string file = args[2];
                if (!File.Exists(file))
                {
                    Console.Error.WriteLine("Firmware file not found: " + file);
                    return Finish(BadFile);
                }

                long length = ReadWholeFile(file);
                if (length < 0)
                {
                    return Finish(BadFile);
                }
                if (length == 0)
                {
                    Console.Error.WriteLine("Firmware file is empty: " + file);
                    return Finish(BadFile);
                }

                Console.WriteLine("Loading " + file + " on " + port + " (" + length + " bytes)");
                return Finish(Success);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured running the loader. Error: " + ex.ToString());
                return Finish(Failed);
            }
        }

        /// <summary>
        /// Opens the file and reads it to the end; returns the number of bytes read, or -1 when it cannot be read.
        /// </summary>
        private static long ReadWholeFile(string file)
        {
            try
            {
                long total = 0;
                byte[] buffer = new byte[4096];
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += read;
                    }
                }
                return total;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured reading the firmware file " + file + ". Error: " + ex.Message);
                return -1;
            }
        }

        /// <summary>Prints the result code in the loader's "[ n ]" form and returns it as the exit code.</summary>
        private static int Finish(int code)
        {
            try
            {
                Console.WriteLine("[ " + code + " ]");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured writing the result. Error: " + ex.ToString());
            }
            return code;
        }
    }
}
