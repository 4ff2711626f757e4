/*
 * Single registry of command instances, one list for MI commands and one for console commands. A
 * lookup tries each command's regex in list order and returns the first match, or a null-object
 * command when none match. The same instances serve every caller, including the TCP server path,
 * so their per-match BackReference state is shared.
 */
using System.Collections.Generic;
using System.Linq;
using Branoria.sylatia.Commands.Mi;

namespace Branoria.sylatia {
    public class DebugCommandManager {
        /// <summary>
        /// Created eagerly, once, when the class is first used; the private constructor prevents
        /// other instances.
        /// </summary>
        public static readonly DebugCommandManager Instance = new DebugCommandManager();

        private readonly List<IDebugCommand> _miCommands = new List<IDebugCommand>();

        private readonly List<IDebugCommand> _consoleCommands = new List<IDebugCommand>();

        private DebugCommandManager() {
            // Order decides ties because the first match wins, so a broad pattern placed early
            // would hide later commands. EmptyCommand and KillCommand appear in both lists as
            // separate instances.
            _miCommands.Add(new EmptyCommand());
            _miCommands.Add(new KillCommand());
            _miCommands.Add(new GdbShowCommand());
            _miCommands.Add(new GdbSetCommand());
            _miCommands.Add(new GdbExitCommand());
            _miCommands.Add(new DataEvaluateExpressionCommand());
            _miCommands.Add(new EnablePrettyPrintingCommand());
            _miCommands.Add(new EnvironmentCdCommand());
            _miCommands.Add(new EnvironmentGetDebugIfClockCommand());
            _miCommands.Add(new InterpreterExecCommand());
            _miCommands.Add(new FileExecAndSymbolsCommand());
            _miCommands.Add(new BreakInsertCommand());
            _miCommands.Add(new BreakDeleteCommand());
            _miCommands.Add(new SymbolListLinesCommand());
            _miCommands.Add(new ExecInvalidateNextStepCommand());
            _miCommands.Add(new ExecRunCommand());
            _miCommands.Add(new ExecContinueCommand());
            _miCommands.Add(new ExecInterruptCommand());
            _miCommands.Add(new ExecNextInstructionCommand());
            _miCommands.Add(new ExecNextCommand());
            _miCommands.Add(new ExecStepInstructionCommand());
            _miCommands.Add(new ExecStepCommand());
            _miCommands.Add(new ExecFinishCommand());
            _miCommands.Add(new ExecArgumentsCommand());
            _miCommands.Add(new DataDisassembleCommand());
            _miCommands.Add(new ThreadInfoCommand());
            _miCommands.Add(new ListThreadGroupsCommand());
            _miCommands.Add(new ThreadSelectCommand());
            _miCommands.Add(new StackListFramesCommand());
            _miCommands.Add(new StackListArgumentsCommand());
            _miCommands.Add(new StackListVariablesCommand());
            _miCommands.Add(new StackInfoDepthCommand());
            _miCommands.Add(new StackSelectFrameCommand());
            _miCommands.Add(new VarCreateCommand());
            _miCommands.Add(new VarListChildrenCommand());
            _miCommands.Add(new VarDeleteCommand());
            _miCommands.Add(new VarAssignCommand());
            _miCommands.Add(new VarEvaluateExpression());
            _miCommands.Add(new DataReadMemoryCommand());
            _miCommands.Add(new DataReadMemoryBytesCommand());
            _miCommands.Add(new DataWriteMemoryCommand());
            _miCommands.Add(new DataListRegisterNamesCommand());
            _miCommands.Add(new DataListRegisterValuesCommand());
            _miCommands.Add(new ListFeaturesCommand());
            _miCommands.Add(new HookCommand());

            // Console commands are matched against the raw line. Many patterns are only anchored
            // at the start, so for example "^quit" also accepts "quitting".
            _consoleCommands.Add(new EmptyCommand());
            _consoleCommands.Add(new KillCommand());
            _consoleCommands.Add(new QuitCommand());
            _consoleCommands.Add(new Commands.Console.SetCommand());
            _consoleCommands.Add(new Commands.Console.ShowCommand());
            _consoleCommands.Add(new Commands.Console.InfoCommand());
            _consoleCommands.Add(new Commands.Console.PrintCommand());
            _consoleCommands.Add(new Commands.Console.InspectCommand());
        }

        /// <summary>
        /// Where is lazy: Count() runs IsCommandMatch on every command, setting each one's
        /// BackReference. FirstOrDefault then re-runs matching from the start and stops at the
        /// first hit, whose BackReference describes this line.
        /// </summary>
        public IDebugCommand FindMiCommand(string command) {
            var commands = _miCommands.Where(c => c.IsCommandMatch(command));

            if (commands.Count() == 0) {
                // A NullMiCommand stands in for an unknown command, so callers always receive an
                // object to execute.
                return new NullMiCommand();
            }

            var cmd = commands.FirstOrDefault();
            return cmd;
        }

        public IDebugCommand FindConsoleCommand(string command) {
            var commands = _consoleCommands.Where(c => c.IsCommandMatch(command));

            if (commands.Count() == 0) {
                // The console counterpart of the fallback above, so unknown console input is also
                // handled by a command object.
                return new Commands.Console.NullConsoleCommand();
            }

            var cmd = commands.FirstOrDefault();
            return cmd;
        }
    }
}
