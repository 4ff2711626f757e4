using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// MI -environment-get-debugif-clock command class.
    /// </summary>
    public class EnvironmentGetDebugIfClockCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for -environment-get-debugif-clock command.
        /// <list type="ordered">
        /// <item>[0]: Overall match including '^'.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-environment-get-debugif-clock");

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>The Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do MI '-environment-get-debugif-clock' commmand.
        /// </summary>
        /// <param name="context">DebugContext.</param>
        /// <param name="tokenNum">Token number.</param>
        /// <param name="command">Command line input.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            uint clock = 0;
            // In console mode, the simulator is not queried and the clock is reported as 0.
            if (context.MtsimSetting.Mode != (int)InterpreterType.CONSOLE_MODE)
            {
                MtsimWrapper.MtsimGetDebugIfClock(out clock);
            }
            // The clock value is always sent quoted as a string, whatever the mode.
            AddDoneResponse(tokenNum, commandResponseQueue, String.Format(@"clock-speed=""{0}""", clock));
        }
    }
}
