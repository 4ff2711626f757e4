/*
 * Exposes CPU registers as variables whose values are read live through MtsimWrapper on each
 * GetValue call. A root instance, one with no parent, is a "{...}" node with 15 children, taken in
 * declaration order from the DisplayRegister values other than None. Each child parses its
 * register from the expression text after removing "$". It then reads pc, sp, the flags or a
 * numbered register.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace Branoria.sylatia
{
    public class RegisterVariable : Variable
    {
        public DisplayRegister Register = DisplayRegister.None;

        public RegisterVariable(uint pc, string name, string expression, CallFrame frame, RegisterVariable parent) : base(pc, null, null, name, expression, frame, parent, 0)
        {
            DisplayRegister reg = DisplayRegister.None;
            // The parse ignores case. If it fails, TryParse sets reg to the enum's default value.
            Enum.TryParse(expression.Replace("$", ""), true, out reg);
            Register = reg;
            Type = "register";
            RangeType = RangeType.WithinRange;
            // pc and sp are shown as 4-byte unsigned values, and every other register as one
            // unsigned byte.
            if ((reg == DisplayRegister.pc) || (reg == DisplayRegister.sp)) {
                Size = 4;
                Encoding = TypeEncoding.unsigned_short;
            }
            else {
                Size = 1;
                Encoding = TypeEncoding.unsigned_char;
            }

            // Only the root gets the fixed expression and child count; children keep the name
            // passed in.
            if (parent == null) {
                Name = name;
                Expression = Constants.RegisterVariableName;
                NumChild = 15;
            }
        }

        public override List<Variable> CreateChildren()
        {
            List<Variable> children = new List<Variable>();
            if (Parent == null) {
                int count = 0;
                foreach (DisplayRegister display in Enum.GetValues(typeof(DisplayRegister))) {
                    if (display != DisplayRegister.None) {
                        // Stops at 15 registers to match the NumChild set on the root.
                        if (count == 15) {
                            break;
                        }
                        // The format uses only argument 1, so displayName is "$" followed by the
                        // enum member name, such as "$sp".
                        var displayName = String.Format("${1}", Name, display.ToString());
                        var variable = new RegisterVariable(Pc, String.Format("{0}.{1}", Name, displayName), displayName, CallFrame, this);
                        children.Add(variable);
                        count++;
                    }
                }
            }
            return children;
        }

        public override long GetValue()
        {
            long val = 0;
            switch (Register) {
                case DisplayRegister.pc:
                    val = MtsimWrapper.MtsimGetPc();
                    break;
                case DisplayRegister.sp:
                    val = MtsimWrapper.MtsimGetSp();
                    break;
                case DisplayRegister.flag:
                    val = MtsimWrapper.MtsimGetFlags();
                    break;
                case DisplayRegister.None:
                    break;
                default:
                    // Any other member is cast to RegisterNum by its numeric value.
                    val = MtsimWrapper.MtsimGetRegister((RegisterNum)Register);
                    break;
            }
            return val;
        }

        public override void SetValue(long value)
        {
        }

        public override string GetValueString()
        {
            string result = null;
            // Only the root has children, because children have no type DIE and keep NumChild at
            // 0.
            if (0 < NumChild) {
                result = "{...}";
            }
            else {
                if (Register == DisplayRegister.flag) {
                    var val = GetValue();
                    // Flags print as binary padded to 8 digits, so a value of 5 gives "00000101".
                    result = String.Format("{0}", ZeroPadding(Convert.ToString(val, 2), 8));
                }
                else {
                    result = FormatValueString(GetValue(), DisplayFormat);
                }
            }
            return result;
        }

        /// <summary>
        /// Left-pads with zeros; a string already numDigits long or longer is returned unchanged.
        /// </summary>
        protected string ZeroPadding(string regValue, int numDigits)
        {
            while(regValue.Length < numDigits) {
                regValue = "0" + regValue;
            }

            return regValue;
        }
    }
}
