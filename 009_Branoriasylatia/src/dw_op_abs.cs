/*
 * Replaces the top stack entry's Value with its absolute value, reusing the same entry object so
 * its Type and Size carry over.
 */
using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_abs : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_abs");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var expr = stack.Pop();
            // Math.Abs throws OverflowException for long.MinValue, and Pop on an empty stack
            // throws InvalidOperationException.
            expr.Value = Math.Abs(expr.Value);
            stack.Push(expr);
        }
    }
}
