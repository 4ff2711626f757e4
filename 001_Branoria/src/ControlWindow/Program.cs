/*
 * Reads the debug port and the settings path from the command line and runs the peripheral window
 * for them.
 */
using System;
using System.Windows.Forms;

namespace Branoria.ControlWindow
{
    internal static class Program
    {
        /// <summary>
        /// Started by sylatia as: PeripheralWindow.exe --port=DEBUGPORT --configPath="SETTINGS.ini"
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            int portNum = 0;
            string configPath = "";
            foreach (string arg in args)
            {
                if (arg.StartsWith("--port="))
                {
                    // int.Parse throws on a non-number. An absent --port leaves 0, an absent
                    // --configPath leaves an empty path, a repeated argument takes its last value,
                    // and any other argument is ignored.
                    portNum = int.Parse(arg.Substring("--port=".Length));
                }
                else if (arg.StartsWith("--configPath="))
                {
                    configPath = arg.Substring("--configPath=".Length);
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new OpenForm(new WindowController(configPath), portNum));
        }
    }
}
