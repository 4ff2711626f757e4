/*
 * Handles DW_OP_consts: parses the signed decimal constant after the opcode and pushes it as a
 * Value entry whose Size is the variable's type size.
 */
using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_consts : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_consts\s+([-+]?[0-9]+)");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            // The pattern allows an optional leading sign, so "-12" gives -12 and "+12" gives 12.
            var value = Convert.ToInt64(BackReference[1]);
            var expr = new DwarfExpressionResult(DwarfExpressionResultType.Value, stack.GetTargetTypeSize(var), value);
            stack.Push(expr);
        }
    }
}
