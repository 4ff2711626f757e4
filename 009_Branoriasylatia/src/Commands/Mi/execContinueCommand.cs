using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// MI -exec-continue command class.
    /// </summary>
    public class ExecContinueCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for -exec-continue command.
        /// <list type="ordered">
        /// <item>[0]: Overall match including '^'.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-exec-continue");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI '-exec-continue' commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override async void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // This command has no ExitedFlag check, unlike the step commands, so the running
            // record is sent even after exit.
            AddRunningResponse(tokenNum, commandResponseQueue);
            // The new token per continue is what -exec-interrupt cancels; the stop record arrives
            // through ResponseCallback.
            await context.ContinueAsync(tokenNum, new CommandResponseCallback(ResponseCallback), commandResponseQueue, context.GetNewExecCancellationToken()).ConfigureAwait(false);
        }
    }
}
