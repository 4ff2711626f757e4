/*
 * Common base for the operation classes: a subclass supplies its pattern through GetRegex and its
 * stack effect through DoOperate, and it inherits prefix matching, parsing and default register
 * answers. The manager matches a prototype by class name, clones it with CreateNew, and then calls
 * ParseOperation. ParseOperation fills BackReference and calls the AfterParse hook.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    public abstract class DwarfOperationBase : IDwarfOperation
    {
        public string[] BackReference;

        protected abstract Regex GetRegex();

        public abstract void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie);

        public bool IsOperationMatch(string operationStr)
        {
            var parts = GetType().ToString().Split('.');
            var className = parts[parts.Length - 1];
            return operationStr.StartsWith(className);
        }

        public void ParseOperation(string operationStr)
        {
            var match = GetRegex().Match(operationStr);

            // Index 0 holds the whole match and the captures follow it; a failed match leaves
            // BackReference null.
            BackReference = match.Success ? Enumerable.Cast<Group>(match.Groups).Select(g => g.Value).ToArray() : null;
            AfterParse();
        }

        public virtual bool IsAddressOperation()
        {
            return false;
        }

        public virtual IDwarfOperation CreateNew()
        {
            // Needs a parameterless constructor; each clone gets its own BackReference and parsed
            // fields.
            return Activator.CreateInstance(GetType()) as IDwarfOperation;
        }

        public virtual int GetTargetRegisterSize()
        {
            return 0;
        }

        public virtual RegisterNum GetTargetRegisterNum()
        {
            return RegisterNum.None;
        }

        public virtual ExRegisterNum GetTargetExRegisterNum()
        {
            return ExRegisterNum.None;
        }

        public virtual void AfterParse()
        {

        }
    }
}
