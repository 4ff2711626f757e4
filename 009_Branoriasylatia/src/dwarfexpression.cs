/*
 * Holds the parsed operations of one location expression and runs them on a fresh stack each time
 * a result is needed, so register and memory reads reflect the simulator at that moment.
 * EvaluateExpression and IsPiecedExpression both go through DoOperations, which also updates the
 * address flag. The register getters and IsChangable look only at the first operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branoria.sylatia
{
    public class DwarfExpression
    {
        private List<IDwarfOperation> _operations;

        private bool _isAddressExpression;
        public DwarfExpression(string[] operationStrs)
        {
            _operations = new List<IDwarfOperation>();

            foreach (var op in operationStrs)
            {
                _operations.Add(DwarfOperationManager.Instance.FindDwarfOperation(op));
            }

            // The flag starts true when the first operation is addr, breg or fbreg; an empty array
            // makes First throw InvalidOperationException.
            _isAddressExpression = _operations.First().IsAddressOperation();
        }

        public DwarfExpression(List<IDwarfOperation> operations)
        {
            _operations = operations;
        }

        public DwarfExpression Duplicate()
        {
            // The copy shares the same list and operation objects, and its address flag stays
            // false until DoOperations runs on it.
            return new DwarfExpression(_operations);
        }

        public long EvaluateExpression(Variable var, DebugInfoDIE varDie)
        {
            var stack = DoOperations(var, varDie);
            var expr = stack.EvaluateExpression(var, varDie);
            return expr;
        }

        protected DwarfOperationStack DoOperations(Variable var, DebugInfoDIE varDie)
        {
            var stack = new DwarfOperationStack();
            foreach (var op in _operations)
            {
                op.DoOperate(stack, var, varDie);
            }

            // First on a stack yields the most recently pushed entry; an empty stack at this point
            // throws InvalidOperationException.
            SetIsAddressExpression(stack.First().Type == DwarfExpressionResultType.Address);
            return stack;
        }

        public bool IsAddressExpression()
        {
            return _isAddressExpression;
        }

        public void SetIsAddressExpression(bool isAddress)
        {
            _isAddressExpression = isAddress;
        }

        public bool IsPiecedExpression(Variable var, DebugInfoDIE varDie)
        {
            var stack = DoOperations(var, varDie);
            return stack.Any(op => op.IsPieced);
        }

        /// <summary>
        /// Returns the same as GetTargetRegisterSize: 1 or 2 for a register-based first operation,
        /// 0 otherwise.
        /// </summary>
        public int GetDataSize()
        {
            return _operations.First().GetTargetRegisterSize();
        }

        public RegisterNum GetTargetRegisterNum()
        {
            return _operations.First().GetTargetRegisterNum();
        }

        public ExRegisterNum GetTargetExRegisterNum()
        {
            return _operations.First().GetTargetExRegisterNum();
        }

        public bool IsChangable()
        {
            // True for DW_OP_reg and also for addr, breg and fbreg, which derive from it.
            return _operations.First() is DW_OP_reg;
        }

        public int GetTargetRegisterSize()
        {
            return _operations.First().GetTargetRegisterSize();
        }
    }
}
