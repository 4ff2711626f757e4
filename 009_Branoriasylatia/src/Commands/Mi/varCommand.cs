using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// Delete a variable object, previously create by <code>Mi.VarCreate</code>.
    /// </summary>
    public class VarDeleteCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for variable delete command.
        /// <list type="ordered">
        /// <item>[0]: Overall match including '^'.</item>
        /// <item>[1]: Variable object name.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-var-delete\s+(.+)");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex() { return CommandRegex; }

        /// <summary>
        /// Do MI <code>-var-delete</code> commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // The regex capture runs to end of line, so everything after the command name, spaces
            // included, is taken as the one variable object name.
            string varObjName = BackReference[1];

            // The reply always reports one deletion, whatever DeleteVariable found; the shown code
            // does not look at its outcome.
            context.DeleteVariable(varObjName);

            // The payload is passed raw after "done,", so the quotes inside it must already be
            // escaped for MI output.
            AddDoneResponse(tokenNum, commandResponseQueue, "ndeleted=\"1\"");
        }
    }

    /// <summary>
    /// The class deals with <code>-var-evaluate-expression</code> command.
    /// </summary>
    public class VarEvaluateExpression : DebugCommand
    {
        /// <summary>
        /// Regex object for variable evaluate-expression command.
        /// <list type="ordered">
        /// <item>[0]: The overall match including '^'.</item>
        /// <item>[1]: Variable object name.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-var-evaluate-expression\s+(.+)$");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI <code>-var-evaluate-expression</code> commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // The trailing "$" anchor makes the capture run to end of line, spaces included.
            string varObjName = BackReference[1];

            string result = context.EvaluateExpression(varObjName);
            // A null result means no variable object has that name. It becomes an MI error instead
            // of an empty done record.
            if (result == null) {
                AddErrorResponse(tokenNum, commandResponseQueue, "Variable object not found");
                return;
            }
            
            // The context returns the plain value text, which is answered as the MI value field.
            AddDoneResponse(tokenNum, commandResponseQueue, $"value=\"{result}\"");
        }
    }
}
