namespace Branoria.MtProxy.Common
{
    /// <summary>
    /// Ids of the special APIs the server answers itself; a response's ParameterId carries the
    /// id in its upper 16 bits.
    /// </summary>
    public enum BuiltinSpecialApiId : uint
    {
        QUERY_INIT_COMPLETE = 0,
        GET_INTERFACE_TYPE = 1,
        INTERFACE_TYPE = GET_INTERFACE_TYPE,
        GetDebugIfType = GET_INTERFACE_TYPE,
        REGISTER_PLUGIN = 2,
        UNREGIST_PLUGIN = 3,
        Unregister = UNREGIST_PLUGIN,
        WRITE_LOG = 4,
        GET_SERVER_VERSION = 5,
        RESCUE_FROM_WAITING_STATE = 6,
        REGISTER_PLUGIN2 = 7,
    }

    /// <summary>
    /// Ids of the built-in single APIs. The USB debug interface and the FPGA board serve the same
    /// ids where they do the same thing.
    /// </summary>
    public enum BuiltinSingleApiId : uint
    {
        RESET_INTERFACE = 1,
        NOTIFY_VALUE = 3,
        WRITE_MEMORY = 4,
        READ_MEMORY = 5,
        GET_INTERFACE_VERSION = 6,

        READ_MATISSE_ID = 1000,
        READ_INTSTATE = 1001,
        WRITE_CONTROL = 1002,
        READ_ACADR_LOW = 1003,
        READ_ACADR_HIGH = 1004,
        WRITE_ACADR_LOW = 1005,
        WRITE_ACADR_HIGH = 1006,
        READ_DEBUG_REGISTER = 1007,
        WRITE_DEBUG_REGISTER = 1008,
        READ_HBPENABLE = 1009,
        WRITE_HBPENABLE = 1010,
        READ_HBPADDR = 1011,
        WRITE_HBPADDR = 1012,
        READ_CPUCONST = 1013,
        READ_SP_INITIAL = 1014,
        READ_REGISTER = 1015,
        READ_EX_REGISTER = 1016,
        READ_REGISTERS = 1017,
        WRITE_REGISTER = 1018,
        WRITE_EX_REGISTER = 1019,
        EXEC_INSTRUCTION = 1020,
        READ_MEMORY_RAW = 1021,
        WRITE_MEMORY_RAW = 1022,
        LOAD_PROGRAM_SRAM = 1023,
        VERIFY_PROGRAM_SRAM = 1024,
        DUMP_MEMORY = 1025,
        STEP_IN = 1026,
        SET_DEBUG_BOARD_WAIT = 1027,
        READ_DEBUG_BOARD_WAIT = 1028,
        READ_DEBUG_BOARD_INFO = 1029,
        ReadBoardInformation_Response = READ_DEBUG_BOARD_INFO,
        LOAD_PROGRAM_SDRAM = 1030,
        GET_DEBUG_IF_CLOCK = 1031,
        SET_DEBUG_IF_CLOCK = 1032,
        RESTORE_MEMORY = 1033,
        LOAD_PROGRAM_BYTES = 1034,
        RESTORE_MEMORY_BYTES = 1035,
        VERIFY_PROGRAM_BYTES = 1036,

        SET_MAIN_LOOP_RECEIVING_STATE = 2007,
        SET_MEMORY_ACCESS_MODE = 2009,
        GET_CLOCK_DIVIDER_RATIO = 2010,
        SET_CLOCK_DIVIDER_RATIO = 2011,
        SET_MAIN_LOOP_RECEIVING_STATE_8CH = 2012,
        SET_MEMORY_ACCESS_MODE_8CH = 2013,
        SET_CLOCK_DIVIDER_RATIO_8CH = 2014,
        SUSPEND_RAPIDSCOPE = 2015,
        RESUME_RAPIDSCOPE = 2016,
    }

    /// <summary>
    /// The single APIs of the USB debug interface, under the names its handlers use.
    /// </summary>
    public enum UsbDebugIfApiId : uint
    {
        Reset = BuiltinSingleApiId.RESET_INTERFACE,
        WriteParameter = BuiltinSingleApiId.WRITE_MEMORY,
        ReadParameter = BuiltinSingleApiId.READ_MEMORY,
        ReadMatisseId = BuiltinSingleApiId.READ_MATISSE_ID,
        ReadCpuStatus = BuiltinSingleApiId.READ_INTSTATE,
        WriteControl = BuiltinSingleApiId.WRITE_CONTROL,
        ReadDebugRegister = BuiltinSingleApiId.READ_DEBUG_REGISTER,
        WriteDebugRegister = BuiltinSingleApiId.WRITE_DEBUG_REGISTER,
        ReadHbpEnable = BuiltinSingleApiId.READ_HBPENABLE,
        WriteHbpEnable = BuiltinSingleApiId.WRITE_HBPENABLE,
        ReadHbp = BuiltinSingleApiId.READ_HBPADDR,
        WriteHbp = BuiltinSingleApiId.WRITE_HBPADDR,
        ReadCpuSetting = BuiltinSingleApiId.READ_CPUCONST,
        ReadSpregInitial = BuiltinSingleApiId.READ_SP_INITIAL,
        ReadCpuRegister = BuiltinSingleApiId.READ_REGISTER,
        ReadExCpuRegister = BuiltinSingleApiId.READ_EX_REGISTER,
        ReadCpuRegisters = BuiltinSingleApiId.READ_REGISTERS,
        WriteCpuRegister = BuiltinSingleApiId.WRITE_REGISTER,
        WriteExCpuRegister = BuiltinSingleApiId.WRITE_EX_REGISTER,
        ExecInstruction = BuiltinSingleApiId.EXEC_INSTRUCTION,
        LoadProgramSram = BuiltinSingleApiId.LOAD_PROGRAM_SRAM,
        VerifyProgramSram = BuiltinSingleApiId.VERIFY_PROGRAM_SRAM,
        DumpMemory = BuiltinSingleApiId.DUMP_MEMORY,
        StepIn = BuiltinSingleApiId.STEP_IN,
        SetDebugIfWaitParameter = BuiltinSingleApiId.SET_DEBUG_BOARD_WAIT,
        GetDebugIfWaitParameter = BuiltinSingleApiId.READ_DEBUG_BOARD_WAIT,
        ReadBoardInformation = BuiltinSingleApiId.READ_DEBUG_BOARD_INFO,
        LoadProgramSram2 = BuiltinSingleApiId.LOAD_PROGRAM_SDRAM,
        GetDebugIfClock = BuiltinSingleApiId.GET_DEBUG_IF_CLOCK,
        SetDebugIfClock = BuiltinSingleApiId.SET_DEBUG_IF_CLOCK,
        RestoreMemory = BuiltinSingleApiId.RESTORE_MEMORY,
        LoadProgramSram3 = BuiltinSingleApiId.LOAD_PROGRAM_BYTES,
        RestoreMemory2 = BuiltinSingleApiId.RESTORE_MEMORY_BYTES,
        VerifyProgramSram2 = BuiltinSingleApiId.VERIFY_PROGRAM_BYTES,
    }

