using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// This class represents unknown MI command.
    /// </summary>
    public class NullMiCommand : DebugCommand
    {
        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return null;
        }

        /// <summary>
        /// Do MI -null command.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // The first character of the command is removed before it goes into the message, so
            // the command must not be empty, or Remove throws.
            AddErrorResponse(tokenNum, commandResponseQueue, String.Format(@"Undefined MI command: {0}", command.Remove(0, 1)));
        }
    }
}
