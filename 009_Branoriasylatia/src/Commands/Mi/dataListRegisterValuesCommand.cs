using System;
using System.Text.RegularExpressions;
using System.Linq;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// MI <code>-data-list-register-values</code> command class.
    /// </summary>
    public class DataListRegisterValuesCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for data-list-register-values command.
        /// <list type="ordered">
        /// <item>[0]: Overall match including '^'.</item>
        /// <item>[1]: Print format.</item>
        /// <item>[2]: Register numbers.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-data-list-register-values\s+(.+?)\s*(.*)");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do data-list-register-values commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // The lazy first group matches a single character, so the format code is one letter
            // and everything after it counts as register numbers.
            string fmtCode = BackReference[1];
            int[] regNums = { };
            if (BackReference[2] != null && 0 < BackReference[2].Length)
            {
                // The list is split on single spaces, so a double space gives an empty entry, and
                // Convert then throws a FormatException.
                regNums = BackReference[2].Split(' ').Select(numStr => Convert.ToInt32(numStr)).ToArray();
            }
            // An empty list is passed through; whether that means all registers is up to
            // GetRegisterValues.
            AddDoneResponse(tokenNum, commandResponseQueue, "register-values=[" + context.GetRegisterValues(fmtCode, regNums) + "]");
        }
    }
}
