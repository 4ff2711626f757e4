/*
 * Shifts the lower entry's Value left by the top entry's Value and pushes the lower entry back.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_shl : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_shl");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var first = stack.Pop();
            var second = stack.Pop();
            // C# uses only the low six bits of a long shift count, so a count of 64 leaves the
            // value unchanged.
            second.Value = second.Value << (int)first.Value;
            stack.Push(second);
        }
    }
}
