/*
 * Replaces an address on top of the stack with the pointer-sized value stored there in simulator
 * memory. The popped entry must be an Address entry, and the bytes read are assembled
 * little-endian into a Value entry that keeps the address entry's Size.
 */
using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_deref : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_deref");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var expr = stack.Pop();
            // Only Address entries can be dereferenced; a Value or OptimizedOut entry throws
            // ApplicationException.
            if (expr.Type != DwarfExpressionResultType.Address)
            {
                throw new ApplicationException("invalid DW_OP_deref");
            }

            long derefedValue = 0;

            // Convert.ToUInt32 throws OverflowException for a negative address or one above uint
            // range.
            var addr = Convert.ToUInt32(expr.Address);
            var derefedBytes = new byte[Constants.PointerSize];
            MtsimWrapper.MtsimGetMemoryValue(addr, Convert.ToInt32(Constants.PointerSize), derefedBytes);
            for (var i = 0; i < Constants.PointerSize; i++)
            {
                // Byte i supplies bits 8*i upward, so bytes 0x34 then 0x12 give 0x1234.
                derefedValue += (long)derefedBytes[i] << (i * 8);
            }


            var derefedExpr = new DwarfExpressionResult(DwarfExpressionResultType.Value, expr.Size, derefedValue);
            stack.Push(derefedExpr);
        }
    }
}
