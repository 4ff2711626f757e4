/*
 * Runs the debugger's read-execute-print loop. Each input line is split into an optional numeric
 * token and a command, routed to an MI or console command from DebugCommandManager, and the
 * responses that command queues are written to stdout. StartInterpret installs a console control
 * handler, optionally starts a loopback TCP server whose lines go through the same
 * ExecCommandLine, replays a command file, then reads stdin on a background task into a bounded
 * shared queue that the main loop drains. The static ContinueInterpret flag, cleared by commands
 * such as quit and kill, ends the loops. ExitProgram then shuts down the simulator wrapper, closes
 * the helper windows and deletes a temporary program file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Branoria.sylatia {
    public class CommandInterpreter {
        private readonly DebugContext _context;

        /// <summary>
        /// Static and shared by every loop and by the commands that clear it. It is only checked
        /// between lines, so the command that clears it still completes and prints its response.
        /// </summary>
        public static bool ContinueInterpret = true;

        private static readonly int InvalidTokenNum = -1;

        /// <summary>
        /// Holds at most 10 lines; AddCommandLine blocks the stdin reader or the TCP completion
        /// task until the main loop takes one. Null is a legal item and marks end of input.
        /// </summary>
        private static BlockingCollection<string> CommandLineList = new BlockingCollection<string>(10);

        public enum CtrlTypes {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT,
            CTRL_CLOSE_EVENT,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT
        }

        public delegate bool HandlerRoutine(CtrlTypes CtrlType);

        [DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler")]
        public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);

        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        [DllImport("User32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        internal static extern int SendMessage(int hwnd, int msg, int wParam, int lParam);

        private const int WM_CLOSE = 16;

        /// <summary>
        /// Close, shutdown and Ctrl+C run the cleanup and end the process with code 0. Ctrl+Break
        /// and logoff fall through and still return true, which marks them as handled so the
        /// default termination does not occur.
        /// </summary>
        private bool ConsoleCtrlCheck(CtrlTypes ctrlType) {
            switch (ctrlType) {
                case CtrlTypes.CTRL_CLOSE_EVENT:
                case CtrlTypes.CTRL_SHUTDOWN_EVENT:
                case CtrlTypes.CTRL_C_EVENT:
                    ExitProgram();
                    Environment.Exit(0);
                    break;
            }

            return true;
        }

        private static HandlerRoutine _ctrlHandler;

        private void InitProgram() {
            // The delegate is kept in a static field so that it is not collected while it is
            // still registered with native code.
            _ctrlHandler = new HandlerRoutine(ConsoleCtrlCheck);
            SetConsoleCtrlHandler(_ctrlHandler, true);
        }

        private void CloseMemoryWindow() {
            CloseWindow(Constants.MemoryWindowCaption);
        }

        private void ClosePeripheralWindow() {
            CloseWindow(Constants.PeripheralWindowCaption);
        }

        private void CloseWindow(string windowCaption) {
            int hwnd;
            // WM_CLOSE is sent again for as long as a window with this caption can be found, so
            // several open copies are all closed. The loop only ends once FindWindow returns 0.
            while ((hwnd = FindWindow(null, windowCaption)) != 0) {
                SendMessage(hwnd, WM_CLOSE, 0, 0);
            }
        }

        /// <summary>
        /// Cleanup order: the simulator is destroyed first, then the windows are closed with any
        /// exception swallowed so a failure there still lets the temporary file be deleted.
        /// </summary>
        private void ExitProgram() {
            MtsimWrapper.MtsimDestroy();

            try {
                CloseMemoryWindow();
                ClosePeripheralWindow();
            }
            catch (Exception) {
                // ignored
            }

            if (_context.MtsimSetting.FileIsTmp) {
                File.Delete(_context.MtsimSetting.FileName);
            }
        }

        private readonly string[] _welcomeMessage = {
            $"Matisse debugger (sylatia) {Assembly.GetExecutingAssembly().GetName().Version}",
            $"Copyright (C) 2018-2019 Branoria Co., Ltd"
        };

        public CommandInterpreter(bool miFlag,
                                DebugInfo debugInfo,
                                DisplayFormat format,
                                bool showRegisters,
                                int idePid,
                                uint debugPort,
                                uint debugClock,
                                string memoryWindowSettingPath,
                                bool showMemoryWindow,
                                string peripheralWindowSettingPath,
                                bool showPeripheralWindow,
                                string tty,
                                MtsimSetting mtsimSetting) {
            // All per-session settings live in this one DebugContext, which is passed to every
            // command's Execute.
            _context = new DebugContext(debugInfo, format) {
                InterpreterType = miFlag ? InterpreterType.MI_MODE : InterpreterType.CONSOLE_MODE,
                ShowRegisters = showRegisters,
                IdePid = idePid,
                DebugPort = debugPort,
                DebugClock = debugClock,
                MemoryWindowSettingPath = memoryWindowSettingPath,
                ShowMemoryWindow = showMemoryWindow,
                PeripheralWindowSettingPath = peripheralWindowSettingPath,
                ShowPeripheralWindow = showPeripheralWindow,
                Tty = tty,
                MtsimSetting = mtsimSetting
            };
            
            // The simulator is initialised only when a program file name is given. ExitProgram
            // calls MtsimDestroy either way.
            if (!string.IsNullOrEmpty(mtsimSetting.FileName)) {
                MtsimWrapper.MtsimInit(mtsimSetting);
            }
        }

        public CommandResponseQueue ExecCommandLine(string line) {
            CommandResponseQueue nextCommandResponseQueue = null;

            // Only lines that parse as MI commands, which requires MI mode and a leading '-', go
            // to the MI list; everything else, including MI-mode lines without '-', is treated as
            // a console command.
            if (ParseCommandLine(line, out int tokenNum, out string commandStr) == CommandType.MI_COMMAND) {
                nextCommandResponseQueue = ExecMiCommandLine(_context, tokenNum, commandStr);
            }
            else {
                nextCommandResponseQueue = ExecGdbCommandLine(_context, tokenNum, commandStr);
            }
            
            return nextCommandResponseQueue;
        }

        protected CommandResponseQueue ExecMiCommandLine(DebugContext context, int tokenNum, string commandLine) {
            var command = DebugCommandManager.Instance.FindMiCommand(commandLine);
            if (command != null) {
                var commandResponseQueue = new CommandResponseQueue();

                try {
                    command.Execute(context, tokenNum, commandLine, commandResponseQueue);
                }
                catch (Exception) {
                    // Any exception from Execute becomes an ^error response. Double quotes in the
                    // command are escaped so the msg="..." string stays valid MI; the console
                    // variant does not escape them.
                    command.AddErrorResponse(tokenNum, commandResponseQueue, $"Command failed: {commandLine.Replace("\"", "\\\"")}");
                }

                return commandResponseQueue;
            }
            
            return null;
        }

        protected CommandResponseQueue ExecGdbCommandLine(DebugContext context, int tokenNum, string commandLine) {
            var command = DebugCommandManager.Instance.FindConsoleCommand(commandLine);
            if (command != null) {
                var commandResponseQueue = new CommandResponseQueue();

                try {
                    command.Execute(context, tokenNum, commandLine, commandResponseQueue);
                }
                catch (Exception) {
                    command.AddErrorResponse(tokenNum, commandResponseQueue, $"Command failed: {commandLine}");
                }

                return commandResponseQueue;
            }

            return null;
        }

        protected CommandType ParseCommandLine(string line, out int tokenNum, out string commandStr) {
            // Example in MI mode: "12-break-insert main" gives token 12 and "-break-insert main"
            // (MI). "info frame" gives token -1 and a console command. "5info" gives token 5 with
            // the console command "info", since the token is stripped in either case.
            var regexp = new Regex(@"^(\d+)?(-?.*)$");
            var match = regexp.Match(line);

            if (_context.InterpreterType == InterpreterType.MI_MODE && match.Success) {
                string strTokenNum = match.Groups[1].Value;

                if (string.IsNullOrEmpty(strTokenNum)) {
                    tokenNum = InvalidTokenNum;
                }
                else {
                    // A digit run too large for int makes Convert.ToInt32 throw OverflowException;
                    // ParseCommandLine does not catch it.
                    tokenNum = Convert.ToInt32(strTokenNum);
                }

                commandStr = match.Groups[2].Value;

                if (commandStr.StartsWith("-")) {
                    return CommandType.MI_COMMAND;
                }
            }
            else {
                // In console mode the whole line is the command and no token is parsed, even if it
                // starts with digits.
                tokenNum = InvalidTokenNum;
                commandStr = line;
            }

            return CommandType.CONSOLE_COMMAND;
        }

        public int StartInterpret(string commandFilePath, TextReader input) {
            InitProgram();

            // Port 0 disables the TCP server. Lines received over TCP call ExecCommandLine
            // directly instead of going through the shared line queue.
            if (_context.DebugPort != 0) {
                var tcpMiCommandServer = new TcpMiCommandServer(new IPEndPoint(IPAddress.Loopback, (int) _context.DebugPort)) {
                    CommandHandler = ExecCommandLine
                };

                // Whether the server fails to bind or ends normally, "quit" is queued, so the main
                // loop stops once it reaches that line.
                Task.Factory.StartNew(tcpMiCommandServer.Run).ContinueWith(completedTask => {
                    if (completedTask.IsFaulted) {
                        Console.WriteLine($"^error,msg=\"Couldn't open debug port. Port number {_context.DebugPort} is in use. If the debugger (sylatia) is already running, terminate it. Otherwise make sure that no other application is using the port.\"");
                    }

                    AddCommandLine("quit");
                });
            }

            ShowWelcomeMessage();

            // Startup errors recorded elsewhere are printed after the welcome text, and the
            // session ends before any command runs.
            if (ErrorInfo.GetInstance().ErrorOccurred()) {
                foreach (var errorMessage in ErrorInfo.GetInstance().GetErrorMessages()) {
                    Console.Out.WriteLine(errorMessage);
                }

                return Constants.InvalidExitCode;
            }

            // Command-file lines are echoed after the prompt and run one at a time.
            // OutputCommandResponse waits for each line's first status before the next line
            // starts. A missing file is skipped silently.
            if (File.Exists(commandFilePath)) {
                using (var sr = new StreamReader(commandFilePath)) {
                    while (!sr.EndOfStream && ContinueInterpret) {
                        var line = sr.ReadLine();

                        ShowCommandPrompt();
                        Console.Out.WriteLine(line);

                        var responseQueue = ExecCommandLine(NormalizeInput(line));
                        OutputCommandResponse(responseQueue);
                    }
                }
            }

            // Stdin is read on a background task and queued. At end of input ReadLine returns
            // null, and that null, queued once, is what breaks the main loop below.
            Task.Run(() => {
                while (ContinueInterpret) {
                    var line = input.ReadLine();
                    AddCommandLine(line);
                    if (line == null) {
                        break;
                    }
                }
            });

            // A null line from the queue is end of input. ContinueInterpret is rechecked only
            // after each command, so a line already waiting is not run once a quit has cleared the
            // flag.
            while (ContinueInterpret) {
                ShowCommandPrompt();
                Console.Out.Flush();

                var line = TakeCommandLine();

                if (line == null) {
                    break;
                }

                var responseQueue = ExecCommandLine(NormalizeInput(line));
                OutputCommandResponse(responseQueue);
            }

            // The exit code is read before ExitProgram runs, so cleanup cannot change what is
            // returned.
            var exitCode = _context.ExitCode;
            ExitProgram();

            return exitCode;
        }

        protected void OutputCommandResponse(CommandResponseQueue responseQueue) {
            // Blocks until the command posts its first status. On Continue, for example after a
            // run command, a background task keeps printing later batches until Done, so the
            // prompt returns while the target runs.
            var status = responseQueue.WaitResponse(out var responseList);

            foreach (var response in responseList) {
                Console.Out.WriteLine(response);
            }

            if (status == CommandResponseQueue.ResponseStatus.Continue) {
                Task.Run(() => {
                    while (status == CommandResponseQueue.ResponseStatus.Continue) {
                        status = responseQueue.WaitResponse(out responseList);

                        foreach (var response in responseList) {
                            Console.Out.WriteLine(response);
                        }
                    }

                    Console.Out.Flush();
                });
            }
        }

        protected string NormalizeInput(string input) {
            // In a regular C# string, "\\\\\\\\" is four backslashes, so each run of four becomes
            // two. The default thread-group and thread options are dropped, so "-stack-list-frames
            // --thread 1 0 5" becomes "-stack-list-frames 0 5".
            return input.Replace("\\\\\\\\", "\\\\").Replace("--thread-group i1 ", "").Replace("--thread 1 ", "");
        }

        protected void ShowCommandPrompt() {
            bool isMiMode = _context.InterpreterType == InterpreterType.MI_MODE;

            // In MI mode the prompt gets its own line; in console mode input follows it on the
            // same line.
            Console.Out.Write("(gdb) ");

            if (isMiMode) {
                Console.Out.WriteLine();
            }
        }

        protected void ShowWelcomeMessage() {
            bool isMiMode = _context.InterpreterType == InterpreterType.MI_MODE;

            if (isMiMode) {
                // In MI mode the thread group is announced first, and each banner line is wrapped
                // as an MI console stream record ~"...\n".
                Console.Out.WriteLine($"=thread-group-added,id=\"{Constants.DefaultThreadGroup}\"");
            }

            foreach (var message in _welcomeMessage) {
                if (isMiMode) {
                    Console.Out.WriteLine($"~\"{message}\\n\"");
                }
                else {
                    Console.Out.WriteLine(message);
                }
            }
        }

        public static void AddCommandLine(string commandLine) {
            CommandLineList.Add(commandLine);
        }

        public static string TakeCommandLine() {
            return CommandLineList.Take();
        }
    }
}
