using System;

namespace Branoria.RapidScope.Plugin
{
    /// <summary>
    /// How the FPGA board and the controller treat a command packet. The builders also set the
    /// raw values 0x3505 (register and memory reads), 0x3906 (writes), 0x0004 (debug interface
    /// reset), 0x0201 (main loop reset), 0x0103 (divider, mode 0) and 0x0000 (FPGA reset); the
    /// bits below are chosen so that those values carry the flags the controller tests.
    /// The members of byte size are also the Command1 codes of the batch commands that use them.
    /// </summary>
    [Flags]
    public enum CommandType : uint
    {
        /// <summary>FPGA reset; no response.</summary>
        ResetFpga = 0x0000,

        /// <summary>Command1 code of the FPGA reset.</summary>
        RESET_FPGA = 0x0001,
        /// <summary>Asks for the init-complete notice again; answered by the controller itself
        /// once the commands queued before it are sent. Also its Command1 code.</summary>
        IssueInitComplete = 0x0002,
        RESEND_NOTIFICATION = IssueInitComplete,
        /// <summary>Command1 code of the FPGA information (version) reads.</summary>
        READ_FPGA = 0x0020,
        /// <summary>Command1 code of the debug interface: control registers, memory, divider.</summary>
        CONTROL_SYSTEM_REG_COMMAND = 0x0030,

        /// <summary>Runs in the board's interrupt; its response id comes in the interrupt slot.</summary>
        InterruptCommand = 0x0004,
        IssueInterruptCommand = InterruptCommand,
        /// <summary>Runs in the board's main loop; its response id comes in the main loop slot.</summary>
        MainLoopCommand = 0x0200,
        IssueMainLoopCommand = MainLoopCommand | 0x0001,
        ReadMainLoopBuffer = InterruptCommand | 0x0010,
        /// <summary>The command gets a request id and the board answers it.</summary>
        ResponseNeeded = 0x1000,
        NeedResponse = ResponseNeeded,
        /// <summary>Not sent: the controller answers with the first batch command's data.</summary>
        NoticeValue = 0x4000,
        /// <summary>The response goes to every node.</summary>
        Multicast = 0x8000,

        Passive = 0x3505,
        Active2 = 0x3906,
        BatchCommand_Interrupt_Response = 0x3D05,
        CONTROL_SYSTEM_REG_READ_COMMAND = Passive,
        CONTROL_SYSTEM_REG_AND_NOTIFY_VALUE_COMMAND = InterruptCommand | ResponseNeeded | NoticeValue,
        CONTROL_SYSTEM_REG_AND_WAIT_COMMAND = InterruptCommand | 0x0100,
        MtSetMainLoopReceivingStateCommand = MainLoopCommand | ResponseNeeded | 0x0001,
        UartReadCommand = InterruptCommand | ResponseNeeded | 0x0040,
        UartWriteCommand = InterruptCommand | ResponseNeeded | 0x0080,
    }

    /// <summary>
    /// The first byte of a batch command: what the board does.
    /// </summary>
    public enum Command1 : byte
    {
        ResetFpga = (byte)CommandType.RESET_FPGA,
        ResendNotification = (byte)CommandType.RESEND_NOTIFICATION,
        /// <summary>UART transfer.</summary>
        Uart = 0x0C,
        /// <summary>Writes a value into the board's tables (Command2 says which).</summary>
        WriteValue = 0x10,
        ProgramControl = 0x11,
        Wait = 0x12,
        UartWait = 0x13,
        Sampling = 0x1C,
        InterruptControl = 0x1D,
        ReadFpga = (byte)CommandType.READ_FPGA,
        DebugInterface = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
    }

    /// <summary>
    /// The second byte of a batch command. With <see cref="Command1.DebugInterface"/> it selects
    /// write (0x00) or read (0x01) of the control register in Addr; with
    /// <see cref="Command1.WriteValue"/> it selects the table written.
    /// </summary>
    public enum Command2 : byte
    {
        NODATA = 0x00,
        Write = NODATA,
        READ_FPGA_SPECIAL = 0x01,
        NOTIFY_VALUE = 0x02,
        ProgramTable = 0x03,
        ProgramIfCounter = 0x04,
        DataSram = 0x05,
        /// <summary>With <see cref="Command1.ReadFpga"/>: ORed with the version item number.</summary>
        VERSION = 0x80,
    }

    /// <summary>
    /// One step of a command packet.
    /// </summary>
    public struct BatchCommand
    {
        public byte Command1;
        public byte Command2;
        public ushort Addr;
        public uint Data;
    }
}
