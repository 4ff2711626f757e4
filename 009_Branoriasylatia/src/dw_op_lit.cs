/*
 * Handles DW_OP_litN: the decimal digits that end the opcode name are pushed as a Value entry
 * sized to the variable's type.
 */
using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_lit : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_lit(\d+)");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            // For DW_OP_lit7 the capture is "7", which is pushed as 7.
            var value = Convert.ToInt64(BackReference[1]);
            var expr = new DwarfExpressionResult(DwarfExpressionResultType.Value, stack.GetTargetTypeSize(var), value);
            stack.Push(expr);
        }
    }
}
