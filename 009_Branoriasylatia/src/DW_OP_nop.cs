/*
 * Matches the no-operation name and leaves the stack, the variable and the entry untouched.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_nop : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex("DW_OP_nop");
        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        /// <summary>
        /// Empty body: nothing is popped or pushed, so the stack depth is unchanged.
        /// </summary>
        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
        }
    }
}
