using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// MI -exec-next-instruction command class.
    /// </summary>
    public class ExecNextInstructionCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for -exec-next-instruction command.
        /// <list type="ordered">
        /// <item>[0]: Overall match including '^'.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-exec-next-instruction");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI '-exec-next-instruction' commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override async void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // This is the same exited check as the other step commands; without it a finished
            // program would be stepped.
            if (context.ExitedFlag)
            {
                AddErrorResponse(tokenNum, commandResponseQueue, "The program is not being run.");
                return;
            }

            // The running record is queued first, so the stop reported through ResponseCallback
            // follows it.
            AddRunningResponse(tokenNum, commandResponseQueue);
            // StepOverAsync with StepMode.Instruction steps over calls one machine instruction at
            // a time.
            await context.StepOverAsync(tokenNum, StepMode.Instruction, new CommandResponseCallback(ResponseCallback), commandResponseQueue, context.GetNewExecCancellationToken()).ConfigureAwait(false);
        }
    }
}
