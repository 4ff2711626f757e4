/*
 * Pops two stack entries and pushes the deeper one back holding 1 when the two values differ,
 * otherwise 0.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_ne : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex("DW_OP_ne");
        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            // With 4 pushed twice, the values match, so the reused lhs entry is pushed holding 0.
            var rhs = stack.Pop();
            var lhs = stack.Pop();
            if (lhs.Value != rhs.Value)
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
