/*
 * Represents a name whose value comes from the DIE's ConstValue, such as an enumerator, so it
 * never reads target memory and is always treated as within range.
 */
using System;

namespace Branoria.sylatia
{
    public class ConstantVariable : Variable
    {
        public ConstantVariable(uint pc, DebugInfoDIE varDie, DebugInfoDIE typeDie, string name, string expression, CallFrame frame, Variable parent, uint memberOffset) : base(pc, varDie, typeDie, name, expression, frame, parent, memberOffset)
        {
            // An enumerator takes its encoding, size and type from its parent's type DIE, and its
            // name is prefixed with that type name and a dot.
            if (varDie.Tag == DIETag.enumerator) {
                Encoding = varDie.Parent.TypeDIE.Encoding;
                Size = varDie.Parent.TypeDIE.Size;
                Type = varDie.Parent.TypeDIE.Name;
                Name = String.Format("{0}.{1}", Type, Name);
            }
            // Set after the base constructor, overriding any range lookup it made from the program
            // counter.
            RangeType = RangeType.WithinRange;
        }

        public override string GetValueString()
        {
            long value = GetValue();
            return FormatValueString(value, DisplayFormat);
        }

        public override long GetValue()
        {
            return VarDie.ConstValue.Value;
        }

        public override void SetValue(long value)
        {
        }
    }
}
