using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// This class represents <code>-data-read-memory-bytes</code>.
    /// </summary>
    public class DataReadMemoryBytesCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for data read memory bytes command.
        /// <list type="ordered">
        /// <item>[0]: The overall match including '^'.</item>
        /// <item>[1]: Offset option.</item>
        /// <item>[2]: Offset.</item>
        /// <item>[3]: Address.</item>
        /// <item>[4]: Length.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-data-read-memory-bytes(\s+-o\s+(-?[0-9]+))?\s+(.+)\s+(\d+)");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI -data-read-memory-bytes commend.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            try
            {
                // Get offset.
                int offset = 0;
                // The offset group exists only when "-o" is given. An absent group gives an empty
                // value, and the offset stays 0.
                if (!String.IsNullOrEmpty(BackReference[2]))
                {
                    offset = Convert.ToInt32(BackReference[2]);
                }

                // Get address.
                // If 'offset' is given, gdb expresses that it is in decimal form.
                // If not, this would be Hex but without "0x".
                int address = Convert.ToInt32(BackReference[3], 16) + offset;

                // Get length.
                int length = Convert.ToInt32(BackReference[4]);

                // A null result means the read failed. It is reported the way gdb reports it, not
                // as the usage error.
                string responseStr = context.GetMemoryBytesString(address, length);
                if (responseStr == null) // gdb says 'Unable to read memory.'
                {
                    AddErrorResponse(tokenNum, commandResponseQueue, "Unable to read memory.");
                }
                else
                {
                    AddDoneResponse(tokenNum, commandResponseQueue, responseStr);
                }
            }
            catch
            {
                // A bad hex address, an overflowing number or an exception from the context all
                // end up as this usage message.
                AddErrorResponse(tokenNum, commandResponseQueue, "USAGE: ADDR LENGTH.");
            }
        }
    }
}
