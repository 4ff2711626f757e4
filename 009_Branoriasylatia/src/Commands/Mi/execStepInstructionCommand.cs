using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// MI -exec-step-instruction command class.
    /// </summary>
    public class ExecStepInstructionCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for -exec-step-instruction command.
        /// <list type="ordered">
        /// <item>[0]: Overall match including '^'.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-exec-step-instruction");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI '-exec-step-instruction' commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override async void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // This guard matches -exec-step: after exit, no running record is sent and stepping is
            // never started.
            if (context.ExitedFlag)
            {
                AddErrorResponse(tokenNum, commandResponseQueue, "The program is not being run.");
                return;
            }

            // The running record is queued first so the client sees it before the callback reports
            // the stop after one instruction.
            AddRunningResponse(tokenNum, commandResponseQueue);
            // It shares StepInAsync with -exec-step. Only StepMode.Instruction makes it advance a
            // single machine instruction instead of a source line.
            await context.StepInAsync(tokenNum, StepMode.Instruction, new CommandResponseCallback(ResponseCallback), commandResponseQueue, context.GetNewExecCancellationToken()).ConfigureAwait(false);
        }
    }
}
