/*
 * Represents an aggregate whose members become child variables placed at their member offsets from
 * its address. The aggregate itself reads as 0, reports size 0 and ignores writes.
 */
using System;
using System.Collections.Generic;

namespace Branoria.sylatia
{
    public class StructVariable : Variable
    {
        public StructVariable(uint pc, DebugInfoDIE varDie, DebugInfoDIE typeDie, string name, string expression, CallFrame frame, Variable parent, uint memberOffset) : base(pc, varDie, typeDie, name, expression, frame, parent, memberOffset)
        {
        }

        /// <summary>
        /// With Size 0, the base GetValueString formats this aggregate's address with the x0
        /// specifier, so it is shown without zero padding.
        /// </summary>
        protected override uint GetTypeSize()
        {
            return 0;
        }

        public override List<Variable> CreateChildren()
        {
            List<Variable> children = new List<Variable>();
            int anonymousStructCount = 0;
            int anonymousUnionCount = 0;
            // Members with neither a name nor a type are skipped. Unnamed struct or union members
            // are named first, so the child's name and expression are not null.
            foreach(DebugInfoDIE childDie in TypeDie.DIES) {
                if (childDie.Name == null) {
                    if (childDie.TypeDIE == null) {
                        continue;
                    }
                    SetAnonymousChildInfo(childDie, ref anonymousStructCount, ref anonymousUnionCount);
                }
                Variable childVariable = VariableCreater.CreateVariable(Pc, childDie, String.Format("{0}.{1}", Name, childDie.Name), childDie.Name, CallFrame, this, childDie.MemberOffset);
                children.Add(childVariable);
            }

            return children;
        }

        public override long GetValue()
        {
            return 0;
        }

        public override void SetValue(long value)
        {
        }
    }
}
