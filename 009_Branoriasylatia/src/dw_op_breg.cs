/*
 * Handles DW_OP_bregN: reads the extended register named in the text, adds the signed decimal
 * offset that follows it, and pushes the sum as a pointer-sized Address entry. It derives from
 * DW_OP_reg for the register accessors.
 */
using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_breg : DW_OP_reg
    {
        /// <summary>
        /// Group 1 is the register name made of R and digits, and group 2 is the signed offset
        /// directly after it, so "R5-8" splits into "R5" and "-8".
        /// </summary>
        new private Regex _operationRegex = new Regex(@"DW_OP_breg\d+\s+([R0-9]+)([-+0-9]+)");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var targetIntAddress = 0u;
            var targetExRegister = Util.ToExRegisterNum(BackReference[1]);
            var offset = Convert.ToInt32(BackReference[2]);
            // A register holding 0x1000 with offset -8 gives address 0xFF8.
            targetIntAddress = (uint)(MtsimWrapper.MtsimGetExRegister(targetExRegister) + offset);
            var expr = new DwarfExpressionResult(DwarfExpressionResultType.Address, Constants.PointerSize, targetIntAddress);
            stack.Push(expr);
        }

        public override bool IsAddressOperation()
        {
            return true;
        }
    }
}
