/*
 * Logically shifts the lower entry's Value right by the top entry's Value, filling with zero bits,
 * and pushes the lower entry back.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_shr : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_shr");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var first = stack.Pop();
            var second = stack.Pop();
            // The ulong cast makes the shift fill with zeros, so -8 shifted by 1 gives
            // 0x7FFFFFFFFFFFFFFC, where DW_OP_shra gives -4.
            second.Value = (long)((ulong)second.Value >> (int)first.Value);
            stack.Push(second);
        }
    }
}
