using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// MI -exec-invalidate-next-continue command class.
    /// </summary>
    public class ExecInvalidateNextStepCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for -exec-invalidate-next-continue command.
        /// <list type="ordered">
        /// <item>[0]: Overall match including '^'.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-exec-invalidate-next-continue"); // Make sure Flags.None.

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI '-exec-invalidate-next-continue' commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // The flag is only set while the thread is stopped. While running, the command is
            // refused and nothing changes.
            if (context.ThreadStopped) {
                // Setting this only marks the next continue; the context decides when it takes
                // effect and when it is cleared.
                context.InvalidateNextContinue = true;
                AddDoneResponse(tokenNum, commandResponseQueue);
            } else {
                AddErrorResponse(tokenNum, commandResponseQueue, "Inferior is now running");
            }
        }
    }
}
