/*
 * Pops two stack entries and pushes the deeper one back holding 1 when its value is at least the
 * top value, otherwise 0.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_ge : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex("DW_OP_ge");
        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            // Pop order matters: with 5 pushed and then 3, lhs is 5 and rhs is 3, so 5 >= 3 pushes
            // 1.
            var rhs = stack.Pop();
            var lhs = stack.Pop();
            if (lhs.Value >= rhs.Value)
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
