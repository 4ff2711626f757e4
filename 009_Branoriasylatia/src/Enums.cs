using System;

namespace Branoria.sylatia
{
    /// <summary>
    /// Type of command that <code>DebugContext</code> distingishes.
    /// </summary>
    public enum CommandType
    {
        CONSOLE_COMMAND,
        MI_COMMAND,
    }

    /// <summary>
    /// Represents the type of interpreter to be used.
    /// </summary>
    public enum InterpreterType
    {
        /// <summary>Console mode.</summary>
        CONSOLE_MODE,

        /// <summary>MI mode.</summary>
        MI_MODE,
    }

    /// <summary>
    /// Format for memory data to be displayed in Tools window.
    /// </summary>
    public enum DisplayFormat
    {
        /// <summary>Normal format.</summary>
        Normal,

        /// <summary>Hexdecimal format.</summary>
        Hex,

        /// <summary>Normal and hexdecimal format.</summary>
        Both
    }

    /// <summary>
    /// Represents registers to be displayed in Tools window.
    /// </summary>
    public enum DisplayRegister
    {
        pc,
        /// <summary>
        /// Value 1 is skipped on purpose. sp = 2 lines up with ExRegisterNum.SP = ER2, and flag
        /// through r15 follow as 3 to 15.
        /// </summary>
        sp = 2,
        flag,
        r4,
        r5,
        r6,
        r7,
        r8,
        r9,
        r10,
        r11,
        r12,
        r13,
        r14,
        r15,
        /// <summary>
        /// Count equals r15 (15), the highest register value, not the number of entries.
        /// </summary>
        Count = r15,
        None = -1,
    }

    /// <summary>
    /// Step commands.
    /// </summary>
    public enum StepMode
    {
        Line, /// <summary>Step in a line.</summary>
        Instruction, /// <summary>Step in an instruction.</summary>
    }

    /// <summary>
    /// Encodings for variable type.
    /// </summary>
    public enum TypeEncoding
    {
        /// <summary>
        /// None = 0, so a default-initialised field means no encoding.
        /// </summary>
        None = 0,
        signed_char,
        unsigned_char,
        signed_short,
        unsigned_short,
        signed,
        unsigned,
        boolean,
    }

    /// <summary>
    /// Register numbers.
    /// </summary>
    public enum RegisterNum
    {
        R0,
        R1,
        R2,
        R3,
        R4,
        R5,
        R6,
        R7,
        R8,
        R9,
        R10,
        R11,
        R12,
        R13,
        R14,
        R15,
        /// <summary>
        /// None = -1 stays out of the 0 to 15 range of real register numbers.
        /// </summary>
        None = -1,
    }

    /// <summary>
    /// Register numbers of extended register for debug.
    /// </summary>
    public enum ExRegister
    {
        /// <summary>
        /// Each entry names a pair of 8-bit registers read as one wider value, high register first.
        /// </summary>
        None = 0,
        R1R0,
        R3R2,
        R5R4,
        R7R6,
        R9R8,
        R11R10,
        R13R12,
        R15R14,
    }


    /// <summary>
    /// Range type between current PC and destination address in a GNU_call_site_parameter.
    /// </summary>
    public enum RangeType
    {
        INVALID = -1,
        OutOfRange = 0,
        WithinRange,
    }

    /// <summary>
    /// Register numbers of extended register for debug.
    /// </summary>
    public enum ExRegisterNum
    {
        /// <summary>
        /// PC and ER0 share the value 0, and SP and ER2 share 2, so a switch cannot have both names
        /// as separate cases.
        /// </summary>
        ER0 = 0,
        PC = ER0,
        ER2 = 2, SP = ER2,
        ER4 = 4,
        ER6 = 6,
        ER8 = 8,
        ER10 = 10,
        ER12 = 12,
        ER14 = 14,
        None = -1,
    }
}
