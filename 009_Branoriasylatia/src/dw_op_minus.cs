/*
 * Pops the subtrahend, then the minuend beneath it, and pushes the minuend entry back holding
 * their difference.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_minus : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_minus");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var first = stack.Pop();
            var second = stack.Pop();
            // Order matters: with lit8 pushed and then lit3, the result is 8 - 3 = 5.
            second.Value = second.Value - first.Value;
            stack.Push(second);
        }
    }
}
