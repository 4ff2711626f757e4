/*
 * Implements the GDB/MI commands the debugger answers. Each is a DebugCommand subclass chosen by
 * its static regex; it reads the captured groups through BackReference and writes result and async
 * records into the CommandResponseQueue. Most commands consult or update the shared DebugContext,
 * which holds breakpoints, call frames, variable objects and environment settings; a few answer
 * with fixed text. -file-exec-and-symbols hands the loaded debug info to the context and
 * initializes the simulator. -exec-run, on its first completion, records the initial stack value
 * and plants native breakpoints. -interpreter-exec forwards its quoted text to a command found
 * through DebugCommandManager, and -gdb-exit clears the interpreter's continue flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Options;

namespace Branoria.sylatia.Commands.Mi
{
    public class GdbShowCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-gdb-show\s+(.+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            // Only "language" is answered; any other setting is reported as undefined.
            switch (this.BackReference[1])
            {
                case "language":
                    this.AddDoneResponse(tokenNum, commandResponseQueue, "value=\"auto\"");
                    break;
                default:
                    this.AddErrorResponse(tokenNum, commandResponseQueue,
                        string.Format("Undefined show command \\\"{0}\\\".", this.BackReference[1]));
                    break;
            }
        }
    }

    public class GdbSetCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-gdb-set\s+(.+)$");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            // The argument is split on single spaces, and only the first two words are used.
            // "-gdb-set width 0" stores Environment["width"] = "0", while "-gdb-set a b c" stores
            // just "b", unlike the console set, which keeps the whole rest.
            string firstArg = this.BackReference[1].Split(' ')[0];
            string secondArg = this.BackReference[1].Split(' ')[1];
            context.Environment[firstArg] = secondArg;

            this.AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }

    public class GdbExitCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-gdb-exit$");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            CommandInterpreter.ContinueInterpret = false;
            // A non-negative token is prefixed to the record, so token 5 gives "5^exit"; a
            // negative one yields a bare "^exit".
            if (0 <= tokenNum)
            {
                commandResponseQueue.Add(string.Format("{0}^exit", tokenNum));
            }
            else
            {
                commandResponseQueue.Add(string.Format("^exit"));
            }
            // The exit record takes the place of a done result, so the queue's status is marked
            // Done here by hand.
            commandResponseQueue.UpdateResponseStatus(CommandResponseQueue.ResponseStatus.Done);
        }
    }

    public class DataEvaluateExpressionCommand : DebugCommand
    {
        /// <summary>
        /// The expression must be wrapped in double quotes; the group takes everything between the
        /// first quote and the last one on the line.
        /// </summary>
        static Regex CommandRegex = new Regex(@"^-data-evaluate-expression\s+""(.+)""");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            string firstArg = this.BackReference[1];
            // Only the exact text sizeof (void*) is evaluated, giving a pointer size of 2. Any
            // other expression is reported as an unknown symbol, with its quotes escaped.
            if (firstArg == "sizeof (void*)")
            {
                this.AddDoneResponse(tokenNum, commandResponseQueue, "value=\"2\"");
                return;
            }
            this.AddErrorResponse(tokenNum, commandResponseQueue, 
                string.Format("No symbol \\\"{0}\\\" in current context.", firstArg));
        }
    }

    public class EnablePrettyPrintingCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-enable-pretty-printing$");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            this.AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }

    public class InterpreterExecCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-interpreter-exec\s+(.+)");
        /// <summary>
        /// Splits the argument into an interpreter name and a final double-quoted command. The
        /// greedy first group runs up to the last whitespace that is followed by the closing quoted
        /// part.
        /// </summary>
        static Regex InterpreterExecArgRegex = new Regex(@"^(.+)\s+""(.+)""$");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            var firstArg = this.BackReference[1];
            var m = InterpreterExecArgRegex.Match(firstArg);
            // If the argument is not in that form, the usage is reported as the error.
            if (!m.Success)
            {
                this.AddErrorResponse(tokenNum, commandResponseQueue, "-interpreter-exec: Usage: -interpreter-exec interp command");
            }
            else
            {
                // For -interpreter-exec console "p/x (char)-1", mode is console and cmd is p/x
                // (char)-1.
                var mode = m.Groups[1].Value;
                var cmd = m.Groups[2].Value;
                switch (mode)
                {
                    case "console":
                        // The inner command is looked up by the quoted text, but it receives the
                        // outer token and the full original command string, so its result carries
                        // the same token.
                        DebugCommandManager.Instance.FindConsoleCommand(cmd).Execute(context, tokenNum,
                            command, commandResponseQueue);
                        return;
                    case "mi":
                        DebugCommandManager.Instance.FindMiCommand(cmd).Execute(context, tokenNum,
                            command, commandResponseQueue);
                        return;
                    default:
                        // An interpreter name other than console or mi throws
                        // DebugCommandNotFoundException carrying the whole command, instead of
                        // writing an error result.
                        throw new DebugCommandNotFoundException(command);
                }
            }
        }
    }

    public class EnvironmentCdCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-environment-cd\s+(.+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            string firstArg = Util.UnquotePath(this.BackReference[1]);
            if (Directory.Exists(firstArg))
            {
                // This changes the process-wide working directory. FileExecAndSymbolsCommand later
                // resolves a relative executable path against it, and BreakInsertCommand checks a
                // relative source file against it.
                Directory.SetCurrentDirectory(firstArg);
                this.AddDoneResponse(tokenNum, commandResponseQueue);
            }
            else
            {
                this.AddErrorResponse(tokenNum, commandResponseQueue,
                    string.Format("{0}: No such file or directory.", firstArg));
            }
        }
    }

    public class FileExecAndSymbolsCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-file-exec-and-symbols\s+(.+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            string firstArg = Util.UnquotePath(this.BackReference[1]);
            // A relative path is resolved against the current directory, so "out/app" after
            // -environment-cd /work becomes "/work/out/app".
            if (!Path.IsPathRooted(firstArg))
            {
                firstArg = Path.GetFullPath(firstArg);
            }

            if (File.Exists(firstArg))
            {
                DebugInfoRetriever retriever = new DebugInfoRetriever();
                // A null result means the file could not be read for debug info, and it is
                // reported as not in executable format.
                DebugInfo debugInfo = retriever.RetrieveDebugInfo(firstArg);
                if (debugInfo != null)
                {
                    // If the configured simulation file does not exist, one is generated from the
                    // executable and flagged as temporary.
                    if (!File.Exists(context.MtsimSetting.FileName))
                    {
                        context.MtsimSetting.FileName = Util.CreateTmpSimulationFile(firstArg);
                        context.MtsimSetting.FileIsTmp = true;
                    }

                    // A return of 0 from MtsimInit counts as success. Only then is the context
                    // initialized with the debug info and the rest of the set-up run; otherwise a
                    // connection error is sent.
                    if (MtsimWrapper.MtsimInit(context.MtsimSetting) == 0)
                    {
                        context.Init(debugInfo);
                        // The ROM-mode check runs only for a nonzero simulator mode; with mode 0,
                        // RomMode keeps whatever value it already had.
                        if (context.MtsimSetting.Mode != 0)
                        {
                            context.RomMode = context.CheckRomMode();
                        }

                        context.SetDebugClock(context.DebugClock);
                        // The helper windows start only when a debug port is set, since each
                        // receives that port on its command line. The memory window also gets the
                        // IDE process id and its quoted settings path, and the peripheral window
                        // gets its quoted config path.
                        if (context.DebugPort != 0)
                        {
                            if (context.ShowMemoryWindow)
                            {
                                Util.StartProcessOnly(Path.Combine(Util.GetBinDir(), Constants.MemoryWindowExe),
                                    $"{ context.IdePid} { context.DebugPort } { Util.QuotePath(context.MemoryWindowSettingPath) }", false);
                            }
                            if (context.ShowPeripheralWindow)
                            {
                                Util.StartProcessOnly(Path.Combine(Util.GetBinDir(), Constants.PeripheralWindowExe),
                                    string.Format("--port={0} --configPath={1}",
                                        context.DebugPort,
                                        Util.QuotePath(context.PeripheralWindowSettingPath)), false);
                            }
                        }

                        context.StartCheckingConnection();

                        this.AddDoneResponse(tokenNum, commandResponseQueue);
                    }
                    else
                    {
                        this.AddErrorResponse(tokenNum, commandResponseQueue,
                            string.Format("Couldn't connect to debug server. Debug start failed."));
                    }
                }
                else
                {
                    this.AddErrorResponse(tokenNum, commandResponseQueue,
                        string.Format(
                            "\\\"{0}\\\": not in executable format: File format not recognized.", firstArg));
                }
            }
            else
            {
                this.AddErrorResponse(tokenNum, commandResponseQueue,
                    string.Format(@"\""{0}\"": No such file or directory.", firstArg));
            }
        }
    }

    public class BreakInsertCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-break-insert\s+(.+)");
        static Regex FileLineRegex = new Regex(@"^(.+):(\d+)$");
        static Regex FileFuncRegex = new Regex(@"^(.+):(.+)$");
        /// <summary>
        /// Recognizes the f and t switches, each setting its flag. Parse returns the words it did
        /// not consume, and the first of those is the breakpoint location.
        /// </summary>
        private OptionSet _optSet = null;
        /// <summary>
        /// Set by -f and passed to the context's add-breakpoint calls.
        /// </summary>
        private bool _fFlag = false;
        private bool _tFlag = false;
        public BreakInsertCommand()
        {
            this._optSet = new OptionSet()
                .Add("f", "Force flag", (v) => { this._fFlag = true; })
                .Add("t", "Force flag", (v) => { this._tFlag = true; })
                ;
        }

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            // For "-f main.c:12", args is ["-f", "main.c:12"], so _fFlag becomes true and arg0 is
            // "main.c:12".
            string[] args = this.BackReference[1].Split(' ');
            Breakpoint bp;
            try
            {
                // If no location word is left, indexing [0] throws. The catch below turns that
                // into the unknown-option error, as it also does for a line number too large for
                // uint.
                string arg0 = this._optSet.Parse(args)[0];
                string response = null;
                var m = FileLineRegex.Match(arg0);
                if (m.Success)
                {
                    string src = m.Groups[1].Value;
                    uint line = Convert.ToUInt32(m.Groups[2].Value, 10);
                    bp = context.AddBreakByFileLine(src, line, _fFlag);
                    // A breakpoint with no elements means nothing was placed. The message then
                    // depends on whether the source file exists relative to the current directory.
                    if (bp == null || bp.Elements.Count == 0)
                    {
                        if (!File.Exists(src))
                        {
                            this.AddErrorResponse(tokenNum, commandResponseQueue,
                                string.Format("No source file named {0}.", src));
                        }
                        else
                        {
                            this.AddErrorResponse(tokenNum, commandResponseQueue,
                                string.Format(@"No line {0} in file \""{1}\"".", line, src));
                        }
                        bp = null;
                    }
                }
                else if (FileFuncRegex.IsMatch(arg0))
                {
                    // Splitting on ':' and taking the last piece keeps only the function name, so
                    // "util.c:init" breaks on init and the file part is not used.
                    string[] fileFunc = arg0.Split(':');
                    string funcName = fileFunc[fileFunc.Length - 1];
                    bp = context.AddBreakByFunction(funcName, _fFlag);
                    if (bp == null || bp.Elements.Count == 0)
                    {
                        this.AddErrorResponse(tokenNum, commandResponseQueue,
                            string.Format("Function \\\"{0}\\\" not defined.", funcName));
                        bp = null;
                    }
                }
                else
                {
                    // A location without a colon is taken as a bare function name.
                    bp = context.AddBreakByFunction(arg0, _fFlag);
                    if (bp == null)
                    {
                        this.AddErrorResponse(tokenNum, commandResponseQueue,
                            string.Format("Function \\\"{0}\\\" not defined.", arg0));
                    }
                }
                if (bp != null)
                {
                    // The breakpoint's own string form becomes the bkpt tuple of the done result.
                    response = string.Format("bkpt={0}", bp.ToString());
                    this.AddDoneResponse(tokenNum, commandResponseQueue, response);
                }
            }
            catch (Exception)
            {
                this.AddErrorResponse(tokenNum, commandResponseQueue, "-break-insert: Unknown option ``''");
            }
        }
    }

    public class SymbolListLinesCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-symbol-list-lines\s+(.+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            var firstArg = this.BackReference[1];
            // The path is unquoted before lookup. An empty set of breakable lines makes isSuccess
            // false, but the formatted, empty lines list is still passed along.
            var breakableLines = context.DebugInfo.GetBreakableLines(Util.UnquotePath(firstArg));
            bool isSuccess = (breakableLines.Count() != 0);
            var listLinesResponse = this.FormatMessage(breakableLines);
            this.AddCommandResponse(tokenNum, isSuccess, commandResponseQueue, listLinesResponse);
        }

        protected string FormatMessage(IEnumerable<DebugLineElement> breakableLines)
        {
            StringBuilder builder = new StringBuilder("lines=[");
            foreach(var e in breakableLines)
            {
                builder.AppendFormat("{{pc=\"0x{0:x8}\",line=\"{1}\"}},", e.Address, e.Line);
            }
            // Drops the trailing comma, if any.
            if (builder[builder.Length - 1] == ',')
            {
                builder.Remove(builder.Length - 1, 1);
            }
            builder.Append("]");
            return builder.ToString();
        }
    }

    public class ExecRunCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-exec-run");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Execute is async void, so the caller regains control at the first await unless RunAsync
        /// has already finished. The stop records and the one-time set-up follow when RunAsync
        /// completes.
        /// </summary>
        public override async void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            // The thread-group, thread-created and [New ...] records are queued before the running
            // result, using fixed single-thread values from Constants.
            commandResponseQueue.Add(string.Format(@"=thread-group-started,id=""{0}"",pid=""{1}""",
                Constants.DefaultThreadGroup, Constants.DefaultPid));
            commandResponseQueue.Add(string.Format(@"=thread-created,id=""{0}"",group-id=""{1}""",
                Constants.DefaultThreadId, Constants.DefaultThreadGroup));
            commandResponseQueue.Add(string.Format(@"~""[New {0}]\n""", Constants.ThreadName));
            this.AddRunningResponse(tokenNum, commandResponseQueue);

            // Each run gets a fresh cancellation token from the context, and later records go
            // through ResponseCallback. With ConfigureAwait(false), the code after the await may
            // run on a thread-pool thread.
            await context.RunAsync(tokenNum, this.ResponseCallback, commandResponseQueue, 
                context.GetNewExecCancellationToken()).ConfigureAwait(false);

            // This one-time set-up runs after the first run finishes, normally with the target
            // stopped inside main; if it stopped elsewhere, main's frame size counts as 0.
            if (!context.StartedFlag)
            {
                context.StartedFlag = true;
                uint pc = MtsimWrapper.MtsimGetPc();
                uint spInitial = MtsimWrapper.MtsimGetExRegister(ExRegisterNum.ER2);
                uint frameSize = context.DebugInfo.GetDebugFrame(pc, "main")?.GetFrameSize() ?? 0;
                // The initial stack value is ER2 plus main's frame size; for example, ER2 = 0x7f00
                // and a 6-byte frame give 0x7f06.
                context.SpInitialValue = spInitial + frameSize;
                // StartedFlag makes this block run once, so native breakpoints are planted only on
                // the first run and only outside ROM mode.
                if (!context.RomMode)
                {
                    context.CreateNativeBreakpoint(Constants.ExitAddress + 2u);
                    context.CreateNativeBreakpoint(Constants.InitAddress);
                    context.CreateNativeBreakpoint(Constants.ResetAddress);
                }
            }
        }
    }

    public class ThreadInfoCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-thread-info(\s+(.+))?");
        
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override async void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            // Group 1 is optional and empty when absent. "-thread-info 1" is answered by
            // ShowThreadInfo asynchronously, while a bare "-thread-info" gets a fixed single
            // stopped thread with the current frame.
            if (0 < this.BackReference[1].Length)
            {
                await context.ShowThreadInfo(tokenNum, this.ResponseCallback, commandResponseQueue)
                    .ConfigureAwait(false);
            }
            else
            {
                this.AddDoneResponse(tokenNum, commandResponseQueue,
                    string.Format(@"threads=[{{id=""{0}"",target-id=""{1}"",{2},state=""stopped""}}],current-thread-id=""{3}""",
                        Constants.DefaultThreadId, Constants.ThreadName, context.GetThreadFrameString(), Constants.DefaultThreadId));
            }
        }
    }

    public class ListThreadGroupsCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-list-thread-groups(?:\s*(\S*))");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            // The group may capture nothing, so a bare -list-thread-groups yields an empty string
            // and falls to the last branch, which lists the one process group with the pid from
            // Util.GetPid. Naming the default group lists its thread with current-thread-id, and
            // --available lists the thread without it.
            string firstArg = this.BackReference[1];
            if (firstArg == Constants.DefaultThreadGroup)
            {
                this.AddDoneResponse(tokenNum, commandResponseQueue,
                    string.Format(@"threads=[{{id=""{0}"",target-id=""{1}"",{2},state=""stopped""}}],current-thread-id=""{3}""",
                        Constants.DefaultThreadId, Constants.ThreadName, context.GetThreadFrameString(), Constants.DefaultThreadId));
            }
            else if (firstArg == "--available")
            {
                this.AddDoneResponse(tokenNum, commandResponseQueue,
                    string.Format(@"threads=[{{id=""{0}"",target-id=""{1}"",{2},state=""stopped""}}]",
                        Constants.DefaultThreadId, Constants.ThreadName, context.GetThreadFrameString()));
            }
            else
            {
                this.AddDoneResponse(tokenNum, commandResponseQueue,
                    string.Format(@"groups=[{{id=""{0}"",type=""process"",pid=""{1}"",num_children=""0""}}]",
                        Constants.DefaultThreadGroup, Util.GetPid()));
            }
        }
    }

    public class StackListFramesCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-stack-list-frames(\s+(\d+)\s+(\d+))?");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            int offset = 0;
            int limit = Int32.MaxValue;
            // Without the optional pair, offset 0 and limit Int32.MaxValue are passed.
            // "-stack-list-frames 1 3" sets offset 1 and limit 3, both handed to
            // GetCallFrameString.
            if (!string.IsNullOrEmpty(this.BackReference[1]))
            {
                offset = Convert.ToInt32(this.BackReference[2]);
                limit = Convert.ToInt32(this.BackReference[3]);
            }
            this.AddDoneResponse(tokenNum, commandResponseQueue,
                string.Format("stack=[{0}]",
                    context.GetCallFrameString(offset, limit)));
        }
    }

    public class BreakDeleteCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-break-delete\s+(.+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            int id = Convert.ToInt32(this.BackReference[1]);
            // An unknown id does not fail the command: a console note is queued and done is still
            // sent.
            if (!context.DeleteBreakpoint(id))
            {
                commandResponseQueue.Add(string.Format("~\"No breakpoint number  {0}.\\n\"",
                    id));
            }
            this.AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }

    public class ThreadSelectCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-thread-select\s+(.+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            // The requested thread number is not parsed; the reply always names the default thread
            // and the current frame.
            this.AddDoneResponse(tokenNum, commandResponseQueue,
                string.Format(@"new-thread-id=""{0}"",{1}", Constants.DefaultThreadId,
                    context.GetThreadFrameString()));
        }
    }

    public class StackListArgumentsCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-stack-list-arguments\s+(\d+)\s+(\d+)\s+(\d+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            // The three numbers are a print-values flag, a low frame and a high frame.
            // "-stack-list-arguments 1 0 2" gives true, 0 and 2, and any nonzero first number
            // counts as true.
            bool fSimpleValues = (Convert.ToInt32(this.BackReference[1]) != 0);
            int frameOffset = Convert.ToInt32(this.BackReference[2]);
            int frameLimit = Convert.ToInt32(this.BackReference[3]);
            this.AddDoneResponse(tokenNum, commandResponseQueue,
                context.GetStackArgumentString(fSimpleValues, frameOffset, frameLimit));
        }
    }

    public class StackListVariablesCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-stack-list-variables\s+(.+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            var firstArg = this.BackReference[1];
            // The argument must parse as an integer; any nonzero value asks for variable values.
            bool printValues = (Convert.ToInt32(firstArg) != 0);
            this.AddDoneResponse(tokenNum, commandResponseQueue,
                context.GetStackVariableString(printValues));
        }
    }

    public class StackSelectFrameCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-stack-select-frame\s+(\d+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            var firstArg = this.BackReference[1];
            int frame = Convert.ToInt32(firstArg);
            context.SelectStackFrame(frame);
            this.AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }

    public class StackInfoDepthCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-stack-info-depth\s+(\d+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            int maxDepth = Convert.ToInt32(this.BackReference[1]);
            int frameCount = context.CallFrames.Count;
            // The depth is the smaller of the requested maximum and the frame count, so a maximum
            // of 10 with 3 frames gives depth "3".
            this.AddDoneResponse(tokenNum, commandResponseQueue,
                string.Format(@"depth=""{0}""", (maxDepth < frameCount) ? maxDepth : frameCount));
        }
    }

    public class VarCreateCommand : DebugCommand
    {
        /// <summary>
        /// After an optional --frame N, the greedy groups split the rest at its last two whitespace
        /// runs into name, frame and expression. "-var-create var1 * \"count\"" gives var1, * and
        /// count once the quotes are removed.
        /// </summary>
        static Regex CommandRegex = new Regex(
                @"^-var-create(?:\s+--frame\s+(\d+))?\s+(.+)\s+(.+)\s+(.+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            if (!string.IsNullOrEmpty(this.BackReference[1]))
            {
                int frame = Convert.ToInt32(this.BackReference[1]);
            }
            string name = this.BackReference[2];
            string frameName = this.BackReference[3];
            string expression = this.BackReference[4].Replace("\"", "");

            Variable varObj = null;
            try
            {
                // The expression's prefix picks the kind of variable, checked in this order; any
                // other text is a plain variable lookup.
                if (expression.StartsWith(Constants.GlobalVariableName))
                {
                    varObj = context.CreateGlobalVariable(name, frameName, expression);
                }
                else if (expression.StartsWith(Constants.AddressOperator))
                {
                    varObj = context.CreateAddressVariable(name, frameName, expression);
                }
                else if (expression.StartsWith(Constants.DereferenceOperator))
                {
                    varObj = context.CreateDereferenceVariable(name, frameName, expression);
                }
                else
                {
                    varObj = context.CreateVariable(name, frameName, expression);
                }
                // A null result and any exception thrown while creating produce the same error
                // result.
                if (varObj != null)
                {
                    this.AddDoneResponse(tokenNum, commandResponseQueue, varObj.GetCreationInformation());
                }
                else
                {
                    this.AddErrorResponse(tokenNum, commandResponseQueue, "-var-create: unable to create variable object");
                }
            }
            catch(Exception)
            {
                this.AddErrorResponse(tokenNum, commandResponseQueue, "-var-create: unable to create variable object");
            }
        }
    }

    public class VarListChildrenCommand : DebugCommand
    {
        /// <summary>
        /// The groups are a leading argument, the quoted variable name, and the from and to
        /// indices. "-var-list-children 1 \"var1\" 0 10" asks for the children of var1 with from 0
        /// and to 10.
        /// </summary>
        static Regex CommandRegex = new Regex(@"^-var-list-children\s+(.+)\s+""(.+)""\s+(\d+)\s+(\d+)");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            var firstArg = this.BackReference[1];
            string name = this.BackReference[2];
            int from = Convert.ToInt32(this.BackReference[3]);
            int to = Convert.ToInt32(this.BackReference[4]);
            try
            {
                this.AddDoneResponse(tokenNum, commandResponseQueue,
                    context.GetVariableChildrenString(name, from, to));
            }
            catch (Exception)
            {
                // Any exception from the lookup, whatever its cause, is reported as a missing
                // variable object.
                this.AddErrorResponse(tokenNum, commandResponseQueue, "Variable object not found");
            }
        }
    }

    public class VarAssignCommand : DebugCommand
    {
        static Regex CommandRegex = new Regex(@"^-var-assign\s+(.+)\s+""(.+)""");

        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        public override void Execute(DebugContext context, int tokenNum, string command,
            CommandResponseQueue commandResponseQueue)
        {
            string name = this.BackReference[1];
            string value = this.BackReference[2];
            // Register names are rejected before any assignment is attempted.
            if (name.Contains(Constants.RegisterMark))
            {
                this.AddErrorResponse(tokenNum, commandResponseQueue, "register assign not supported");
                return;
            }
            // AssignVariable's returned text is wrapped as value="..." in the done result, and a
            // null return is reported as not found.
            string response = context.AssignVariable(name, value);
            if (response != null)
            {
                this.AddDoneResponse(tokenNum, commandResponseQueue, string.Format("value=\"{0}\"", response));
            }
            else
            {
                this.AddErrorResponse(tokenNum, commandResponseQueue, "variable object not found");
            }
        }
    }
}
