/*
 * Matches blank input and answers it with an empty result so the interpreter's wait for a status
 * ends.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia {
    public class EmptyCommand : DebugCommand {
        /// <summary>
        /// Matches an empty string or whitespace only; any other character rejects it.
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^\s*$");

        protected override Regex GetRegex() {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue) {
            // In console mode no response is queued, only the status the caller waits for.
            if (context.InterpreterType == InterpreterType.MI_MODE) {
                // MI mode echoes a newline as a log stream record before the ^done.
                commandResponseQueue.Add("&\"\\n\"");
                AddDoneResponse(tokenNum, commandResponseQueue);
            }
            else {
                commandResponseQueue.UpdateResponseStatus(CommandResponseQueue.ResponseStatus.Done);
            }
        }
    }
}
