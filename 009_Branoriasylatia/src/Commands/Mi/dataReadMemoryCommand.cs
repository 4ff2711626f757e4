using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// This class represents <code>-data-read-memroy</code> command.
    /// </summary>
    public class DataReadMemoryCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for data read memory command.
        /// <list type="ordered">
        /// <item>[0]: The overall match including '^'.</item>
        /// <item>[1]: Address.</item>
        /// <item>[2]: Offset.</item>
        /// <item>[3]: Word size.</item>
        /// <item>[4]: Number of lines.</item>
        /// <item>[5]: Number of columns.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-data-read-memory\s+(.+)\s+(.+)\s+(\d+)\s(\d+)\s(\d+)");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI -data-read-memory command.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // Address and offset are handed to the context as raw text, and the context evaluates
            // them.
            string address = BackReference[1];
            string offsetStr = BackReference[2];
            // The last three groups are \d+, so Convert never sees a sign, but very large digit
            // strings still overflow and throw.
            int wordSize = Convert.ToInt32(BackReference[3]);
            int numLines = Convert.ToInt32(BackReference[4]);
            int numCols = Convert.ToInt32(BackReference[5]);

            // A zero row count is rejected as well as a negative one, so an empty result is never
            // produced.
            if (numLines <= 0) // number of lines must be positive and non-zero.
            {
                AddErrorResponse(tokenNum, commandResponseQueue, "-data-read-memory: invalid number of rows.");
                return;
            }
            if (numCols <= 0) // number of columns must be positive and non-zero.
            {
                AddErrorResponse(tokenNum, commandResponseQueue, "-data-read-memory: invalid number of columns.");
                return;
            }
            // Word sizes of 1, 2 and 4 bytes are the only ones accepted.
            if (wordSize != 1 && wordSize != 2 && wordSize != 4) // One of 1, 2 and 4 only.
            {
                AddErrorResponse(tokenNum, commandResponseQueue, "-data-read-memory: invalid number of word size.");
                return;
            }

            // A null result means the memory could not be read; an empty string would still go out
            // as a done record.
            string responseStr = context.GetMemoryDataString(address, offsetStr, wordSize, numLines, numCols);
            if (responseStr == null) // gdb says 'Unable to read memory.'
            {
                AddErrorResponse(tokenNum, commandResponseQueue, "-data-read-memory: command failed.");
                return;
            }

            AddDoneResponse(tokenNum, commandResponseQueue, responseStr);
        }
    }
}
