/*
 * Wraps the native usbdebug.dll debug-board API in P/Invoke declarations and static retrying
 * wrappers. Each public wrapper calls its native entry point in a loop until IsErrorAndNeedRetry
 * says to stop, then returns the code it recorded last. That helper owns the retry count. On a
 * recoverable error it sleeps, resets only the debug interface and re-arms the hardware breakpoint
 * from HbpEnable and HbpAddress, up to a configured limit; after that it asks the user whether to
 * retry or exit. Two wait-overflow codes exit at once. All state is static, so every caller shares
 * the counter, the last code and the breakpoint settings.
 */
using Branoria.MtProxy.Common;
using Branoria.UiComponents;
using Branoria.Util;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Branoria.RapidScope.FpgaCom
{
    public class UsbDebugInterface
    {
        /// <summary>
        /// Consecutive automatic retries; a successful call and a user's choice to retry both reset
        /// it to 0.
        /// </summary>
        private static int NumRetry = 0;

        // for hbp
        public static bool HbpEnable { get; set; } = false;
        /// <summary>
        /// Replayed by ResetDebugInterfaceAndRestoreHbp after each recovery reset; Reset clears
        /// both before it runs.
        /// </summary>
        public static uint HbpAddress { get; set; } = 0;

        // last error code
        private static int LastErrorCode = 0;

        private static readonly int MessageBoxAutoClosingTime = 10000;

        /// <summary>
        /// Indexes into the array filled by ReadBoardInformation; Size is the element count, so new
        /// entries must go before it.
        /// </summary>
        public enum BoardInformation
        {
            BoardType = 0,
            FirmwareType,
            FirmwareVersion,
            Size
        }

        /// <summary>
        /// Must run before any other native call; UsbDebugIfController calls it in its constructor
        /// and calls Destroy in Dispose.
        /// </summary>
        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugInit", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Init();

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugDestroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Destroy();

        /// <summary>
        /// Every native entry point returns an int code, and the wrappers treat only 0 as success.
        /// Code outside this class reaches them only through the public wrappers.
        /// </summary>
        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugReadMemory", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ReadMemory(Byte[] buffer, UInt32 adderss, UInt32 size);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugWriteMemory", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _WriteMemory(Byte[] buffer, UInt32 address, UInt32 size);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugReset", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _Reset(bool resetCpu, bool resetDebugInterface);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugReadTargetId", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ReadTargetId(out UInt32 targetId);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugReadTargetStatus", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ReadTargetStatus(out UInt32 targetStatus);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugWriteControlCommand", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _WriteControlCommand(UInt32 command);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugStepInto", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _StepInto();

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugReadDebugRegister", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ReadDebugRegister(uint regNum, out uint regVal);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugWriteDebugRegister", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _WriteDebugRegister(uint regNum, uint data);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugReadCpuRegister", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ReadCpuRegister(uint regNum, out uint regVal);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugReadExCpuRegister", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ReadExCpuRegister(uint exRegNum, out uint regVal);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugReadCpuRegisters", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ReadCpuRegisters(byte[] registersValue);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugWriteCpuRegister", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _WriteCpuRegister(uint regNum, uint data);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugWriteExCpuRegister", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _WriteExCpuRegister(uint exRegNum, uint data);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugExecuteInstruction", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ExecuteInstruction(uint instruction);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugSetDebugIfWaitParameter", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _SetDebugIfWaitParameter(uint waitParameter);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugGetDebugIfWaitParameter", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _GetDebugIfWaitParameter(out uint waitParameter);

        [DllImport("usbdebug.dll", EntryPoint = "UsbDebugReadBoardInformation", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _ReadBoardInformation(uint[] boardInformation);


        /// <summary>
        /// Returns 1e6 / (0.47 × w + 0.26), truncated. For example, w = 1 gives 1e6 / 0.73, which
        /// is 1,369,863, and w = 0 gives 3,846,153.
        /// </summary>
        public static UInt32 WaitParameterToDebugInterfaceClockSpeed(UInt32 waitParameter)
        {
            return (UInt32)((1 / (waitParameter * 0.47 + 0.26)) * 1e+06);
        }
        /// <summary>
        /// Inverse of the conversion above: w = 1e6 / (0.47 × clock) − 0.26/0.47, rounded, where
        /// the constant is 0.26/0.47. For example, 1,369,863 gives about 1.553 − 0.553 = 1. Reset
        /// skips this call when the clock speed is 0.
        /// </summary>
        public static UInt32 DebugInterfaceClockSpeedToWaitParameter(UInt32 clockSpeed)
        {
            return (UInt32)Math.Round((1 / (clockSpeed * 0.47 / 1e+06)) - 0.5531914893617021);
        }

        /// <summary>
        /// Tells the wrapper loop whether to call the native function again, and first records the
        /// code for GetLastErrorCode. A code of 0 clears NumRetry and stops the loop. Other codes
        /// retry automatically while NumRetry is below MaxRetryDebugInterface. With a limit of 3,
        /// the first three failures retry after 100 ms and a reset. The fourth failure shows a
        /// Yes/No prompt: Yes clears the count and retries, and No requests exit. Every false
        /// return after an error hands that error code back to the wrapper's caller.
        /// </summary>
        private static bool IsErrorAndNeedRetry(int errorCode)
        {
            LastErrorCode = errorCode;

            if (errorCode != 0)
            {
                DebugIfError _errorCode = (DebugIfError)errorCode;
                string _errorName = _errorCode.ToString();
                // These two codes bypass the retry count: a dialog is shown, exit is requested,
                // and the loop ends with this code.
                if (_errorCode == DebugIfError.CommandCycleWaitOver256 || _errorCode == DebugIfError.DataCycleWaitOver256)
                { 
                    Logger.Info(string.Format("Non-recoverable error Occured. ErrorFlag:{0}({1}). Exit the application.", errorCode, _errorName));
                    AutoClosingMessageBox.Show(string.Format("Debug Board Communication Error.\n\nMatisse debug interface doesn't respond.\nPlease reset the target board and restart MtProxy.\n\nErrorCode: {0}({1})", errorCode, _errorName)
                                              , "MtProxy Error"
                                              , MessageBoxAutoClosingTime
                                              , MessageBoxButtons.OK
                                              , MessageBoxIcon.Error
                                              , DialogResult.None
                                              , true
                                              , true);
                    Application.Exit();
                    return false;
                }

                if (NumRetry < FpgaSettings.Instance.MaxRetryDebugInterface)
                {
                    Logger.Info(string.Format("Recoverable error Occured. ErrorFlag:{0}({1}). Reset the debug interface and retry the communication. [{2}/{3}]", errorCode, _errorName, NumRetry + 1, FpgaSettings.Instance.MaxRetryDebugInterface));
                    NumRetry++;
                    // Workaround: Retry waiting before sending FPGA reset command (was failed when waiting time 10ms, permitted 100ms)
                    Thread.Sleep(100); 

                    // The reset uses the raw _Reset, so a failing reset does not loop here. The
                    // breakpoint registers, however, are rewritten through the retrying
                    // WriteDebugRegister, so errors there re-enter this method and use the same
                    // NumRetry. The next loop pass then repeats the original native call.
                    ResetDebugInterfaceAndRestoreHbp();
                    return true;
                }
                else
                {
                    Logger.Info(string.Format("Recoverable error Occured. ErrorFlag:{0}({1}). Maximum retry reached. [{2}/{3}]", errorCode, _errorName, NumRetry, FpgaSettings.Instance.MaxRetryDebugInterface));
                    if (AutoClosingMessageBox.Show(string.Format("Debug Board Communication Error.\n\nWould you like to retry the communication?\n\nErrorCode: {0}({1})", errorCode, _errorName)
                                                  , "MtProxy Error"
                                                  , MessageBoxAutoClosingTime
                                                  , MessageBoxButtons.YesNo
                                                  , MessageBoxIcon.Error
                                                  , DialogResult.No
                                                  , true
                                                  , true) == DialogResult.Yes)
                    {
                        Logger.Info("Communication retry selected by the user.");
                        NumRetry = 0;

                        ResetDebugInterfaceAndRestoreHbp();

                        return true;
                    }
                    else
                    {
                        Logger.Info("Application exit selected by the user.");
                        Application.Exit();
                        return false;
                    }
                }
            }
            else
            {
                NumRetry = 0;
                return false;
            }
        }
        public static int GetLastErrorCode()
        {
            return LastErrorCode;
        }

        /// <summary>
        /// Blocks until the native call succeeds, the user declines, or a fatal code arrives. It
        /// returns 0 on success, otherwise the final error code. Every wrapper below follows the
        /// same loop shape.
        /// </summary>
        public static int ReadMemory(Byte[] buffer, UInt32 adderss, UInt32 size)
        {
            do { } while (IsErrorAndNeedRetry(_ReadMemory(buffer, adderss, size)));

            return GetLastErrorCode();
        }

        public static int WriteMemory(Byte[] buffer, UInt32 address, UInt32 size)
        {
            do { } while (IsErrorAndNeedRetry(_WriteMemory(buffer, address, size)));

            return GetLastErrorCode();
        }

        /// <summary>
        /// The breakpoint state is cleared before the reset, so recovery resets triggered during
        /// this call do not rewrite the breakpoint registers.
        /// </summary>
        public static int Reset(bool resetCpu, bool resetDebugInterface)
        {
            // for hbp
            HbpEnable     = false;
            HbpAddress    = 0;

            do { } while (IsErrorAndNeedRetry(_Reset(resetCpu, resetDebugInterface)));

            return GetLastErrorCode();
        }

        /// <summary>
        /// Resets only the debug interface and leaves the CPU alone. When HbpEnable is true, it
        /// writes 1 to FC0_CMD and splits HbpAddress into two byte registers: 0x1234 puts 0x34 in
        /// ADDR_0L and 0x12 in ADDR_0H, and bits above 16 are dropped. It returns the raw reset
        /// code, not the codes of the register writes.
        /// </summary>
        public static int ResetDebugInterfaceAndRestoreHbp()
        {
            int rc = _Reset(false, true);
            if (true == UsbDebugInterface.HbpEnable)
            {
                WriteDebugRegister((uint)(MtDebugRegisterCommand.FC0_CMD)       , 0x00000001);
                WriteDebugRegister((uint)(MtDebugRegisterCommand.HW_BP_ADDR_0L) , (UsbDebugInterface.HbpAddress & 0xFF));
                WriteDebugRegister((uint)(MtDebugRegisterCommand.HW_BP_ADDR_0H) , (UsbDebugInterface.HbpAddress >> 8 & 0xFF));
            }

            return rc;
        }

        /// <summary>
        /// With checkError false, the native code is returned directly, with no retry, no dialog
        /// and no LastErrorCode update; CanConnect probes this way.
        /// </summary>
        public static int ReadTargetId(out uint targetId, bool checkError = true)
        {
            if (checkError)
            {
                do { } while (IsErrorAndNeedRetry(_ReadTargetId(out targetId)));
                return GetLastErrorCode();
            }
            else
            {
                return _ReadTargetId(out targetId);
            }
        }

        /// <summary>
        /// The checkError switch works as in ReadTargetId.
        /// </summary>
        public static int ReadTargetStatus(out uint targetStatus, bool checkError = true)
        {
            if (checkError)
            {
                do { } while (IsErrorAndNeedRetry(_ReadTargetStatus(out targetStatus)));

                return GetLastErrorCode();
            }
            else
            {
                return _ReadTargetStatus(out targetStatus);
            }
        }

        public static int WriteControlCommand(uint command)
        {
            do { } while (IsErrorAndNeedRetry(_WriteControlCommand(command)));

            return GetLastErrorCode();
        }

        public static int StepInto()
        {
            do { } while (IsErrorAndNeedRetry(_StepInto()));

            return GetLastErrorCode();
        }

        public static int ReadDebugRegister(uint regNum, out uint regVal)
        {
            do { } while (IsErrorAndNeedRetry(_ReadDebugRegister(regNum, out regVal)));

            return GetLastErrorCode();
        }

        public static int WriteDebugRegister(uint regNum, uint data)
        {
            do { } while (IsErrorAndNeedRetry(_WriteDebugRegister(regNum, data)));

            return GetLastErrorCode();
        }

        public static int ReadCpuRegister(uint regNum, out uint regVal)
        {
            do { } while (IsErrorAndNeedRetry(_ReadCpuRegister(regNum, out regVal)));

            return GetLastErrorCode();
        }

        public static int ReadExCpuRegister(uint exRegNum, out uint regVal)
        {
            do { } while (IsErrorAndNeedRetry(_ReadExCpuRegister(exRegNum, out regVal)));

            return GetLastErrorCode();
        }

        public static int ReadCpuRegisters(byte[] registersValue)
        {
            do { } while (IsErrorAndNeedRetry(_ReadCpuRegisters(registersValue)));

            return GetLastErrorCode();
        }

        public static int WriteCpuRegister(uint regNum, uint data)
        {
            do { } while (IsErrorAndNeedRetry(_WriteCpuRegister(regNum, data)));

            return GetLastErrorCode();
        }

        public static int WriteExCpuRegister(uint exRegNum, uint data)
        {
            do { } while (IsErrorAndNeedRetry(_WriteExCpuRegister(exRegNum, data)));

            return GetLastErrorCode();
        }

        public static int ExecuteInstruction(uint instruction)
        {
            do { } while (IsErrorAndNeedRetry(_ExecuteInstruction(instruction)));

            return GetLastErrorCode();
        }

        /// <summary>
        /// Reset supplies a value from DebugInterfaceClockSpeedToWaitParameter that has already
        /// been clamped to at least 1.
        /// </summary>
        public static int SetDebugIfWaitParameter(uint waitParameter)
        {
            do { } while (IsErrorAndNeedRetry(_SetDebugIfWaitParameter(waitParameter)));

            return GetLastErrorCode();
        }

        public static int GetDebugIfWaitParameter(out uint waitParameter)
        {
            do { } while (IsErrorAndNeedRetry(_GetDebugIfWaitParameter(out waitParameter)));

            return GetLastErrorCode();
        }

        /// <summary>
        /// The caller's array must hold at least BoardInformation.Size elements; checkError works
        /// as in ReadTargetId.
        /// </summary>
        public static int ReadBoardInformation(uint[] boardInformation, bool checkError = true)
        {
            if (checkError)
            {
                do { } while (IsErrorAndNeedRetry(_ReadBoardInformation(boardInformation)));

                return GetLastErrorCode();
            }
            else
            {
                return _ReadBoardInformation(boardInformation);
            }
        }
    }
}
