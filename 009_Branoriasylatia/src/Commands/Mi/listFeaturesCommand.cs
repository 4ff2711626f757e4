using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// This class represents <code>-list-features</code> command.
    /// </summary>
    public class ListFeaturesCommand : DebugCommand
    {
        private static Regex CommandRegex = new Regex(@"^-list-features");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI '-list-features' commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // This list is fixed. The client uses it to decide which commands it may send, such as
            // -data-read-memory-bytes.
            AddDoneResponse(tokenNum, commandResponseQueue, "features=[\"pending-breakpoints\",\"thread-info\",\"data-read-memory-bytes\",\"breakpoint-notifications\"]");
        }
    }
}
