/*
 * Pops the divisor and the dividend beneath it, then pushes the dividend entry back holding the
 * remainder.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_mod : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_mod");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var first = stack.Pop();
            var second = stack.Pop();
            // C# % keeps the dividend's sign, so -7 % 3 gives -1; a zero divisor throws
            // DivideByZeroException.
            second.Value = second.Value % first.Value;
            stack.Push(second);
        }
    }
}
