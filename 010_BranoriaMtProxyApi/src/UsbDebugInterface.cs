/*
 * Wraps the native usbdebug.dll debug-board calls in static methods that retry on failure. Each
 * checked wrapper calls its native entry point in a loop and hands the result to
 * IsErrorAndNeedRetry. On an error, that method records the code and resets the debug interface,
 * allowing up to three automatic attempts. After that it asks the user whether to retry or exit.
 * The retry count and last error code are static and shared by every wrapper, so a success in any
 * checked call clears the count. Open reads the board information, rejects firmware below version
 * 3, and logs the target ID.
 */
namespace Branoria.MtProxy.Api
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using Branoria.UiComponents;
    using Branoria.Util;

    public class UsbDebugInterface
    {
        /// <summary>
        /// Returns the native status code; the retry path discards it when resetting between
        /// attempts.
        /// </summary>
        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugReset", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Reset(bool resetCpu, bool resetDebugInterface);

        /// <summary>
        /// Returns false only when reading the board information still ends with a nonzero code,
        /// for example after the user chose to exit. An outdated firmware version throws instead of
        /// returning false.
        /// </summary>
        public static bool Open()
        {
            // Three slots because the code below reads indexes 0 to 2: board type, firmware type
            // and firmware version.
            uint[] inf = new uint[3];
            if (ReadBoardInformation(inf) != 0)
            {
                return false;
            }

            uint boardType = inf[0];
            uint firmwareType = inf[1];
            uint firmwareVersion = inf[2];

            Logger.InfoFormat("Board Type = 0x{0:X02}", boardType);
            Logger.InfoFormat("Firmware Type = 0x{0:X02}", firmwareType);
            Logger.InfoFormat("Firmware Version = 0x{0:X02}", firmwareVersion);

            if (firmwareVersion < 3)
            {
                throw new ApplicationException("matiseye-adapter firmware version is old. Please update.");
            }

            // The status is not examined here; errors are still handled by the retry loop inside
            // ReadTargetId.
            ReadTargetId(out uint id);
            Logger.InfoFormat("Matisse ID = 0x{0:X02}", id);

            return true;
        }

        /// <summary>
        /// Consecutive automatic retries since the last success or the last retry the user
        /// approved.
        /// </summary>
        private static int NumRetry = 0;
        /// <summary>
        /// Code from the most recent checked native call, which the checked wrappers return through
        /// GetLastErrorCode.
        /// </summary>
        private static int LastErrorCode = 0;
        private static readonly int MaxRetryDebugInterface = 3;
        /// <summary>
        /// 10 seconds, or 10000 milliseconds, passed as the auto-close time of both error dialogs.
        /// </summary>
        private static readonly int MessageBoxAutoClosingTime = (int)TimeSpan.FromSeconds(10.0).TotalMilliseconds;

        /// <summary>
        /// Returns true when the caller should call the native function again, and false when it
        /// should stop, either on success or after an exit. Trace with a maximum of 3: the first
        /// three consecutive errors each reset the interface and return true, raising NumRetry from
        /// 0 to 3. The fourth error finds NumRetry at 3 and shows the Yes/No dialog.
        /// </summary>
        private static bool IsErrorAndNeedRetry(int errorCode)
        {
            // Keep the error code for GetLastErrorCode
            LastErrorCode = errorCode;

            if (errorCode != (int)DebugIfError.None)
            {
                // Casting an undefined code still succeeds; ToString then returns the number
                // itself, so the log and the dialog show it twice.
                DebugIfError err = (DebugIfError)errorCode;
                string errStr = err.ToString();

                // Communication retry cannot recover this error. 
                if ((err == DebugIfError.CommandCycleWaitOver256)
                    || (err == DebugIfError.DataCycleWaitOver256))
                {
                    Logger.Info("Non-recoverable error Occured. " +
                        $"ErrorFlag:{errorCode}({errStr}). Exit the application.");
                    // The result is discarded because the application exits whatever the user
                    // clicks.
                    _ = AutoClosingMessageBox.Show(
                        "Debug Board Communication Error.\n\n" +
                        "Matisse debug interface doesn't respond.\n" +
                        "Please reset the target board and restart MtProxy.\n\n" +
                        $"ErrorCode: {errorCode}({errStr})",
                        "MtProxy Error",
                        MessageBoxAutoClosingTime,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error,
                        DialogResult.None,
                        true,
                        true);

                    // USB communication returns unrecoverable error.
                    // Kill the application because of Matisse strange state.
                    Application.Exit();

                    // Application.Exit does not stop this thread. Returning false ends the
                    // caller's loop, and the caller then returns the stored nonzero code.
                    return false;
                }
                else if (NumRetry < MaxRetryDebugInterface)
                {
                    Logger.Info("Recoverable error Occured. " +
                        $"ErrorFlag:{errorCode}({errStr}). " +
                        $"Reset the debug interface and retry the communication. " +
                        $"[{NumRetry + 1}/{MaxRetryDebugInterface}]");

                    // The log above shows NumRetry + 1 because the increment comes after it,
                    // giving [1/3] through [3/3].
                    NumRetry++;

                    // Reset USB debug interface
                    ResetDebugInterface();

                    return true;
                }
                else
                {
                    Logger.Info("Recoverable error Occured. " +
                        $"ErrorFlag:{errorCode}({errStr}). " +
                        "Maximum retry reached. " +
                        $"[{NumRetry}/{MaxRetryDebugInterface}]");

                    // Communication NG. more than retried.
                    // Ask user to retry or exit.
                    DialogResult result = AutoClosingMessageBox.Show(
                        "Debug Board Communication Error.\n\n" +
                        "Would you like to retry the communication?\n\n" +
                        $"ErrorCode: {errorCode}({errStr})",
                        "MtProxy Error",
                        MessageBoxAutoClosingTime,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Error,
                        DialogResult.No,
                        true,
                        true);

                    if (result == DialogResult.Yes)
                    {
                        Logger.Info("Communication retry selected by the user.");

                        // Retry communication with user instruction.
                        NumRetry = 0;

                        // Reset USB debug interface
                        ResetDebugInterface();

                        // NumRetry was cleared above, so a Yes grants three more automatic retries
                        // before this dialog appears again.
                        return true;
                    }
                    else
                    {
                        Logger.Info("Application exit selected by the user.");

                        // Kill the application.
                        Application.Exit();

                        return false;
                    }
                }
            }
            else
            {
                // Communication OK
                NumRetry = 0;

                // Clearing the count on success means the three-retry limit applies only to
                // consecutive failures.
                return false;
            }
        }

        /// <summary>
        /// Passes false for resetCpu; IsErrorAndNeedRetry calls this between attempts.
        /// </summary>
        public static int ResetDebugInterface()
        {
            return Reset(false, true);
        }

        /// <summary>
        /// Calls made with checkError false do not update this value.
        /// </summary>
        public static int GetLastErrorCode()
        {
            return LastErrorCode;
        }

        //DLL Import
        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugReadBoardInformation", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ReadBoardInformation(uint[] boardInformation);

        /// <summary>
        /// With checkError false, the native result is returned directly, skipping retries, dialogs
        /// and the shared state. Otherwise each pass of the empty loop is one native attempt, and
        /// the result is 0 on success or the final error code.
        /// </summary>
        public static int ReadBoardInformation(uint[] boardInformation, bool checkError = true)
        {
            if (checkError)
            {
                while (IsErrorAndNeedRetry(_ReadBoardInformation(boardInformation)))
                {
                    // Retring
                }

                return GetLastErrorCode();
            }
            else
            {
                return _ReadBoardInformation(boardInformation);
            }
        }

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugReadTargetId", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ReadTargetId(out uint targetId);

        /// <summary>
        /// Same checked and unchecked split as ReadBoardInformation; targetId holds whatever the
        /// last native attempt wrote.
        /// </summary>
        public static int ReadTargetId(out uint targetId, bool checkError = true)
        {
            if (checkError)
            {
                while (IsErrorAndNeedRetry(_ReadTargetId(out targetId)))
                {
                    // Retring
                }

                return GetLastErrorCode();
            }
            else
            {
                return _ReadTargetId(out targetId);
            }
        }

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugHostWrite", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _HostWrite(uint command, uint data);

        /// <summary>
        /// This wrapper and the ones after it have no unchecked path, so every call goes through
        /// the retry and dialog handling.
        /// </summary>
        public static int HostWrite(uint command, uint data)
        {
            while (IsErrorAndNeedRetry(_HostWrite(command, data)))
            {
                // Retring
            }

            return GetLastErrorCode();
        }

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugWriteSequence", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _WriteSequence(byte[] buffer, uint address, uint bufferOffset, uint size);

        /// <summary>
        /// On a retry, the same buffer, address, offset and size are sent again unchanged.
        /// </summary>
        public static int WriteSequence(byte[] buffer, uint address, uint bufferOffset, uint size)
        {
            while (IsErrorAndNeedRetry(_WriteSequence(buffer, address, bufferOffset, size)))
            {
                // Retring
            }

            return GetLastErrorCode();
        }

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugWriteBuffer", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _WriteBuffer(byte[] buffer, uint address, uint bufferOffset, uint size);

        public static int WriteBuffer(byte[] buffer, uint address, uint bufferOffset, uint size)
        {
            while (IsErrorAndNeedRetry(_WriteBuffer(buffer, address, bufferOffset, size)))
            {
                // Retring
            }

            return GetLastErrorCode();
        }

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugStartSequence", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _StartSequence(uint repeat);

        public static int StartSequence(uint repeat)
        {
            while (IsErrorAndNeedRetry(_StartSequence(repeat)))
            {
                // Retring
            }

            return GetLastErrorCode();
        }

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugReadBuffer", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ReadBuffer(byte[] buffer, uint address, uint size);

        public static int ReadBuffer(byte[] buffer, uint address, uint size)
        {
            while (IsErrorAndNeedRetry(_ReadBuffer(buffer, address, size)))
            {
                // Retring
            }

            return GetLastErrorCode();
        }
    }
}
