/*
 * Negates the Value of the top entry in place and pushes the same entry back, keeping its Type and
 * Size.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_neg : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_neg");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var first = stack.Pop();
            // For example, 5 becomes -5.
            first.Value = -first.Value;
            stack.Push(first);
        }
    }
}
