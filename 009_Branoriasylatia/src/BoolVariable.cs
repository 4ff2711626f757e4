/*
 * Shows a boolean variable as the true or false string from Constants. It reads target memory when
 * its location is an address expression; otherwise it treats the evaluated location result, held
 * in Addr, as the value itself.
 */
using System;

namespace Branoria.sylatia
{
    public class BoolVariable : Variable
    {
        public BoolVariable(uint pc, DebugInfoDIE varDie, DebugInfoDIE typeDie, string name, string expression, CallFrame frame, Variable parent, uint memberOffset) : base(pc, varDie, typeDie, name, expression, frame, parent, memberOffset)
        {
        }
        
        public override string GetValueString()
        {
            string result = null;
            switch (RangeType) {
                case RangeType.OutOfRange:
                    result = Constants.OptimizedOut;
                    break;
                case RangeType.WithinRange:
                    long boolValue = 0;
                    // For an address expression Addr is a memory location, and UInt32.MaxValue
                    // there means it could not be resolved.
                    if (Range.DwarfExpression.IsAddressExpression()) {
                        if (Addr == UInt32.MaxValue) {
                            result = Constants.OptimizedOut;
                        }
                        else {
                            boolValue = GetValue();
                            result = FormatBoolValue(boolValue);
                        }
                    }
                    else {
                        // The location expression yields the value, which the base constructor
                        // stored in Addr, so any non-zero result shows as true.
                        result = FormatBoolValue(Addr);
                    }
                    break;
            }
            return result;
        }

        protected string FormatBoolValue(long boolValue)
        {
            if(boolValue == 0) {
                return Constants.BoolFalseString;
            }
            else {
                return Constants.BoolTrueString;
            }
        }
    }
}
