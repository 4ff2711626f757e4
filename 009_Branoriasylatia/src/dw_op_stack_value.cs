/*
 * Accepts DW_OP_stack_value so that expressions containing it parse; running it leaves the stack
 * and each entry unchanged.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_stack_value : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_stack_value");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {

        }
    }
}
