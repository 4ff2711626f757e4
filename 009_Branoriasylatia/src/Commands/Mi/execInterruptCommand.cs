using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// MI -exec-interrupt command class.
    /// </summary>
    public class ExecInterruptCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for -exec-interrupt command.
        /// <list type="ordered">
        /// <item>[0]: Overall match including '^'.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-exec-interrupt");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI '-exec-interrupt' commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // Cancelling the token from GetNewExecCancellationToken ends the pending async step or
            // continue.
            context.CancelExecution();
            // The simulator's continue flag is cleared as well, so native execution stops and not
            // only the managed task.
            MtsimWrapper.MtsimSetContinueFlag(0);
            // Done is answered at once; the stopped record, if any, comes from the cancelled
            // command's callback.
            AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }
}
