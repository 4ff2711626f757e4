/*
 * Ends the interpreter loop after answering ^done; it is also the line queued when the TCP server
 * stops.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia {
    public class QuitCommand : DebugCommand {
        /// <summary>
        /// Prefix match, so text after "quit" is accepted and ignored.
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^quit");

        protected override Regex GetRegex() {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue) {
            CommandInterpreter.ContinueInterpret = false;
            AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }
}
