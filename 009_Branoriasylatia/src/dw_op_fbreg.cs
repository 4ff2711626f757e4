/*
 * Handles DW_OP_fbreg: adds a signed decimal offset to the current value of the frame-base
 * register and pushes the sum as a pointer-sized Address entry. The register comes from the
 * variable's DIE ancestors first and from its Variable ancestors second. Each private search walks
 * its parent chain up to the first node that has a frame base, or else to the root.
 */
using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_fbreg : DW_OP_reg
    {
        new private Regex _operationRegex = new Regex(@"DW_OP_fbreg\s+([+\-0-9]+)");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var offset = Convert.ToInt32(BackReference[1]);
            ExRegister frameBase;
            // The DIE search starts at the parent, so varDie must have one; it ends at the root
            // DIE when no ancestor has a frame base.
            var dieTemp = SearchTopParentDIE(varDie);
            if (dieTemp.FrameBase != ExRegister.None)
            {
                frameBase = dieTemp.FrameBase;
            }
            else
            {
                // Unlike the DIE search, this walk checks var itself before its parents.
                var varTemp = SearchTopParentVariable(var);
                if (varTemp.FrameBase != ExRegister.None)
                {
                    frameBase = varTemp.FrameBase;
                }
                else
                {
                    throw new ApplicationException("FrameBase for '" + var.Name + "' not found.");
                }
            }

            // A frame base holding 0x2000 with offset -16 gives address 0x1FF0.
            var targetIntAddress = (uint)(MtsimWrapper.MtsimGetExRegister(Util.ToExRegisterNum(frameBase)) + offset);
            var expr = new DwarfExpressionResult(DwarfExpressionResultType.Address, Constants.PointerSize, targetIntAddress);
            stack.Push(expr);
        }

        private DebugInfoDIE SearchTopParentDIE(DebugInfoDIE varDie)
        {
            var tempDie = varDie.Parent;
            while (tempDie.FrameBase == ExRegister.None && tempDie.Parent != null)
            {
                tempDie = tempDie.Parent;
            }

            return tempDie;
        }

        private Variable SearchTopParentVariable(Variable var)
        {
            var tempVar = var;
            while (tempVar.FrameBase == ExRegister.None && tempVar.Parent != null)
            {
                tempVar = tempVar.Parent;
            }

            return tempVar;
        }

        public override bool IsAddressOperation()
        {
            return true;
        }
    }
}
