/*
 * Holds call-frame entries in a list-backed table, each with a PC range, an advance location, a
 * CFA offset, per-register offsets and its function name.
 */
using System;
using System.Collections.Generic;

namespace Branoria.sylatia
{
    public class DebugFrameTable : List<DebugFrameElement>
    {

    }

    public class DebugFrameElement
    {
        public DebugFrameElement()
        {
            RegOffsetList = new List<DebugFrameRegisterOffset>();
        }
        public UInt32 LowPc { get; set; }
        public UInt32 HighPc { get; set; }
        public UInt32 AdvanceLoc { get; set; }
        public int CfaOffset { get; set; }

        public List<DebugFrameRegisterOffset> RegOffsetList { get; set; }

        public string FuncName { get; set; }

        /// <summary>
        /// The size is the CFA offset plus 3 when FuncName matches the interrupt pattern and plus 2
        /// otherwise. For example, a CfaOffset of 4 gives 7 or 6. A negative CfaOffset makes
        /// Convert.ToUInt32 throw OverflowException.
        /// </summary>
        public UInt32 GetFrameSize()
        {
            if (Constants.InterruptFunctionRegex.IsMatch(FuncName))
            {
                return Convert.ToUInt32(CfaOffset) + 3;
            }
            else
            {
                return Convert.ToUInt32(CfaOffset) + 2;
            }
        }
    }

}
