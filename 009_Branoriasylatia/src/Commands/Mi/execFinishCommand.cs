using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// MI -exec-finish command class.
    /// </summary>
    public class ExecFinishCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for -exec-finish command.
        /// <list type="ordered">
        /// <item>[0]: Overall match including '^'.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-exec-finish");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI '-exec-finish' commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override async void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // Finish needs a live frame to return from, so an exited program gets an error
            // instead.
            if (context.ExitedFlag)
            {
                AddErrorResponse(tokenNum, commandResponseQueue, "The program is not being run.");
                return;
            }

            // The running record is queued before StepOutAsync, keeping MI order of running first,
            // then stopped.
            AddRunningResponse(tokenNum, commandResponseQueue);
            // StepOutAsync runs until the current function returns and reports the stop through
            // the callback.
            await context.StepOutAsync(tokenNum, new CommandResponseCallback(ResponseCallback), commandResponseQueue, context.GetNewExecCancellationToken()).ConfigureAwait(false);
        }
    }
}
