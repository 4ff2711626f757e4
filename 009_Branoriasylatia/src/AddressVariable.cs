/*
 * Presents the address of another variable as a read-only two-byte unsigned value. The constructor
 * copies the source's Addr, and GetValue reads the source's Addr again on every call.
 * GetValueString walks the source's range state to choose between a hex address, the optimized-out
 * marker and the no-address message.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace Branoria.sylatia
{
    public class AddressVariable : Variable
    {
        /// <summary>
        /// The variable whose location is shown; every value lookup goes through it.
        /// </summary>
        private Variable SourceVariable;

        /// <summary>
        /// Passes null DIEs to the base, so the base constructor skips type setup and location
        /// evaluation; Addr stays UInt32.MaxValue until it is copied from the source below.
        /// </summary>
        public AddressVariable(uint pc, string name, string expression, CallFrame frame, Variable source) : base(pc, null, null, name, expression, frame, null, 0)
        {
            Type = "address";
            Size = 2;
            Encoding = TypeEncoding.unsigned_short;
            SourceVariable = source;
            Addr = SourceVariable.Addr;
        }

        public override List<Variable> CreateChildren()
        {
            return null;
        }

        public override long GetValue()
        {
            return SourceVariable.Addr;
        }

        public override void SetValue(long value)
        {
        }

        public override string GetValueString()
        {
            string result = null;
            switch (SourceVariable.RangeType) {
                case RangeType.OutOfRange:
                    result = Constants.OptimizedOut;
                    break;
                case RangeType.WithinRange:
                    // A variable with a constant value has no storage, so there is no address to
                    // show.
                    if (SourceVariable.VarDie.ConstValue != null) {
                        result = Constants.NoAddressMessage;
                    }
                    else {
                        // UInt32.MaxValue marks an address that could not be resolved. In that
                        // case an address expression is evaluated again and its result is shown,
                        // while any other location has no memory address.
                        if (SourceVariable.Addr != UInt32.MaxValue) {
                            result = GetHexValue(GetValue());
                        }
                        else {
                            if (SourceVariable.Range.DwarfExpression.IsAddressExpression()) {
                                var address = SourceVariable.Range.DwarfExpression.EvaluateExpression(SourceVariable, SourceVariable.VarDie);
                                if (address == UInt32.MaxValue) {
                                    result = Constants.OptimizedOut;
                                }
                                else {
                                    result = GetHexValue(address);
                                }
                            }
                            else {
                                result = Constants.NoAddressMessage;
                            }
                        }
                    }
                    break;
            }
            return result;
        }
    }
}
