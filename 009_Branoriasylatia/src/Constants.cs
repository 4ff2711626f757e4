/*
 * Shared fixed values for the debugger: default MI thread and group ids, sentinel values, helper
 * window names and captions, expression markers, fixed code addresses and simulator-wrapper error
 * codes.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia {
    public static class Constants {
        public static readonly int DefaultPid = 0;
        public static readonly string DefaultThreadGroup = "i1";
        public static readonly int DefaultThreadId = 1;
        public static readonly string ThreadName = "Main Thread";
        public static readonly uint PointerSize = 2;
        public static readonly uint IntSize = 2;
        /// <summary>
        /// InvalidOpcode, InvalidPc, MtsimFailed, InvalidAddress and MaxPc all equal uint.MaxValue,
        /// so a comparison cannot tell which sentinel produced a value.
        /// </summary>
        public static readonly uint InvalidOpcode = 0xffffffff;
        public static readonly uint InvalidPc = 0xffffffff;
        public static readonly uint MtsimFailed = 0xffffffff;

        public static readonly ulong InvalidFileId = 0;

        public static readonly string MemoryWindowExe = "RaldeNo.exe";
        /// <summary>
        /// This caption and PeripheralWindowCaption are the exact titles CloseWindow looks up with
        /// FindWindow to close the helper windows.
        /// </summary>
        public static readonly string MemoryWindowCaption = "Memory Window";

        public static readonly string PeripheralWindowExe = "PeripheralWindow.exe";
        public static readonly string PeripheralWindowCaption = "PeripheralWindow";

        public static readonly string RegisterMark = "$";

        public static readonly string RegisterVariableName = "$reg";
        public static readonly string GlobalVariableName = "$global";

        public static readonly string AddressOperator = "&";
        public static readonly string DereferenceOperator = "*";

        /// <summary>
        /// The only const among the uint sentinels here, so it can appear in case labels and
        /// optional-parameter defaults.
        /// </summary>
        public const uint InvalidAddress = 0xffffffff;

        /// <summary>
        /// 16 bits wide, unlike the 32-bit uint opcode sentinels.
        /// </summary>
        public static readonly ushort SoftwareBreakpointOpcode = 0xfffb;

        /// <summary>
        /// Anchored at both ends, so it matches only "__nmi_handler" or "__irq_handler" exactly.
        /// </summary>
        public static readonly Regex InterruptFunctionRegex = new Regex(@"^__(nmi|irq)_handler$");

        public static readonly string NoAddressMessage = "Attempt to take address of register or constant.";

        public static readonly int InvalidDwarfRegNum = 0;

        public static readonly string OptimizedOut = "<optimized out>";
        public static readonly string SyntheticPointer = "<synthetic pointer>";
        public static readonly int MalformedConstantValueLength = 20;
        /// <summary>
        /// Equals 2^64, one more than ulong.MaxValue.
        /// </summary>
        public static readonly decimal MalformedValueOffset = 18446744073709551616M;

        public static readonly string BoolTrueString = "true";
        public static readonly string BoolFalseString = "false";

        public static readonly uint ResetAddress = 0;
        public static readonly uint InitAddress = 8;
        public static readonly uint ExitAddress = 26;
        public static readonly int InvalidBpIndex = -1;

        public static readonly uint MinPc = 0;
        public static readonly uint MaxPc = 0xffffffff;
        public static readonly int OpcodeSize = 2;

        /// <summary>
        /// The three wrapper error codes are negative, so they cannot collide with zero or positive
        /// results.
        /// </summary>
        public static readonly int MtsimWrapperUninitializedError = -10;
        public static readonly int MtsimWrapperLoadHookError = -11;
        public static readonly int MtsimWrapperServerConnectionError = -12;

        public static readonly int CheckConnectivityInterval = 500;

        public static readonly string AnonymousStructName = "<anonymous struct>";
        public static readonly string AnonymousUnionName = "<anonymous union>";

        /// <summary>
        /// These last four are mutable static fields, not readonly, so any code can reassign them
        /// at run time.
        /// </summary>
        public static uint AddressMaxValue = 0xffffffff;
        public static string EntoryPointFuncName = "main";
        public static string StackCheckGuardName = "__stack_chk_guard";
        public static int InvalidExitCode = -1;
    }
}
