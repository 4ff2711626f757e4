/*
 * Pops two stack entries, stores the bitwise exclusive-or of their values in the deeper one and
 * pushes it back.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_xor : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex("DW_OP_xor");
        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var b = stack.Pop();
            var a = stack.Pop();
            // Both values are cast to uint before combining. For example, 12 ^ 10 gives 6.
            a.Value = (uint) a.Value ^ (uint) b.Value;
            stack.Push(a);
        }
    }
}
