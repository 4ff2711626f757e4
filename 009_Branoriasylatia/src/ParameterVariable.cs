/*
 * Formats a function parameter for stack listings the same way as a plain variable, but adds
 * arg="1" so the entry reads as an argument, with its value string when showValues is true.
 */
using System.Text;

namespace Branoria.sylatia
{
    public class ParameterVariable : Variable
    {
        public ParameterVariable(uint pc, DebugInfoDIE varDie, DebugInfoDIE typeDie, string name, string expression, CallFrame frame, Variable parent, uint memberOffset) : base(pc, varDie, typeDie, name, expression, frame, parent, memberOffset)
        {
        }

        public override string GetStackInformation(bool showValues)
        {
            StringBuilder stackInfo = new StringBuilder();
            if (showValues) {
                stackInfo.AppendFormat("{{name=\"{0}\",arg=\"1\",value=\"{1}\"}}", Name, GetValueString());
            }
            else {
                stackInfo.AppendFormat("{{name=\"{0}\",arg=\"1\"}}", Name);
            }
            return stackInfo.ToString();
        }
    }
}
