using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// MI dara-list-register-names command class.
    /// </summary>
    public class DataListRegisterNamesCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for data-list-register-names command.
        /// <list type="ordered">
        /// <item>[0]: Overall match including '^'.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-data-list-register-names");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do data-list-register-names commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // GetRegisterNames must return an MI list body already quoted, because only the
            // brackets are added here.
            AddDoneResponse(tokenNum, commandResponseQueue, @"register-names=[" + context.GetRegisterNames() + "]");
        }
    }
}
