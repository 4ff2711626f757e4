using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// This class represents '-exec-arguments' command.
    /// The command simply outputs <code>cmd-param-changed,param="args",value="VALUE"</code>.
    /// Currently no function performed.
    /// </summary>
    public class ExecArgumentsCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for -exec-arguments command.
        /// <list type="ordered">
        /// <item>[0]: Overall match including '^'.</item>
        /// <item>[1]: A arguemnt string.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-exec-arguments\s+(.+)");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }
    
        /// <summary>
        /// Do MI <code>-exec-arguments</code> commmand.
        /// This simply outputs <code>cmd-param-changed,param="args",value="VALUE"</code>.
        /// Currently no function performed.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // The argument string is kept in Environment exactly as received; the regex drops only
            // the leading whitespace.
            context.Environment["args"] = BackReference[1];
            // The value goes between quotes with backslashes and double quotes escaped, as an MI
            // c-string requires.
            commandResponseQueue.Add(String.Format(@"=cmd-param-changed,param=""args"",value=""{0}""", Util.EscapeMiString(BackReference[1])));
            // The cmd-param-changed notification is queued before done, so the client sees the
            // change first.
            AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }
}
