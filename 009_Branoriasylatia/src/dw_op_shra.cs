/*
 * Arithmetically shifts the lower entry's Value right by the top entry's Value and pushes the
 * lower entry back.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_shra : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_shra");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var first = stack.Pop();
            var second = stack.Pop();
            // Shifting a signed long copies the sign bit, so -8 shifted by 1 gives -4.
            second.Value = second.Value >> (int)first.Value;
            stack.Push(second);
        }
    }
}
