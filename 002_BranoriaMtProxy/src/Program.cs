/*
 * Entry point that parses the command line, can relaunch itself as a separate process, enforces a
 * single running instance, restores saved settings and then runs a message loop for the tray form.
 * The mutex and the lock file set up by IsAlreadyStarted stay in static fields until Main ends. At
 * that point the mutex is released only if this process owns it. Main returns
 * Environment.ExitCode, which ExitApplication sets to -1 after a failed connection and which is 0
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Mono.Options;
using Branoria.MtProxy.Common;
using Branoria.MtProxy.Settings;
using Branoria.RapidScope.FpgaCom;
using Branoria.RapidScope.Settings;

namespace Branoria.MtProxy
{
    static class Program
    {
        private static Mutex _mutex;
        /// <summary>
        /// Kept open and never closed here, so the lock on its first byte lasts for the life of the
        /// process.
        /// </summary>
        private static FileStream _lockFile;

        /// <summary>
        /// Holds the value already transformed by ParseArgs; it stays null when the option is
        /// absent.
        /// </summary>
        private static string _usbDeviceDescription = null;
        private static bool _respawnAsAnother = false;
        private static bool _hasHandle = false;

        [STAThread]
        static int Main(string[] args)
        {
            if (!ParseArgs(args))
            {
                System.Console.WriteLine("option error");
                return -1;
            }

            if (_respawnAsAnother)
            {
                // The child receives the transformed description in quotes with respawn set to
                // false, so it takes the normal path instead of relaunching again.
                MtProxyUtil.StartNewProcess(string.Format(
                    "--usb-description=\"{0}\" --respawn-as-another-process=\"false\"", _usbDeviceDescription));
                return 0;
            }

            if (IsAlreadyStarted())
            {
                _mutex.Close();
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                if (RestoreSettings())
                {
                    // A non-empty description from the command line overrides the restored
                    // setting.
                    if (!string.IsNullOrEmpty(_usbDeviceDescription))
                    {
                        FpgaSettings.Instance.UsbDeviceDescription = _usbDeviceDescription;
                    }
                    // The form is not passed to Application.Run, so it is never shown; the loop
                    // runs until ExitApplication calls Application.Exit.
                    new MtProxyForm();
                    Application.Run();
                }
            }
            finally
            {
                // ReleaseMutex throws if the calling thread does not own the mutex, so it is
                // called only when this process holds it.
                if (_hasHandle) _mutex.ReleaseMutex();
                _mutex.Close();
            }

            return Environment.ExitCode;
        }

        private static bool IsAlreadyStarted()
        {
            // The Global prefix makes the name visible across all sessions on Windows.
            var mutexName = @"Global\" + "MtProxy";
            _mutex = new Mutex(false, mutexName);
            _hasHandle = false;

            try
            {
                // A zero timeout tests for ownership without waiting.
                _hasHandle = _mutex.WaitOne(0, false);
            }
            catch(AbandonedMutexException)
            {
                // An abandoned mutex, left by an owner that ended without releasing it, is still
                // acquired by this wait.
                _hasHandle = true;
            }

            // Mono's named mutex does not reach other processes; a lock on a file beside the
            // user's settings does, and ends with the process.
            var lockFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            Directory.CreateDirectory(lockFolder);
            _lockFile = new FileStream(Path.Combine(lockFolder, "MtProxy.lock"), FileMode.OpenOrCreate);
            try
            {
                // Locking one byte throws IOException while another process holds the same range.
                _lockFile.Lock(0, 1);
            }
            catch (IOException)
            {
                _hasHandle = false;
            }

            // True means another instance holds the mutex or the file lock.
            return !_hasHandle;
        }

        private static bool ParseArgs(string[] args)
        {
            // For example usb-description=My_Dev^ice yields "My Device". The respawn value goes
            // through Convert.ToBoolean, so anything other than true or false in any letter case
            // throws.
            var optionSet = new OptionSet()
                            .Add("usb-description=", "Specify the description of USB device", v => _usbDeviceDescription = v.Replace("_", " ").Replace("^", ""))
                            .Add("respawn-as-another-process=", "true: start another MtProxy process then exit myself", v => _respawnAsAnother = Convert.ToBoolean(v));
            try
            {
                // Any exception from parsing or from an option action prints the option
                // descriptions and returns false. Arguments that match no option are returned by
                // Parse and discarded.
                optionSet.Parse(args);
            }
            catch(Exception)
            {
                Usage(optionSet);
                return false;
            }
            return true;
        }

        private static string JoinUsbDescription(List<string> args)
        {
            // For example ["My", "Device"] gives "My Device"; if any argument starts with -, the
            // result is null.
            return args.All((arg) => !arg.StartsWith("-")) ? string.Join(" ", args) : null;
        }

        private static void Usage(OptionSet oSet)
        {
            oSet.WriteOptionDescriptions(System.Console.Out);
        }

        private static readonly string VendorName = "BRANORIA";
        private static readonly string ApplicationName = "MtProxy";
        private static readonly string TargetProductName = "";

        [MethodImpl(MethodImplOptions.NoOptimization)]
        private static bool RestoreSettings()
        {
            try
            {
                // These names are assigned before the user settings path is read, and both
                // settings objects restore from that file.
                SettingClass.VendorName = VendorName;
                SettingClass.ApplicationName = ApplicationName;
                SettingClass.TargetProductName = TargetProductName;

                var fileName = SettingClass.SettingFilePathUser;
                var isRestore = true;
                SettingClass.PrepareUserSettingFile(fileName);
                FpgaSettings.Instance.RestoreSettings(fileName, isRestore);
                MtProxySettings.Instance.RestoreSettings(fileName, isRestore);
            }
            catch (Exception e)
            {
                // Walks down to the innermost exception so the box shows the root message.
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                }

                MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK);
                // Main then skips the form and returns the default exit code of 0.
                return false;
            }

            return true;
        }
    }
}
