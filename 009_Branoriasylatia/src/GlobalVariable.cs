/*
 * Groups global variable DIEs under one root node whose value always shows as "{...}". Expanding
 * the root builds one variable per DIE through VariableCreater, each named "root.global".
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Branoria.sylatia
{
    public class GlobalVariable : Variable
    {
        private IEnumerable<DebugInfoDIE> _globalVariables;

        public GlobalVariable(uint pc, string name, string expression, CallFrame frame, Variable parent, IEnumerable<DebugInfoDIE> globalVariables = null) : base(pc, null, null, name, expression, frame, parent, 0)
        {
            Type = Constants.GlobalVariableName;
            RangeType = RangeType.WithinRange;
            // Only a root records the DIE list and child count; NumChild is zero when no list is
            // given.
            if (parent == null) {
                Name = name;
                Expression = Constants.GlobalVariableName;
                _globalVariables = globalVariables;
                if (_globalVariables != null) {
                    NumChild = _globalVariables.Count();
                }
                else {
                    NumChild = 0;
                }
            }
        }

        public override long GetValue()
        {
            return 0;
        }

        public override string GetValueString()
        {
            var result = "{...}";
            return result;
        }

        public override List<Variable> CreateChildren()
        {
            List<Variable> children = new List<Variable>();
            foreach (DebugInfoDIE globalVariable in _globalVariables) {
                // Children get a null parent, so the base constructor resolves each one's location
                // from the program counter as for a top-level variable. RangeType is then forced
                // to within range regardless of that lookup.
                Variable variable = VariableCreater.CreateVariable(Pc, globalVariable, String.Format("{0}.{1}", Name, globalVariable.Name), globalVariable.Name, CallFrame, (GlobalVariable)null, 0);
                variable.RangeType = RangeType.WithinRange;
                children.Add(variable);
            }
            return children;
        }
    }
}
