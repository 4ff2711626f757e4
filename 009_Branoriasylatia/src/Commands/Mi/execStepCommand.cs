using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// MI -exec-step command class.
    /// </summary>
    public class ExecStepCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for -exec-step command.
        /// <list type="ordered">
        /// <item>[0]: Overall match including '^'.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-exec-step");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI '-exec-step' commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override async void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // Once the program has exited, no step is attempted; the client gets an error instead
            // of a running record.
            if (context.ExitedFlag)
            {
                AddErrorResponse(tokenNum, commandResponseQueue, "The program is not being run.");
                return;
            }

            // The running record is queued before the await, so it always comes ahead of the stop
            // record that the callback sends.
            AddRunningResponse(tokenNum, commandResponseQueue);
            // The method is async void, so exceptions from the step cannot reach the caller. A new
            // cancellation token per step lets -exec-interrupt stop it.
            await context.StepInAsync(tokenNum, StepMode.Line, new CommandResponseCallback(ResponseCallback), commandResponseQueue, context.GetNewExecCancellationToken()).ConfigureAwait(false);
        }
    }
}
