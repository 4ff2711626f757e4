/*
 * Presents the object a pointer variable points at as a variable of its own. Address, type, size,
 * encoding and child count are taken from the pointer's PointDst when constructed. Value, value
 * text and children are read through PointDst on each call, and SetValue ignores writes.
 */
using System;
using System.Collections.Generic;

namespace Branoria.sylatia
{
    public class DereferenceVariable : Variable
    {
        private PointerVariable SourceVariable;

        public DereferenceVariable(
            UInt32 pc, string name, string expression, CallFrame frame, PointerVariable source) :
            base(pc, null, null, name, expression, frame, null, 0)
        {
            this.SourceVariable = source;

            this.Addr = this.SourceVariable.PointDst.Addr;
            this.Type = this.SourceVariable.PointDst.Type;
            this.Size = this.SourceVariable.PointDst.Size;
            this.Encoding = this.SourceVariable.PointDst.Encoding;
            this.NumChild = this.SourceVariable.PointDst.NumChild;
        }

        public override List<Variable> CreateChildren()
        {
            return this.SourceVariable.PointDst.CreateChildren();
        }

        public override long GetValue()
        {
            return this.SourceVariable.PointDst.GetValue();
        }

        public override void SetValue(long value)
        {
            //NOP
        }

        public override string GetValueString()
        {
            // When the pointer's DIE carries a constant value it has no address, so the no-address
            // message is shown instead of a value.
            if (this.SourceVariable.VarDie.ConstValue != null)
            {
                return Constants.NoAddressMessage;
            }
            return this.SourceVariable.PointDst.GetValueString();
        }
    }
}
