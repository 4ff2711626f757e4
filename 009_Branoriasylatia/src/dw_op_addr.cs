/*
 * Handles DW_OP_addr text: the hexadecimal address after the opcode becomes a pointer-sized
 * Address entry, and the operation reports itself as address-producing, so an expression that
 * starts with it begins as an address expression.
 */
using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_addr : DW_OP_reg
    {
        private Regex _operationRegex = new Regex(@"DW_OP_addr\s+(0x[A-Fa-f0-9]+)");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            // The capture keeps its 0x prefix, which base-16 Convert.ToUInt32 accepts; an address
            // above uint range throws OverflowException.
            var targetIntAddress = Convert.ToUInt32(BackReference[1], 16);
            var expr = new DwarfExpressionResult(DwarfExpressionResultType.Address, Constants.PointerSize, targetIntAddress);
            stack.Push(expr);
        }

        public override bool IsAddressOperation()
        {
            return true;
        }

    }
}
