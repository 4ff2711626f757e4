/*
 * Handles DW_OP_plus_uconst: adds the hexadecimal constant after the opcode to the top entry's
 * Value and pushes that entry back.
 */
using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_plus_uconst : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_plus_uconst\s+(0x[A-Fa-f0-9]+)");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var first = stack.Pop();
            // Base-16 parsing accepts the 0x prefix in the capture, so 0x10 adds 16.
            var value = Convert.ToInt64(BackReference[1], 16);
            first.Value += value;
            stack.Push(first);
        }
    }
}
