using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// MI -exec-next command class.
    /// </summary>
    public class ExecNextCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for -exec-next command.
        /// <list type="ordered">
        /// <item>[0]: Overall match including '^'.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-exec-next");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI '-exec-next' commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override async void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // Stepping over an exited program is refused with the same message the other step
            // commands use.
            if (context.ExitedFlag)
            {
                AddErrorResponse(tokenNum, commandResponseQueue, "The program is not being run.");
                return;
            }

            // The running record goes out before StepOverAsync starts, so the asynchronous stop
            // record always comes after it.
            AddRunningResponse(tokenNum, commandResponseQueue);
            // StepMode.Line steps over calls by source line. The token from
            // GetNewExecCancellationToken is what CancelExecution later cancels.
            await context.StepOverAsync(tokenNum, StepMode.Line, new CommandResponseCallback(ResponseCallback), commandResponseQueue, context.GetNewExecCancellationToken()).ConfigureAwait(false);
        }
    }
}
