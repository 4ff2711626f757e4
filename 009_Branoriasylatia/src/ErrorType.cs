/*
 * Error kinds numbered consecutively from zero, with NoError as 0. The order has to match the
 * native definition named in the remarks, because inserting or reordering a member shifts every
 * later value.
 */
using System.Collections.Concurrent;

namespace Branoria.sylatia
{
    /// <summary>
    /// Error type definition.
    /// </summary>
    /// <remarks>Must be same as def_teng_error_kind() in emb_teng.c.</remarks>
    public enum ErrorType
    {
        NoError,
        FileLocked,
        OpenFileFailed,
        InvalidInputFormat,
        MemoryOverCapacity,
        UnrecognizedAsmSource,
        UndefinedSection,
        UndefinedLabel,
        UnreachableLabel,
        IncompatibleLabel,
        RedefinedLabel,
        OddProgramAddress,
        InvalidOperandValue,
        DataAreaExecution,
        RomOverFlow,
        RamOverFlow,
        DebugPortUsed,
        BoardConnection,
        InvalidSp,
        InitFailed
    }
}
