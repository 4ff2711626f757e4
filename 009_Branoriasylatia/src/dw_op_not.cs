/*
 * Replaces the top entry's Value with its bitwise complement, reusing the entry so its Type and
 * Size stay.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_not : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_not");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var first = stack.Pop();
            // On a long, 0 becomes -1 and 5 becomes -6.
            first.Value = ~first.Value;
            stack.Push(first);
        }
    }
}
