/*
 * Pops two stack entries and pushes the deeper one back holding 1 when its value is strictly less
 * than the top value, otherwise 0.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_lt : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex("DW_OP_lt");
        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            // With 7 pushed and then 2, lhs is 7 and rhs is 2, so 7 < 2 fails and 0 is pushed.
            var rhs = stack.Pop();
            var lhs = stack.Pop();
            if (lhs.Value < rhs.Value)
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
