using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// This class represents <code>-data-write-memroy</code> command.
    /// </summary>
    public class DataWriteMemoryCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for data write memory command.
        /// <list type="ordered">
        /// <item>[0]: The overall match including '^'.</item>
        /// <item>[1]: Address.</item>
        /// <item>[2]: Word size.</item>
        /// <item>[3]: String representing values.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-data-write-memory\s+(.+)\s+(\d+)\s+(.+)");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI -data-write-memory command.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            string addrStr = BackReference[1];
            // The width is checked before anything is written, so a bad size changes no memory.
            int wordSize = Convert.ToInt32(BackReference[2]);
            string valuesStr = BackReference[3];

            if (wordSize != 1 && wordSize != 2 && wordSize != 4) // One of 1, 2 and 4 only.
            {
                AddErrorResponse(tokenNum, commandResponseQueue, "-data-write-memory: invalid number of word size.");
                return;
            }

            // The address and values go to the context as text, and this method never checks
            // whether the write succeeded.
            context.SetMemoryData(addrStr, wordSize, valuesStr);

            AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }
}
