using System.Collections.Generic;

using Branoria.MtProxy.Common;
using Branoria.RapidScope.Plugin;

namespace Branoria.MtProxy.Client
{
    /// <summary>
    /// Client side of MtProxy's built-in APIs. Each method sends one request; its response comes
    /// back through the SingleApiResponseReceived or SpecialApiResponseReceived event, under the
    /// API id in the upper 16 bits of ParameterId. Read requests name a sender and the receivers
    /// of the response; write requests name only the sender.
    /// </summary>
    public class BuiltinApiAccessor : ApiAccessorBase
    {
        #region Constants
        // Commands written to the CPU control register: reset the CPU, break, resume.
        private const uint ControlReset = 0x01;
        private const uint ControlBreak = 0x02;
        private const uint ControlContinue = 0x04;
        #endregion

        #region Special API
        /// <summary>
        /// Asks whether MtProxy finished initializing the interface; the client raises
        /// InitCompleted when the answer comes.
        /// </summary>
        public void QueryInitCompleted()
        {
            CallFunction(new uint[] {
                (uint)ApiType.SpecialApi,
                (uint)BuiltinSpecialApiId.QUERY_INIT_COMPLETE,
                MtProxyConstants.BuiltinApiToken
            });
        }
        #endregion

        #region Memory
        public void ReadMemory1Byte(Node sender, Node receivers, uint address)
        {
            ReadMemory(sender, receivers, address, 1);
        }

        public void ReadMemory2Byte(Node sender, Node receivers, uint address)
        {
            ReadMemory(sender, receivers, address, 2);
        }

        public void ReadMemory3Byte(Node sender, Node receivers, uint address)
        {
            ReadMemory(sender, receivers, address, 3);
        }

        public void ReadMemory4Byte(Node sender, Node receivers, uint address)
        {
            ReadMemory(sender, receivers, address, 4);
        }

        public void WriteMemory1Byte(Node sender, uint address, byte data)
        {
            WriteMemory(sender, address, data, 1);
        }

        public void WriteMemory2Byte(Node sender, uint address, ushort data)
        {
            WriteMemory(sender, address, data, 2);
        }

        public void WriteMemory3Byte(Node sender, uint address, uint data)
        {
            WriteMemory(sender, address, data, 3);
        }

        public void WriteMemory4Byte(Node sender, uint address, uint data)
        {
            WriteMemory(sender, address, data, 4);
        }

        /// <summary>
        /// 0 stops the memory access while the CPU runs, 1 allows it.
        /// </summary>
        public void SetMemoryAccessMode(Node sender, uint mode)
        {
            CallSingleApi((uint)BuiltinSingleApiId.SET_MEMORY_ACCESS_MODE, (uint)sender, mode);
        }

        private void ReadMemory(Node sender, Node receivers, uint address, uint size)
        {
            CallSingleApi((uint)BuiltinSingleApiId.READ_MEMORY, (uint)sender, (uint)receivers, (uint)ParameterTypeForMtProxyWithUsbDebugIf.NUM_16, address, size);
        }

        private void WriteMemory(Node sender, uint address, uint data, uint size)
        {
            CallSingleApi((uint)BuiltinSingleApiId.WRITE_MEMORY, (uint)sender, (uint)DataInterface.Mt, address, data, size);
        }
        #endregion

        #region CPU control
        public void ResetMatisse(Node sender)
        {
            CallSingleApi((uint)BuiltinSingleApiId.WRITE_CONTROL, (uint)sender, ControlReset);
        }

        public void BreakMatisse(Node sender)
        {
            CallSingleApi((uint)BuiltinSingleApiId.WRITE_CONTROL, (uint)sender, ControlBreak);
        }

        public void ContinueMatisse(Node sender)
        {
            CallSingleApi((uint)BuiltinSingleApiId.WRITE_CONTROL, (uint)sender, ControlContinue);
        }

        public void ReadMatisseId(Node sender, Node receivers)
        {
            CallSingleApi((uint)BuiltinSingleApiId.READ_MATISSE_ID, (uint)sender, (uint)receivers);
        }

        public void ReadCpuStatus(Node sender, Node receivers)
        {
            CallSingleApi((uint)BuiltinSingleApiId.READ_INTSTATE, (uint)sender, (uint)receivers);
        }

        public void ReadCpuSetting(Node sender, Node receivers)
        {
            CallSingleApi((uint)BuiltinSingleApiId.READ_CPUCONST, (uint)sender, (uint)receivers);
        }

        public void ReadSpInitial(Node sender, Node receivers)
        {
            CallSingleApi((uint)BuiltinSingleApiId.READ_SP_INITIAL, (uint)sender, (uint)receivers);
        }

        public void ReadCpuRegister(Node sender, Node receivers, uint register)
        {
            CallSingleApi((uint)BuiltinSingleApiId.READ_REGISTER, (uint)sender, (uint)receivers, register);
        }

        public void WriteCpuRegister(Node sender, uint register, uint data)
        {
            CallSingleApi((uint)BuiltinSingleApiId.WRITE_REGISTER, (uint)sender, register, data);
        }
        #endregion

        #region Hardware breakpoint
        public void ReadHbpEnable(Node sender, Node receivers)
        {
            CallSingleApi((uint)BuiltinSingleApiId.READ_HBPENABLE, (uint)sender, (uint)receivers);
        }

