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
        /// <summary>
        /// Runs the stand-in; prints "[ 0 ]" and returns 0 when the arguments are "-p &lt;port&gt; &lt;file&gt;"
        /// and the whole file could be read. Otherwise it prints what is wrong and "[ n ]", and returns n:
        /// 1 for bad arguments, 2 for a missing, unreadable or empty file.
        /// </summary>
        public static int Main(string[] args)
        {
            int code = 0;
            try
            {
                if (args.Length != 3 || args[0] != "-p")
                {
                    Console.Error.WriteLine("usage: efm8load.exe -p <port> <file>");
                    code = 1;
                }
                else
                {
                    byte[] firmware = File.ReadAllBytes(args[2]);
                    if (firmware.Length == 0)
                    {
                        Console.Error.WriteLine("The firmware file " + args[2] + " is empty.");
                        code = 2;
                    }
                    else
                    {
                        Console.WriteLine("Loading " + args[2] + " on " + args[1] + " (" + firmware.Length + " bytes)");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("An error occured reading the firmware file. Error: " + ex.Message);
                code = 2;
            }
            Console.WriteLine("[ " + code + " ]");
            return code;
        }
    }
}