    /// <summary>
    /// Single APIs inside the debug interface's handler set that are not target operations.
    /// </summary>
    public enum DebugInterfaceInternalApiId : uint
    {
        Notification = BuiltinSingleApiId.NOTIFY_VALUE,
    }

    /// <summary>
    /// Ids of the built-in stream APIs.
    /// </summary>
    public enum BuiltinStreamApiId : uint
    {
        SAMPLING_DATA = 0,
        ERROR_REPORT = 1,
    }

    public enum MtProxyInternalApiId : uint
    {
        ExtractErrorReport = BuiltinStreamApiId.ERROR_REPORT,
    }

    /// <summary>
    /// Parameter kinds of the USB debug interface's parameter read: target memory. It is the FPGA
    /// board's target memory interface too, so one memory read request serves both adapters.
    /// </summary>
    public enum ParameterTypeForMtProxyWithUsbDebugIf : uint
    {
        NUM_16 = (uint)Branoria.RapidScope.Plugin.DataInterface.Mt,
    }

    /// <summary>
    /// Indexes of the USB debug board's information words.
    /// </summary>
    public enum DevieInformationIndex : int
    {
        BordId = Branoria.RapidScope.FpgaCom.UsbDebugInterface.BoardInformation.BoardType,
        HardwareRev = Branoria.RapidScope.FpgaCom.UsbDebugInterface.BoardInformation.FirmwareType,
        ComplyTestFixtureRev = Branoria.RapidScope.FpgaCom.UsbDebugInterface.BoardInformation.FirmwareVersion,
        Count = Branoria.RapidScope.FpgaCom.UsbDebugInterface.BoardInformation.Size
    }

    /// <summary>
    /// Debug registers of the target. The parts name the hardware breakpoint (hold-back pulse)
    /// registers and the CPU setting and stack pointer registers in several ways; those names
    /// share one number.
    /// </summary>
    public enum MtDebugRegisterCommand : uint
    {
        FC0_CMD = 0x00,
        HbpProcessControl = FC0_CMD,
        Hbp0Enable = FC0_CMD,
        HoldBackPulseEnable = FC0_CMD,

        HW_BP_ADDR_0L = 0x01,
        HbpProcessAddress0 = HW_BP_ADDR_0L,
        Hbp0AddrLow = HW_BP_ADDR_0L,
        HoldBackPulseAddrLow = HW_BP_ADDR_0L,

        HW_BP_ADDR_0H = 0x02,
        HbpProcessAddress1 = HW_BP_ADDR_0H,
        Hbp0AddrHigh = HW_BP_ADDR_0H,
        HoldBackPulseAddrHigh = HW_BP_ADDR_0H,

        Setting0 = 0x03,
        CpuSettingLow = Setting0,
        Setting1 = 0x04,
        CpuSettingHigh = Setting1,

        SpregInitial0 = 0x05,
        SpregInitialLow = SpregInitial0,
        SpregInitial1 = 0x06,
        SpregInitialHigh = SpregInitial1,
    }

    public static class EncodeDefine
    {
        /// <summary>A response's ParameterId holds the API id above this bit.</summary>
        public const int ParameterIdApiIdShiftBit = 16;
    }

    public static class MtProxyConstants
    {
        public const uint BuiltinApiToken = 0;
        public const uint InvalidApiTokenValue = uint.MaxValue;
        /// <summary>Milliseconds between the "no error" reports of the error report streams.</summary>
        public const int ReportNoErrorInterval = 1000;
        public const int StreamQueueSize = 10000;
        /// <summary>An error report queue holding more than this many reports has no reader.</summary>
        public const int UnusedErrorReportQueueThreshold = 100;
        /// <summary>Target addresses from here on are external memory.</summary>
        public const uint ExtmemStartAddress = 0x10000;
        /// <summary>First byte of each main loop record the board sends.</summary>
        public const uint MainLoopDataStartMark = 0x55;
    }
}
