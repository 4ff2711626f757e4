/*
 * Handles DW_OP_constu: the hexadecimal constant after the opcode is pushed as a Value entry sized
 * to the variable's type.
 */
using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_constu : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_constu\s+(0x[A-Fa-f0-9]+)");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            // Base-16 parsing accepts the captured 0x prefix, so "0x10" gives 16.
            var value = Convert.ToInt64(BackReference[1], 16);
            var expr = new DwarfExpressionResult(DwarfExpressionResultType.Value, stack.GetTargetTypeSize(var), value);
            stack.Push(expr);
        }
    }
}
