/*
 * Implements the console-style commands a GDB/MI front end can send. Each is a DebugCommand
 * subclass that pairs a static regex with an Execute method, and Execute writes records into a
 * CommandResponseQueue. The captured regex groups arrive through BackReference, and every path
 * ends with a done or error result, after any stream or notification records it writes. Most
 * replies are fixed text. Only set writes shared state (the context's Environment), and the bare p
 * command reads live simulator state through MtsimWrapper and the current call frame.
 */
using System;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Console
{
    public class SetCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^set\s+(.+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            // The name is the first word; the value is the rest after any run of whitespace.
            // A name with no value gets an error result.
            Match argMatch = Regex.Match(this.BackReference[1].Trim(), @"^(\S+)\s+(.+)$");
            if (!argMatch.Success)
            {
                this.AddErrorResponse(tokenNum, commandResponseQueue,
                    "Argument required (expression to compute).");
                return;
            }
            // For "set width   80 cols" the captured text is "width   80 cols", so firstArg is
            // "width" and secondArg is "80 cols"; inner whitespace in the value is kept.
            string firstArg = argMatch.Groups[1].Value;
            string secondArg = argMatch.Groups[2].Value;
            context.Environment[firstArg] = secondArg;
            // The change is announced as an async notification before the done record, so the IDE
            // sees the new value first. Backslashes and double quotes in the value are escaped, as
            // an MI c-string requires.
            commandResponseQueue.Add(
                string.Format(@"=cmd-param-changed,param=""{0}"",value=""{1}""", firstArg, Util.EscapeMiString(secondArg)));
            this.AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }

    public class ShowCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^show\s+(.+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            string firstArg = this.BackReference[1];
            if (firstArg == "configuration")
            {
                // The configuration case first writes a log-stream (&) record ending in an escaped
                // newline, then the error result with the same text, its quotes escaped for a
                // c-string.
                commandResponseQueue.Add(
                    @"&""Undefined show command: \""configuration\"".  Try \""help show\"".\n""");
                this.AddErrorResponse(tokenNum, commandResponseQueue,
                    "Undefined show command: \\\"configuration\\\".  Try \\\"help show\\\".");
                return;
            }
            // architecture and endian are answered with a console-stream (~) record of fixed text
            // followed by done.
            if (firstArg == "architecture")
            {
                commandResponseQueue.Add(
                    @"~""The target architecture is set automatically (currently i386)\n""");
                this.AddDoneResponse(tokenNum, commandResponseQueue);
                return;
            }
            if (firstArg == "endian")
            {
                commandResponseQueue.Add(
                    @"~""The target endianness is set automatically (currently little endian)\n""");
                this.AddDoneResponse(tokenNum, commandResponseQueue);
                return;
            }
            // Any other name is echoed inside escaped quotes in the error message.
            this.AddErrorResponse(tokenNum, commandResponseQueue,
                string.Format("Undefined show command \\\"{0}\\\".", firstArg));
        }
    }

    public class InfoCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^info\s+(.+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            // Every info subcommand is acknowledged with an empty done result and no stream
            // output.
            this.AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }

    public class NullConsoleCommand : DebugCommand
    {
        protected override Regex GetRegex()
        {
            return null;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            // The queued entry is two log-stream records joined by a newline: the command echoed,
            // then the undefined-command text. The error result repeats that text with its quotes
            // escaped.
            commandResponseQueue.Add(
                string.Format(@"&""{0}\n""", command) + "\n" +
                string.Format(@"&""Undefined command: \""{0}\"".\n""", command));
            this.AddErrorResponse(tokenNum, commandResponseQueue,
                string.Format("Undefined command: \\\"{0}\\\".", command));
        }
    }

    public class PrintCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^p/x\s+(.+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            string firstArg = this.BackReference[1];
            // Only the exact argument (char)-1 is evaluated: -1 as an 8-bit char is 0xff, reported
            // as history value $1. Anything else, such as "p/x foo", gets the syntax-error result.
            if ("(char)-1" == firstArg)
            {
                commandResponseQueue.Add(@"~""$1 = 0xff\n""");
                this.AddDoneResponse(tokenNum, commandResponseQueue);
                return;
            }

            this.AddErrorResponse(tokenNum, commandResponseQueue,
                @"A syntax error in expression, near `'");
        }
    }

    public class InspectCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^p$");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            uint pc = MtsimWrapper.MtsimGetPc();
            StringBuilder buffer = new StringBuilder();
            // The flags print in binary, and PC and SP as at least four hex digits. For example,
            // flags 5 and PC 0x1a give "Flag: 101 PC: 0x001a".
            commandResponseQueue.Add(string.Format(@"Flag: {0} PC: 0x{1:x4}, SP:0x{2:x4}",
                Convert.ToString(MtsimWrapper.MtsimGetFlags(), 2),
                MtsimWrapper.MtsimGetPc(), MtsimWrapper.MtsimGetSp()));
            // Registers R4 through R15 go on one line, each with at least two hex digits,
            // separated by ", ", with a single trailing space after R15.
            for (int i = 4; i < 16; i++)
            {
                buffer.Append(string.Format("R{0}: 0x{1:x2}", i, MtsimWrapper.MtsimGetRegister((RegisterNum) i)));
                if (i != 15)
                {
                    buffer.Append(", ");
                }
                else
                {
                    buffer.Append(" ");
                }
            }
            commandResponseQueue.Add(buffer.ToString());
            if (context.DebugInfo.GetAllBreakableAddress().ContainsKey(pc))
            {
                CallFrame frame = context.CallFrames.GetCurrentFrame();
                var lines = File.ReadAllLines(frame.FullName);
                commandResponseQueue.Add(lines[frame.Line - 1]);
            }
            this.AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }
}