        public void WriteHbpEnalbe(Node sender, uint enable)
        {
            CallSingleApi((uint)BuiltinSingleApiId.WRITE_HBPENABLE, (uint)sender, enable);
        }

        public void ReadHbp(Node sender, Node receivers)
        {
            CallSingleApi((uint)BuiltinSingleApiId.READ_HBPADDR, (uint)sender, (uint)receivers);
        }

        public void WriteHbp(Node sender, uint address)
        {
            CallSingleApi((uint)BuiltinSingleApiId.WRITE_HBPADDR, (uint)sender, address);
        }
        #endregion

        #region Program files
        /// <summary>
        /// Loads a program file that MtProxy reads on its host.
        /// </summary>
        /// <returns>The API id the response comes back under</returns>
        public BuiltinSingleApiId LoadProgramSram(Node sender, Node receivers, string path)
        {
            return CallPathApi(BuiltinSingleApiId.LOAD_PROGRAM_SRAM, new uint[] { (uint)sender, (uint)receivers }, path);
        }

        /// <summary>
        /// Compares the memory with a program file that MtProxy reads on its host; the low 16 bits
        /// of the response's ParameterId are 0 when they match.
        /// </summary>
        /// <returns>The API id the response comes back under</returns>
        public BuiltinSingleApiId VerifyProgramSram(Node sender, Node receivers, string path)
        {
            return CallPathApi(BuiltinSingleApiId.VERIFY_PROGRAM_SRAM, new uint[] { (uint)sender, (uint)receivers }, path);
        }

        /// <summary>
        /// Writes the memory from startAddress to endAddress into a file on MtProxy's host.
        /// </summary>
        public void DumpMemory(Node sender, Node receivers, uint startAddress, uint endAddress, string path)
        {
            CallPathApi(BuiltinSingleApiId.DUMP_MEMORY, new uint[] { (uint)sender, (uint)receivers, startAddress, endAddress }, path);
        }

        /// <summary>
        /// Writes a file on MtProxy's host back into the memory from startAddress to endAddress.
        /// </summary>
        /// <returns>The API id the response comes back under</returns>
        public BuiltinSingleApiId RestoreMemory(Node sender, Node receivers, uint startAddress, uint endAddress, string path)
        {
            return CallPathApi(BuiltinSingleApiId.RESTORE_MEMORY, new uint[] { (uint)sender, (uint)receivers, startAddress, endAddress }, path);
        }

        private BuiltinSingleApiId CallPathApi(BuiltinSingleApiId apiId, uint[] apiArgs, string path)
        {
            var args = new List<uint>(apiArgs);
            args.AddRange(NetworkByteOrderBitConverter.StringToUInt32(path));
            CallSingleApi((uint)apiId, args.ToArray());
            return apiId;
        }
        #endregion

        #region Debug interface
        /// <summary>
        /// Reads one word of the interface's version information; versionType selects which.
        /// </summary>
        public void GetInterfaceVersion(Node sender, Node receivers, uint versionType)
        {
            CallSingleApi((uint)BuiltinSingleApiId.GET_INTERFACE_VERSION, (uint)sender, (uint)receivers, versionType);
        }

        public void GetClockDivisionRatio(Node sender, Node receivers)
        {
            CallSingleApi((uint)BuiltinSingleApiId.GET_CLOCK_DIVIDER_RATIO, (uint)sender, (uint)receivers);
        }

        public void SetClockDivisionRatio(Node sender, uint ratio)
        {
            CallSingleApi((uint)BuiltinSingleApiId.SET_CLOCK_DIVIDER_RATIO, (uint)sender, ratio);
        }

        /// <summary>
        /// Sets the debug interface clock in Hz.
        /// </summary>
        public void SetDebugIfClock(Node sender, Node receivers, uint clock)
        {
            CallSingleApi((uint)BuiltinSingleApiId.SET_DEBUG_IF_CLOCK, (uint)sender, (uint)receivers, clock);
        }

        public void SetDebugIfWaitParameter(Node sender, Node receivers, uint waitParameter)
        {
            CallSingleApi((uint)BuiltinSingleApiId.SET_DEBUG_BOARD_WAIT, (uint)sender, (uint)receivers, waitParameter);
        }

        public void GetDebugIfWaitParameter(Node sender, Node receivers)
        {
            CallSingleApi((uint)BuiltinSingleApiId.READ_DEBUG_BOARD_WAIT, (uint)sender, (uint)receivers);
        }

        /// <summary>
        /// Reads the board type, firmware type and firmware version of the USB debug board.
        /// </summary>
        public void ReadBoardInformation(Node sender, Node receivers)
        {
            CallSingleApi((uint)BuiltinSingleApiId.READ_DEBUG_BOARD_INFO, (uint)sender, (uint)receivers);
        }

        public void SuspendRapidScope(Node sender, Node receivers)
        {
            CallSingleApi((uint)BuiltinSingleApiId.SUSPEND_RAPIDSCOPE, (uint)sender, (uint)receivers);
        }

        public void ResumeRapidScope(Node sender, Node receivers)
        {
            CallSingleApi((uint)BuiltinSingleApiId.RESUME_RAPIDSCOPE, (uint)sender, (uint)receivers);
        }
        #endregion
    }
}
