/*
 * Pops two entries and pushes the lower one back, with its Value set to the bitwise OR of both.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_or : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_or");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var first = stack.Pop();
            var second = stack.Pop();
            // Both operands are cut to their low 32 bits first, so the result is never negative:
            // -1 OR 0 gives 0xFFFFFFFF.
            second.Value = (uint)second.Value | (uint)first.Value;
            stack.Push(second);
        }
    }
}
