/*
 * Entry point that checks the command-line arguments and runs the memory window in a WinForms
 * message loop.
 */
namespace RaldeNo
{
    using System;
    using System.Windows.Forms;

    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Needs the VS Code process ID and a debug port. A third argument becomes the settings
            // file only when exactly three are given, so with four or more it is ignored.
            if (2 <= args.Length)
            {
                try
                {
                    int vscodePid;
                    int debugPort;
                    string settingsFile = null;
                    if (args.Length == 3)
                    {
                        settingsFile = args[2];
                    }

                    // If either number fails to parse or the port is zero or negative, Main
                    // returns without showing the usage text.
                    if (int.TryParse(args[0], out vscodePid) && int.TryParse(args[1], out debugPort) &&
                        0 < debugPort)
                    {
                        Application.Run(new MemoryWindow(vscodePid, debugPort, settingsFile));
                    }
                }
                catch (ApplicationException appEx)
                {
                    // ApplicationException messages are printed as they are; any other exception
                    // prints the usage text instead.
                    Console.WriteLine(appEx.Message);
                }
                catch (Exception)
                {
                    Usage();
                }
            }
            else
            {
                Usage();
            }
        }

        static void Usage()
        {
            Console.WriteLine("RaldeNo.exe [Process ID of VSCode] [Debug port number (0<)] [setting file path]");
        }
    }
}
