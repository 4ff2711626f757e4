/*
 * Ends the debugging session, reporting MI thread-exit and group-exit notifications followed by
 * ^done.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia {
    public class KillCommand : DebugCommand {
        /// <summary>
        /// Anchored only at the start, so any line beginning with "kill" matches.
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^kill");

        protected override Regex GetRegex() {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue) {
            // Stops the interpreter after this command; the notifications and ^done below are
            // still printed first.
            CommandInterpreter.ContinueInterpret = false;

            commandResponseQueue.Add($"=thread-exited,id=\"{Constants.DefaultThreadId}\",group-id=\"{Constants.DefaultThreadGroup}\"");
            commandResponseQueue.Add($"=thread-group-exited,id=\"{Constants.DefaultThreadGroup}\"");

            AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }
}
