/*
 * Parses the command-line options of a gdb-style debugger front end into static fields, then
 * builds a simulator setting and a command interpreter from them and hands control to the
 * interpreter. Main calls ParseArgs first. Every option callback runs inside OptionSet.Parse and
 * writes a field directly, and a few values are finished after parsing: MI mode, debug clock and
 * program-area writability. CreateMtsimSetting and the CommandInterpreter constructor then read
 * those fields, so they only make sense after ParseArgs has returned true. The interpreter's
 * return value becomes the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using Mono.Options;

namespace Branoria.sylatia
{
    class Program
    {
        private static string _debugFile;
        private static string _binFile;
        private static string _commandFilePath = null;
        private static bool _miFlag = false;
        private static bool _simulatorMode = false;
        /// <summary>
        /// Program area size in bytes. The program-size option gives it in units of 0x1000, so the
        /// default 32768 equals program-size=8.
        /// </summary>
        private static int _programAreaSize = 32768;
        /// <summary>
        /// Bytes. The ex-program-size option counts in 0x800 units, so a value of 3 gives 6144.
        /// </summary>
        private static int _exProgramAreaSize = 0;
        /// <summary>
        /// Bytes, set by data-size in 0x1000 units; the default equals data-size=1.
        /// </summary>
        private static int _dataAreaSize = 4096;
        private static int _numRegisters = 16;
        private static bool _excludeMultiplier = false;
        private static string _mtProxyAddress = "127.0.0.1";
        private static uint _mtProxyPort = 22222;
        private static uint _debugPort = 11111;
        /// <summary>
        /// Overwritten after a successful parse by ToDebugClock, which applies its own default of
        /// the same value when debug-clock is absent.
        /// </summary>
        private static uint _debugClock = 1000000;
        private static int _idePid = 0;
        private static string _memoryWindowSetting = string.Empty;
        private static bool _showMemoryWindow = false;
        private static string _peripheralWindowSetting = string.Empty;
        private static bool _showPeripheralWindow = false;
        private static string _tty;
        private static DisplayFormat _displayFormat = DisplayFormat.Both;
        private static bool _showRegisters = true;
        private static bool _cacheEnabled = false;
        /// <summary>
        /// The exit-address option parses its value as hexadecimal text; a value above FFFF throws
        /// and is reported through Usage.
        /// </summary>
        private static UInt16 _exitAddress = (UInt16)Constants.ExitAddress;
        /// <summary>
        /// Kept true only in simulator mode; ParseArgs clears it otherwise.
        /// </summary>
        private static bool _programAreaWritable = false;
        /// <summary>
        /// Returns true only when every argument was recognised, no version request was made and
        /// every value converted; on false, Main exits with -1. Conversion errors from Convert,
        /// from the DNS lookup or from ToDebugClock surface as exceptions during Parse or the
        /// post-processing. They are reported by printing the message and the option list.
        /// </summary>
        static bool ParseArgs(string[] args)
        {
            bool versionFlag = false;
            // Stays empty when no interpreter option is given, which selects non-MI mode.
            string interpreter = string.Empty;
            // Kept as raw text so ToDebugClock can apply unit suffixes after all options are read.
            string debugClockStr = null;
            // Options with a trailing true argument are hidden: they are accepted but not listed
            // by WriteOptionDescriptions. The mtproxy-address value is resolved to an IPv4 address
            // during parsing, so an unknown host fails the whole parse. display-format ignores
            // case, and on an unrecognised value TryParse writes default(DisplayFormat) without
            // raising an error.
            var oSet =
                new OptionSet() {
                    {"debug-file=", "Debug target file",
                        v => { _debugFile = v; }},
                    {"bin-file=", "Binary image file",
                        v => { _binFile = v; }},
                    {"interpreter=", "Select a specific interpreter / user interface",
                        v => { interpreter = v; }},
                    {"x|command=", "Execute debugger commands from FILE.",
                        v => { if (!String.IsNullOrEmpty(v)) { _commandFilePath = v; } }},

                    {"sim-mode=", "true: run in simulator mode / false: run in board mode (default)",
                        v => { if (!string.IsNullOrEmpty(v)) { _simulatorMode = Convert.ToBoolean(v); } }},
                    {"program-size=", "Program area size",
                        v => { if (!String.IsNullOrEmpty(v)) { _programAreaSize = Convert.ToInt32(v) * 0x1000; } }},
                    {"ex-program-size=", "Extended program area size",
                        v => { if (!String.IsNullOrEmpty(v)) { _exProgramAreaSize = Convert.ToInt32(v) * 0x800; } }},
                    {"data-size=", "Data area size",
                        v => { if (!String.IsNullOrEmpty(v)) { _dataAreaSize = Convert.ToInt32(v) * 0x1000; } }},
                    {"num-registers=", "Number of registers available",
                        v => { /*not used now*/ }, true},
                    {"exclude-mul=", "true: exclude multiplier / false: include multiplier (default)",
                        v => { if (!String.IsNullOrEmpty(v)) { _excludeMultiplier = Convert.ToBoolean(v); } }},
                    {"ide-pid=", "Process id of VSCode",
                        v => { if (!string.IsNullOrEmpty(v)) { _idePid = Convert.ToInt32(v); } }, true},
                    {"mtproxy-address=", "Debug proxy server ip address",
                        v => { if (!string.IsNullOrEmpty(v)) { _mtProxyAddress = GetHostAddress(v).ToString(); } }},
                    {"mtproxy-port=", "Debug proxy server port number",
                        v => { if (!string.IsNullOrEmpty(v)) { _mtProxyPort = Convert.ToUInt32(v); } }},
                    {"debug-port=", "Debug port number",
                        v => { if (!String.IsNullOrEmpty(v)) { _debugPort = Convert.ToUInt32(v); } }},
                    {"debug-clock=", "Debug clock speed",
                        v => { debugClockStr =  v; }},
                    {"memory-window-setting=", "Setting file path of memory window",
                        v => { if (!String.IsNullOrEmpty(v)) { _memoryWindowSetting = v; } }},
                    {"show-memory-window=", "true: show MemoryWindow / false: don't show MemoryWindow",
                        v => { if (!String.IsNullOrEmpty(v)) { _showMemoryWindow = Convert.ToBoolean(v); } }},
                    { "peripheral-register-definition=", "deprecated. no longer used.",
                        v => { /*not used now*/ }, true},
                    {"peripheral-window-setting=", "Setting file path of memory window",
                        v => { if (!String.IsNullOrEmpty(v)) { _peripheralWindowSetting = v; } }},
                    {"show-peripheral-window=", "true: show PeipheralWindow / false: don't show PeripheralWindow",
                        v => { if (!String.IsNullOrEmpty(v)) { _showPeripheralWindow = Convert.ToBoolean(v); } }},
                    {"display-format=", "Value display format [normal(default) | hex | both]",
                        v => { if (!String.IsNullOrEmpty(v)) { Enum.TryParse<DisplayFormat>(v, true, out _displayFormat); } }},
                    {"show-registers=", "true: show registers / false: not show registers (defalut)",
                        v => { if (!String.IsNullOrEmpty(v)) { _showRegisters = Convert.ToBoolean(v); } }},
                    {"cache-enabled=", "true: memory and register are cached / false: not cached",
                        v => { if (!String.IsNullOrEmpty(v)) { _cacheEnabled = Convert.ToBoolean(v); } }, true},
                    {"nx",
                        "Do not read any .gdbinit files.",
                       (string v) => { /* obsolete, for compatibility with gdb */}, true}, //for compatibility with gdb
                    {"exit-address=","Set program exit address",
                        v => { if (!String.IsNullOrEmpty(v)) { _exitAddress = Convert.ToUInt16(v, 16); } },true},
                    {"program-area-writable=", "true: Program area is writable / false: Program are is read-only",
                        v => { if (!String.IsNullOrEmpty(v)) { _programAreaWritable = Convert.ToBoolean(v); } }},
                    {"tty=",
                        "tty",
                        v => { _tty = v; },true},
                    {"v|version",
                        "Version",
                        v => { versionFlag = true; }},
                };

            try
            {
                // Parse returns the arguments no option claimed. Any leftover, including a stray
                // positional argument, is treated as an error.
                List<string> remainingArgs = oSet.Parse(args);
                if (remainingArgs.Count > 0)
                {
                    Usage(oSet, remainingArgs);
                    return false;
                }
                // Checked only after the unknown-argument test, so -v together with a bad option
                // prints usage instead of the version.
                if (versionFlag)
                {
                    ShowVersion();
                    return false;
                }
                // Any interpreter value starting with "mi", for example mi or mi2, turns on MI
                // output.
                _miFlag = interpreter.StartsWith("mi");
                // Program-area writability is a simulator-only setting, so board mode gets false
                // whatever was passed.
                _programAreaWritable = _simulatorMode ? _programAreaWritable : false;
                // Runs inside the try so that a malformed clock string such as "fastMHz" is
                // reported through Usage.
                _debugClock = ToDebugClock(debugClockStr);
            }
            catch (Exception te)
            {
                Console.WriteLine(te.Message);
                Usage(oSet, null);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Prints the unknown options when given, then every non-hidden option with its
        /// description, on standard output.
        /// </summary>
        static void Usage(OptionSet oSet, List<string> unknownOptions = null)
        {
            if (unknownOptions != null)
            {
                Console.WriteLine("Unknown option: {0}", string.Join(" ", unknownOptions.ToArray()));
            }
            oSet.WriteOptionDescriptions(Console.Out);
        }

        static void ShowVersion()
        {
            Console.WriteLine("GNU gdb (GDB) 7.6.1");
            // The second line takes its version number from the running assembly's metadata.
            Console.WriteLine("sylatia Version {0}", Assembly.GetExecutingAssembly().GetName().Version);
        }

        static UInt32 ToDebugClock(string debugClockStr)
        {
            UInt32 debugClock = 1000000; //<-default
            if (!string.IsNullOrEmpty(debugClockStr))
            {
                if (debugClockStr.ToLower().EndsWith("mhz"))
                {
                    debugClock = (UInt32)(Convert.ToDouble(debugClockStr.Substring(0, debugClockStr.Length - 3)) * 1000000);
                }
                else if (debugClockStr.ToLower().EndsWith("khz"))
                {
                    debugClock = (UInt32)(Convert.ToDouble(debugClockStr.Substring(0, debugClockStr.Length - 3)) * 1000);
                }
                else if (debugClockStr.ToLower().EndsWith("ghz"))
                {
                    debugClock = (UInt32)(Convert.ToDouble(debugClockStr.Substring(0, debugClockStr.Length - 3)) * 1000000000);
                }
                else if (debugClockStr.ToLower().EndsWith("hz"))
                {
                    debugClock = (UInt32)(Convert.ToDouble(debugClockStr.Substring(0, debugClockStr.Length - 2)));
                }
            }
            return debugClock;
        }

        /// <summary>
        /// Returns the first IPv4 address DNS gives for a host name or literal address, skipping
        /// IPv6 results. When none exists or the lookup fails, the exception is rethrown with the
        /// host name appended, so ParseArgs can print which value was wrong.
        /// </summary>
        static IPAddress GetHostAddress(string hostNameOrAddress)
        {
            try
            {
                return Dns.GetHostAddresses(hostNameOrAddress).First(addr => addr.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message + ": " + hostNameOrAddress, e);
            }
        }

        /// <summary>
        /// Packs the parsed fields into the simulator setting. Mode is 0 for simulator and 1 for
        /// board, IncludeMultiplier is the inverse of the exclude flag, and CacheEnabled becomes 0
        /// or 1.
        /// </summary>
        private static MtsimSetting CreateMtsimSetting()
        {
            int mode = _simulatorMode ? 0 : 1;
            // The initial stack pointer is the last byte of the program area plus the data area.
            // With the defaults it is 32768 + 4096 - 1 = 36863 (0x8FFF).
            int spInitialValue = _programAreaSize + _dataAreaSize- 1;
            int includeMultilier = _excludeMultiplier ? 0 : 1;

            return new MtsimSetting
            {
                Mode = mode,
                MtProxyAddress = _mtProxyAddress,
                MtProxyPort = _mtProxyPort,
                FileName = _binFile,
                InFormat = 0,
                ProgramAreaSize = _programAreaSize,
                ExProgramAreaSize = _exProgramAreaSize,
                DataAreaSize = _dataAreaSize,
                SpInitialValue = spInitialValue,
                GrNum = _numRegisters,
                IncludeMultiplier = includeMultilier,
                AcceptCtrlC = 1,
                CacheEnabled = Convert.ToInt32(_cacheEnabled),
                ExitAddress = _exitAddress,
                ProgramAreaWritable = _programAreaWritable
            };
        }
        /// <summary>
        /// Returns -1 when arguments are rejected or only the version was requested; otherwise
        /// returns whatever the interpreter returns.
        /// </summary>
        static int Main(string[] args)
        {
            if (!ParseArgs(args))
            {
                return -1;
            }
            DebugInfoRetriever debugInfoRetriever = new DebugInfoRetriever();
            DebugInfo debugInfo = null;
            // Without a debug file the interpreter receives null debug info.
            if (!string.IsNullOrEmpty(_debugFile))
            {
                debugInfo = debugInfoRetriever.RetrieveDebugInfo(_debugFile);
            }

            MtsimSetting mtsimSetting = CreateMtsimSetting();
            CommandInterpreter commandInterpreter = new CommandInterpreter(
                _miFlag,
                debugInfo,
                _displayFormat,
                _showRegisters,
                _idePid,
                _debugPort,
                _debugClock,
                _memoryWindowSetting,
                _showMemoryWindow,
                _peripheralWindowSetting,
                _showPeripheralWindow,
                _tty,
                mtsimSetting);
            // Blocks in the interpreter until it finishes. The command file path from -x/--command
            // is null when the option was not given.
            return commandInterpreter.StartInterpret(_commandFilePath, Console.In);
        }
    }
}
