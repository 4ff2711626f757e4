using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// MI command to hook software break with specified hook DLL.
    /// </summary>
    public class HookCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for hook command.
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-hook\s+(\S+)\s+(.+)");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do <code>-hook</code> command.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // A "0x" or "0X" prefix means hex. Anything else is decimal, and bad text throws out
            // of Execute.
            uint addr = 0;
            string addrStr = BackReference[1];
            if (addrStr.StartsWith("0x") || addrStr.StartsWith("0X"))
            {
                addr = Convert.ToUInt32(addrStr, 16);
            }
            else
            {
                addr = Convert.ToUInt32(addrStr);
            }
            string hookPath = Util.UnquotePath(BackReference[2]);
            // Loading is put off until the simulator has been initialised. Done is sent now,
            // before the hook is known to have loaded.
            MtsimWrapper.AddAfterInitCommand(delegate
            {
                // The breakpoint is only set when MtsimLoadHook returns 0; any other result leaves
                // the address without one.
                if (MtsimWrapper.MtsimLoadHook(addr, hookPath) == 0)
                {
                    context.CreateNativeBreakpoint(addr);
                }
            }
            );
            AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }
}
