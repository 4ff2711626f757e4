/*
 * Pops the top two entries and pushes the lower one back, with its Value replaced by the product
 * of both Values.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_mul : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_mul");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var first = stack.Pop();
            var second = stack.Pop();
            // The lower entry keeps its Type and Size, so 6 beneath 7 gives 42 at the lower
            // entry's Size.
            second.Value = second.Value * first.Value;
            stack.Push(second);
        }
    }
}
