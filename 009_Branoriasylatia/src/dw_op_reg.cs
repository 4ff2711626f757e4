/*
 * Handles DW_OP_regN and is the base of the addr, breg and fbreg operations. AfterParse turns the
 * register text into a normal and an extended register number and a size of 1 or 2. DoOperate
 * reads that register from the simulator and pushes its contents as a Value sized to the
 * variable's type, and the getters hand the parsed register to DwarfExpression.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_reg : DwarfOperationBase
    {
        /// <summary>
        /// Group 1 is the register name, made of R and digits, after the opcode and whitespace.
        /// </summary>
        private Regex _operationRegex = new Regex(@"DW_OP_reg\d+\s+([R0-9]+)");
        protected RegisterNum _targetRegisterNum = RegisterNum.None;
        protected ExRegisterNum _targetExRegisterNum = ExRegisterNum.None;
        /// <summary>
        /// 1 when the text names a normal register and 2 otherwise; it stays 0 until AfterParse
        /// runs.
        /// </summary>
        protected int _targetRegisterSize;

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            long targetIntVal = 0;
            if (_targetRegisterSize == 1)
            {
                targetIntVal = MtsimWrapper.MtsimGetRegister(_targetRegisterNum);
            }
            else
            {
                targetIntVal = MtsimWrapper.MtsimGetExRegister(_targetExRegisterNum);
            }
            var expr = new DwarfExpressionResult(DwarfExpressionResultType.Value, stack.GetTargetTypeSize(var), targetIntVal);
            stack.Push(expr);
        }

        public override int GetTargetRegisterSize()
        {
            return _targetRegisterSize;
        }

        public override RegisterNum GetTargetRegisterNum()
        {
            return _targetRegisterNum;
        }

        public override ExRegisterNum GetTargetExRegisterNum()
        {
            return _targetExRegisterNum;
        }

        public override void AfterParse()
        {
            var regStr = BackReference[1];
            _targetRegisterNum = Util.ToRegisterNum(regStr);
            _targetExRegisterNum = Util.ToExRegisterNum(regStr);
            // A name that ToRegisterNum does not recognize is treated as an extended register.
            if (_targetRegisterNum != RegisterNum.None)
            {
                _targetRegisterSize = 1;

            }
            else
            {
                _targetRegisterSize = 2;
            }
        }

    }
}
