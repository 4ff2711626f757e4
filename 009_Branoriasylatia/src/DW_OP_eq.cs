/*
 * Pops two stack entries, tests their values for equality and pushes the deeper entry back holding
 * 1 or 0, so the stack shrinks by one.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_eq : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex("DW_OP_eq");
        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            // The top entry is the right operand. The entry below it is reused to carry the
            // result.
            var rhs = stack.Pop();
            var lhs = stack.Pop();
            if (lhs.Value == rhs.Value)
            {
                lhs.Value = 1;
            }
            else
            {
                lhs.Value = 0;
            }
            stack.Push(lhs);
        }
    }
}
