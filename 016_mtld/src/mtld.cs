/*
 * Command-line front end for linking. It validates memory-area sizes given in 4 KiB units, or 2
 * KiB units for the extended program area, and splits object files from the other arguments,
 * pulling out any -Map option. It then runs the bundled ld with the area boundaries as -defsym
 * values and prints ROM usage taken from the map file. Last, it runs objcopy to turn the ELF into
 * a raw binary at the requested output path. Options live in static fields that ParseArgs fills
 * and Main reads afterwards, so ParseArgs must run first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Mono.Options;
using System.Collections.Generic;
using System.Linq;

namespace mtld
{
    class mtld
    {
        // matisse 4KB, 8:2, 12:1, 8 for data area
        static readonly int EXIT_SUCCESS = 0;   // Success
        static readonly int EXIT_FAILURE = 1;   // general exit code for errors.

        /// <summary>
        /// Program area bounds, 8 to 15 units of 4 KiB, checked after the option value has been
        /// multiplied out.
        /// </summary>
        static readonly int PROGRAM_SIZE_MIN = 8 * (4 * 1024);        // 32KB
        static readonly int PROGRAM_SIZE_MAX = 15 * (4 * 1024);       // 60KB

        static readonly int DATA_SIZE_MIN = 1 * (4 * 1024);           // == 4KB
        static readonly int DATA_SIZE_MAX = 8 * (4 * 1024);           // == 32KB

        /// <summary>
        /// Program and data areas together may not pass 16 units, which is 65536 bytes.
        /// </summary>
        static readonly int MEMORY_SIZE_MAX = 16 * (4 * 1024);        // == 64KiB

        // matisse ex(extention) program 2KB, 8:2 for ex program area
        static readonly int EX_PROGRAM_ADDRESS_START = 16 * (4 * 1024);       // == 64KiB
        /// <summary>
        /// The extended program area starts at 64 KiB and must end by 128 KiB, so its size can be
        /// at most 32 units of 2 KiB.
        /// </summary>
        static readonly int EX_PROGRAM_ADDRESS_MAX = 32 * (4 * 1024);         // == 128KiB

        static bool _debugFlag = false;
        static int _programAreaSize = 8 * (4 * 1024);        // 32KB(default)
        static int _dataAreaSize = 1 * (4 * 1024);           // 4KB(default)
        static int _exProgramAreaSize = 0;                   // 0KB(default)
        static bool _excludeMultiplier = true;               // exclude multiplier(default)
        static bool _versionFlag = false;                    // do not show version flag in default

        static string _outDir;                               // output directory
        static string _outFile;                              // output file
        static string _linkerScriptFile = null;              // linker script
        static string _crtFile = null;                       // compiler run time library file
        static string _libcFile = null;                      // libc file                        
        static string _mapFile = null;                       // map file

        static List<string> _extraLinkerArgs;                // extra arguments to send to the linker
        static List<string> _inputFiles;                     // input files
        static void Usage(OptionSet oSet)
        {
            oSet.WriteOptionDescriptions(Console.Out);
            Console.WriteLine("  -Map FILE                  Write a map file");
        }

        static void ShowVersion()
        {
            string major = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString();
            string minor = Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString("00");
            string build = Assembly.GetExecutingAssembly().GetName().Version.Build.ToString("00");

            Console.WriteLine($"mtld Version {major}.{minor}.{build}");
            Console.WriteLine($"  based on LLVM Version 8.00.01 and GNU ld Version 2.30");
        }

        /// <summary>
        /// Wraps a path in double quotes unless it already begins with a double or single quote.
        /// This keeps paths with spaces as one argument on the linker command line.
        /// </summary>
        static string DoubleQuotePath(string path)
        {
            if (!path.StartsWith("\"") && !path.StartsWith("\'"))
            {
                return $"\"{path}\"";
            }
            return path;
        }

        /// <summary>
        /// Returns false whenever Main should stop with the failure code, including after printing
        /// the version for -v. Size options are stored in bytes, so --program-size=10 becomes
        /// 40960.
        /// </summary>
        static bool ParseArgs(string[] args)
        {
            OptionSet option_set = new OptionSet()
                               .Add("o=", "Output filename", v => _outFile = v)
                               .Add("debug", "Debug flag", v => _debugFlag = true, true)
                               .Add("script=", "Linker script", v => _linkerScriptFile = DoubleQuotePath(v))
                               .Add("crt=", "Compiler run time library file", v => _crtFile = DoubleQuotePath(v))
                               .Add("libc=", "libc file", v => _libcFile = DoubleQuotePath(v))
                               .Add("program-size=", "Program area size", v => {if (!String.IsNullOrEmpty(v)) {_programAreaSize = Convert.ToInt32(v) * (4 * 1024);} })
                               .Add("data-size=", "Data area size", v => {if (!String.IsNullOrEmpty(v)) {_dataAreaSize = Convert.ToInt32(v) * (4 * 1024);} })
                               .Add("ex-program-size=", "Extended program area size", v => {if (!String.IsNullOrEmpty(v)) {_exProgramAreaSize = Convert.ToInt32(v) * (2 * 1024);} })
                               .Add("exclude-mul=", "true: exclude multiplier (default)/ false: include multiplier", v => { if (!String.IsNullOrEmpty(v)) { _excludeMultiplier = Convert.ToBoolean(v); } })
                               .Add("v", "Version", v => _versionFlag = true)
                               ;

            try
            {
                // Parse runs the option callbacks, so a size or boolean that does not convert
                // throws here and ends in the catch below. Arguments it does not recognize are
                // returned for the linker.
                _extraLinkerArgs = option_set.Parse(args);
                // Arguments ending in ".o" are treated as input objects; everything else,
                // including archives, stays in the pass-through list.
                _inputFiles = _extraLinkerArgs.Where(arg => arg.EndsWith(".o")).ToList();
                _extraLinkerArgs = _extraLinkerArgs.Where(arg => !arg.EndsWith(".o")).ToList();
                // Quotes are added after the filtering above, once the input files are separated
                // from the raw arguments.
                _inputFiles = _inputFiles.Select(f => $"\"{f}\"").ToList();

                // show version and exit
                if (_versionFlag)
                {
                    ShowVersion();
                    return false;
                }

                if (String.IsNullOrEmpty(_outFile))
                {
                    Usage(option_set);
                    return false;
                }

                if ((_programAreaSize < PROGRAM_SIZE_MIN) || (PROGRAM_SIZE_MAX < _programAreaSize))
                {
                    Console.Error.WriteLine("mtld: error: --program-size should be 8 - 15");
                    return false;
                }
                if ((_dataAreaSize < DATA_SIZE_MIN) || (DATA_SIZE_MAX < _dataAreaSize))
                {
                    Console.Error.WriteLine("mtld: error: --data-size should be 1 - 8");
                    return false;
                }

                if (MEMORY_SIZE_MAX < (_programAreaSize + _dataAreaSize))
                {
                    Console.Error.WriteLine("mtld: error: Sum of --program-size and --data-size should be < 17");
                    return false;
                }

                // With --ex-program-size=33 the end would be 65536 + 67584, above the 131072
                // limit.
                if (EX_PROGRAM_ADDRESS_MAX < (EX_PROGRAM_ADDRESS_START + _exProgramAreaSize))
                {
                    Console.Error.WriteLine("mtld: error: --ex-program-size should be 0 - 32");
                    return false;
                }

                // search Map file options
                int i = _extraLinkerArgs.FindIndex(arg => arg.StartsWith("-Map"));
                if (0 <= i)
                {
                    if ("-Map".Length < _extraLinkerArgs[i].Length)
                    {
                        // '-Map=PATH'
                        _mapFile = _extraLinkerArgs[i];
                        // Drops the five characters of "-Map=", leaving the path.
                        _mapFile = _mapFile.Remove(0, 5);

                        _extraLinkerArgs.RemoveAt(i);
                    }
                    else
                    {
                        // '-Map', 'PATH'
                        _mapFile = _extraLinkerArgs[i + 1];

                        _extraLinkerArgs.RemoveRange(i, 2);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Usage(option_set);
                return false;
            }

            // output directory
            _outDir = Path.GetDirectoryName(_outFile);
            return true;
        }

        /// <summary>
        /// Runs ld and relays its standard error after it finishes. Its standard output is not
        /// redirected. The boolean result reports whether the exit code was zero.
        /// </summary>
        static bool StartLinkerProcess(string exePath, string arg, bool reformatStderr = false, string outputFile = null)
        {
            if (_debugFlag)
            {
                Console.WriteLine("{0} {1}", exePath, arg);
            }

            const string dwarf_err_top = "Dwarf Error: ";

            string strline;
            int exit_code = 0;
            ProcessStartInfo p = new ProcessStartInfo(exePath);
            p.CreateNoWindow = false;
            p.ErrorDialog = true;
            p.RedirectStandardError = true;
            p.RedirectStandardOutput = false;
            p.UseShellExecute = false;
            p.Arguments = arg;
            Process c = new Process();
            c.StartInfo = p;
            c.Start();

            List<string> lines = new List<string>();

            Thread.Sleep(1);
            // Standard error is drained to its end before WaitForExit. Waiting first could block
            // once the redirected pipe buffer fills.
            while ((strline = c.StandardError.ReadLine()) != null)
            {
                lines.Add(strline);
            }

            if (reformatStderr)
            {
                List<string> dwarf_errors = new List<string>();
                int err_count = 1;

                foreach (string l in lines)
                {
                    strline = l;

                    // remove exePath head
                    if (strline.StartsWith(exePath))
                    {
                        // Removes the program path and the one character after it, so only the
                        // message text is left.
                        strline = strline.Remove(0, exePath.Length + 1);
                    }

                    // if line is Dwarf Error:, save it and continue
                    if (strline.StartsWith(dwarf_err_top))
                    {
                        dwarf_errors.Add(strline.Remove(0, dwarf_err_top.Length));
                        continue;
                    }

                    // if line is relocation truncated to fit or region overlaps or general error, show it
                    Console.Error.WriteLine(string.Format("{0}:1:{1}: error: linker error: {2}", outputFile, err_count++, strline));
                }

                // there was no region overlaps or general error
                if(err_count == 1)
                {
                    // show Dwarf Errors
                    foreach (string e in dwarf_errors)
                    {
                        Console.Error.WriteLine(string.Format("{0}:1:{1}: error: linker error: {2}", outputFile, err_count++, e));
                    }
                }
            }
            else
            {
                foreach (string l in lines)
                {
                    Console.Error.WriteLine(l);
                }
            }

            c.WaitForExit();
            exit_code = c.ExitCode;
            c.Close();

            return exit_code == 0;
        }

        /// <summary>
        /// Same launch and stderr handling as the linker call, but each stderr line is echoed
        /// unchanged.
        /// </summary>
        static bool StartProcess(string exePath, string arg)
        {
            if (_debugFlag)
            {
                Console.WriteLine("{0} {1}", exePath, arg);
            }

            string strline;
            int exit_code = 0;
            ProcessStartInfo p = new ProcessStartInfo(exePath);
            p.CreateNoWindow = false;
            p.ErrorDialog = true;
            p.RedirectStandardError = true;
            p.RedirectStandardOutput = false;
            p.UseShellExecute = false;
            p.Arguments = arg;
            Process c = new Process();
            c.StartInfo = p;
            c.Start();

            Thread.Sleep(1);
            while ((strline = c.StandardError.ReadLine()) != null)
            {
                System.Console.Error.WriteLine(strline);
            }
            c.WaitForExit();
            exit_code = c.ExitCode;
            c.Close();

            return exit_code == 0;
        }

        /// <summary>
        /// Prints section sizes and ROM usage from the linker's size symbols. It prints nothing
        /// when no map file was requested (File.Exists is false for null), when no parser accepts
        /// the file, or when any of the six symbols is missing. All values are converted before the
        /// first write, so output is all or nothing.
        /// </summary>
        static void DisplayRomSize(string mapFile)
        {
            if (!File.Exists(mapFile))
            {
                return;
            }

            try
            {
                ParseResult symbol_table = MapfileParser.GetSystemSymbolTable(mapFile);

                string[] symbol_text = symbol_table.Where(symbol => symbol.ElementAt(0) == "__text_size").FirstOrDefault();
                string[] symbol_extext = symbol_table.Where(symbol => symbol.ElementAt(0) == "__extext_size").FirstOrDefault();
                string[] symbol_rodata = symbol_table.Where(symbol => symbol.ElementAt(0) == "__rodata_size").FirstOrDefault();
                string[] symbol_data = symbol_table.Where(symbol => symbol.ElementAt(0) == "__data_size").FirstOrDefault();
                string[] symbol_signature = symbol_table.Where(symbol => symbol.ElementAt(0) == "__signature_size").FirstOrDefault();
                string[] symbol_bss = symbol_table.Where(symbol => symbol.ElementAt(0) == "__bss_size").FirstOrDefault();

                // The value column of these symbols holds the size. The parser stores the address
                // field of the assignment line, which for these symbols is the size itself.
                UInt32 text_size = Convert.ToUInt32(symbol_text[(int)MapfileParser.VariableField.Addr]);
                UInt32 extext_size = Convert.ToUInt32(symbol_extext[(int)MapfileParser.VariableField.Addr]);
                UInt32 rodata_size = Convert.ToUInt32(symbol_rodata[(int)MapfileParser.VariableField.Addr]);
                UInt32 data_size = Convert.ToUInt32(symbol_data[(int)MapfileParser.VariableField.Addr]);
                UInt32 signature_size = Convert.ToUInt32(symbol_signature[(int)MapfileParser.VariableField.Addr]);
                UInt32 bss_size = Convert.ToUInt32(symbol_bss[(int)MapfileParser.VariableField.Addr]);

                Console.Write("Program Size: text={0} ", text_size);
                if(0 < extext_size)
                {
                    Console.Write("extext={0} ", extext_size);
                }
                Console.Write("rodata={0} data={1} ", rodata_size, data_size);
                if(0 < signature_size)
                {
                    Console.Write("signature={0} ", signature_size);
                }
                Console.WriteLine("bss={0}", bss_size);
                // Bss takes no ROM, and extext is counted against its own area below. With text
                // 1000, rodata 200, data 50 and no signature, the default output is "Rom Usage:
                // 1250 / 32768".
                Console.WriteLine("Rom Usage: {0} / {1}", text_size + rodata_size + data_size + signature_size, _programAreaSize);
                if(0 < _exProgramAreaSize)
                {
                    Console.WriteLine("Extended Rom Usage: {0} / {1}", extext_size, _exProgramAreaSize);
                }
            }
            catch (Exception) { }
        }

        static int Main(string[] args)
        {
            if (!ParseArgs(args))
            {
                return EXIT_FAILURE;   // return error instead of usage
            }

            // ld and objcopy are looked up in a "tool" folder beside this executable. The default
            // crt, libc and linker script come from "../lib" relative to that folder.
            string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string dirName = "tool";

            string exe = ".exe";
            string ldPath = Path.Combine(path, dirName, "ld" + exe);
            string objcopyPath = Path.Combine(path, dirName, "objcopy" + exe);

            // lib paths
            if (_crtFile == null)
            {
                // The crt archive chosen depends on --exclude-mul, unless --crt names one
                // directly.
                if (_excludeMultiplier)
                {
                    _crtFile = $"\"{path}{Path.DirectorySeparatorChar}..{Path.DirectorySeparatorChar}lib{Path.DirectorySeparatorChar}crt0.a\"";
                }
                else
                {
                    _crtFile = $"\"{path}{Path.DirectorySeparatorChar}..{Path.DirectorySeparatorChar}lib{Path.DirectorySeparatorChar}crt0_with_mul.a\"";
                }
            }

            if (_libcFile == null)
            {
                _libcFile = $"\"{path}{Path.DirectorySeparatorChar}..{Path.DirectorySeparatorChar}lib{Path.DirectorySeparatorChar}libc.a\"";
            }

            if (_linkerScriptFile == null)
            {
                _linkerScriptFile = $"\"{path}{Path.DirectorySeparatorChar}..{Path.DirectorySeparatorChar}lib{Path.DirectorySeparatorChar}ldscripts{Path.DirectorySeparatorChar}matisse.x\"";
            }

            // convert byte to string in hex-decimal digit
            string _programAreaAddress  = string.Format("0x{0:X}", _programAreaSize);                                    // program area start
            // Defaults give 0x9000, the program size plus the data size.
            string _dataAreaAddress     = string.Format("0x{0:X}", _programAreaSize + _dataAreaSize);                    // data area start
            // Defaults give 0x10000. With --ex-program-size=4 the value is 65536 + 8192, which is
            // 0x12000.
            string _exProgramAreaAddress= string.Format("0x{0:X}", EX_PROGRAM_ADDRESS_START + _exProgramAreaSize);      // extention program end
            // ld writes to this ELF path, and objcopy then writes the binary to the path the user
            // named.
            string elfFile = Path.ChangeExtension(_outFile, ".elf");

            // invoke linker process
            string ldArgs = $"-defsym __data_start={_programAreaAddress} -defsym __data_end={_dataAreaAddress} -defsym __extext_end={_exProgramAreaAddress}" +
                $" --script {_linkerScriptFile} {(_mapFile == null ? "" : $"-Map=\"{_mapFile}\"")} {string.Join(" ", _inputFiles)} {string.Join(" ", _extraLinkerArgs)}" +
                $" {_libcFile} {_crtFile}" +
                $" -o \"{elfFile}\"";

            if (StartLinkerProcess(ldPath, ldArgs, reformatStderr: true, outputFile: _outFile) == false)
            {
                return EXIT_FAILURE;
            }

            // This runs only after a successful link, so the map file it reads belongs to this
            // build.
            DisplayRomSize(_mapFile);

            // invoke objcopy process
            string objcopyArgs = $"-I elf32-avr --gap-fil=0xff -O binary \"{elfFile}\" \"{_outFile}\"";

            if (StartProcess(objcopyPath, objcopyArgs) == false)
            {
                return EXIT_FAILURE;
            }

            return EXIT_SUCCESS;
        }
    }
}
