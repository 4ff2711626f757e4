/*
 * Turns an operation's text into a parsed operation object. A single static instance holds one
 * prototype of each supported class in a fixed order. FindDwarfOperation picks the first prototype
 * whose class name prefixes the text, makes a fresh instance of that class and parses the text
 * into it, so the prototypes never hold parsed state.
 */
using System.Collections.Generic;
using System.Linq;

namespace Branoria.sylatia
{
    public class DwarfOperationManager
    {
        /// <summary>
        /// Created once, when the class is first used; all callers share its prototype list.
        /// </summary>
        public static readonly DwarfOperationManager Instance = new DwarfOperationManager();
        /// <summary>
        /// These prototypes are compared and cloned, but never parsed or run.
        /// </summary>
        private readonly List<IDwarfOperation> _operationClasses = new List<IDwarfOperation>();

        /// <summary>
        /// Matching is by class name prefix and the first match wins, so order matters: a name
        /// that is the prefix of a longer one (plus of plus_uconst, shr of shra) comes after it.
        /// </summary>
        private DwarfOperationManager()
        {
            _operationClasses.Add(new DW_OP_addr());
            _operationClasses.Add(new DW_OP_fbreg());
            _operationClasses.Add(new DW_OP_breg());
            _operationClasses.Add(new DW_OP_reg());
            _operationClasses.Add(new DW_OP_lit());
            _operationClasses.Add(new DW_OP_consts());
            _operationClasses.Add(new DW_OP_constu());
            _operationClasses.Add(new DW_OP_stack_value());
            _operationClasses.Add(new DW_OP_deref());
            _operationClasses.Add(new DW_OP_piece());
            _operationClasses.Add(new DW_OP_abs());
            _operationClasses.Add(new DW_OP_and());
            _operationClasses.Add(new DW_OP_div());
            _operationClasses.Add(new DW_OP_minus());
            _operationClasses.Add(new DW_OP_mod());
            _operationClasses.Add(new DW_OP_mul());
            _operationClasses.Add(new DW_OP_neg());
            _operationClasses.Add(new DW_OP_not());
            _operationClasses.Add(new DW_OP_or());
            _operationClasses.Add(new DW_OP_plus_uconst());
            _operationClasses.Add(new DW_OP_plus());
            _operationClasses.Add(new DW_OP_shl());
            _operationClasses.Add(new DW_OP_shra());
            _operationClasses.Add(new DW_OP_shr());
            _operationClasses.Add(new DW_OP_xor());
            _operationClasses.Add(new DW_OP_eq());
            _operationClasses.Add(new DW_OP_ge());
            _operationClasses.Add(new DW_OP_gt());
            _operationClasses.Add(new DW_OP_le());
            _operationClasses.Add(new DW_OP_lt());
            _operationClasses.Add(new DW_OP_ne());
            _operationClasses.Add(new DW_OP_nop());
        }

        public IDwarfOperation FindDwarfOperation(string operationStr)
        {
            // First throws InvalidOperationException when no class name prefixes the text, such as
            // an operation name that is not in the list.
            var operation = _operationClasses.First(op => op.IsOperationMatch(operationStr)).CreateNew();
            // Parsing runs the class's pattern and its AfterParse hook before the caller gets the
            // operation.
            operation.ParseOperation(operationStr);
            return operation;
        }
    }
}
