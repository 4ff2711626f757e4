/*
 * Command-line compiler driver that turns C, assembly and object inputs into an object, assembly,
 * preprocessed text or a linked binary. It does this by running clang, llc, llvm-mc and a linker
 * found beside the executable. Main first calls ParseArgs, which fills the shared static fields:
 * inputs, output name, mode flags, and the compiler, linker and dependency arguments. Every later
 * step reads those fields, so ParseArgs must run first. Each input is then sent by extension to
 * DoPreprocess, DoCompile or DoAssemble, which collect intermediate files in one list. Unless -c,
 * -S or -E is given, DoLink joins the results, and the intermediates are deleted unless --debug is
 * on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

using Mono.Options;

namespace mtcc
{
    class mtcc
    {
        /// <summary>
        /// Exit codes returned by Main and by each Do step; Main stops at the first step that does
        /// not return EXIT_SUCCESS.
        /// </summary>
        private static readonly int EXIT_SUCCESS = 0;
        private static readonly int EXIT_FAILURE = 1;

        /// <summary>
        /// Text after -O. ParseArgs accepts only 0, 1, 2, 3 or s, and clang receives it as
        /// -O&lt;level&gt;.
        /// </summary>
        private static string _optLevel = "2";
        private static bool _debugFlag = false;
        /// <summary>
        /// True when -E is given without -o. Main then runs only DoCheckMacro, and ParseArgs
        /// returns before building the file and linker lists.
        /// </summary>
        private static bool _macroCheckMode = false;

        private static bool _cFlag = false;
        private static bool _sFlag = false;
        private static bool _eFlag = false;
        private static bool _versionFlag = false;
        /// <summary>
        /// Forwarded to CodeChecker.CheckUsingUnsupportedFeatures during each compile.
        /// </summary>
        private static bool _acceptMainArgs = false;

        /// <summary>
        /// Non-option arguments, each split on commas, so a.c,b.c becomes two inputs.
        /// </summary>
        private static List<string> _inputFiles;
        /// <summary>
        /// Set from -o or defaulted by ParseArgs. Its directory is where intermediate .check.ll,
        /// .ll, .asm and .o files are written.
        /// </summary>
        private static string _finalOutputFile;

        /// <summary>
        /// Linker inputs in order: the input files, with .c, .asm and .s replaced by their object
        /// path beside the output, followed by -L and -l options.
        /// </summary>
        private static List<string> _linkerFileArgs;
        /// <summary>
        /// Pieces of each -Wl, argument after the -Wl prefix, placed first on the linker command
        /// line.
        /// </summary>
        private static List<string> _extraLinkerArgs;

        /// <summary>
        /// Leftover options passed to clang; by the end of ParseArgs each is wrapped in quotes
        /// unless already quoted.
        /// </summary>
        private static List<string> _extraCompilerArgs;

        /// <summary>
        /// Number of finished steps; ShowProgress increments it and compares it with
        /// _progressStepMax.
        /// </summary>
        private static int _currentProgress = 0;
        private static bool _showProgress = false;
        private static int _progressStepMax;

        /// <summary>
        /// Value of -MF. Because the OptionSet consumes it, ParseArgs adds it back to _depOptions
        /// as one quoted option.
        /// </summary>
        private static string _depFile = null;
        /// <summary>
        /// -M options taken out of the clang arguments and appended only to the final clang compile
        /// commands, not to the check or .ll runs.
        /// </summary>
        private static List<string> _depOptions;
        /// <summary>
        /// True when -emit-llvm is among the leftover arguments; it changes how DoCompile makes the
        /// object under --debug.
        /// </summary>
        private static bool _emitLlvm = false;

        /// <summary>
        /// Tool paths set by Main from the executable's folder before any step runs.
        /// </summary>
        private static string _llvmMcPath;
        private static string _clangPath;
        private static string _llcPath;
        private static string _includePath;

        private static string _linkerPath;   

        /// <summary>
        /// -Wl is printed by hand because ParseArgs handles it itself rather than through the
        /// OptionSet.
        /// </summary>
        private static void Usage(OptionSet oSet)
        {
            oSet.WriteOptionDescriptions(Console.Out);
            Console.Out.WriteLine("  -Wl,<arg>                  Pass the comma separated arguments in <arg> to the linker");
        }

        /// <summary>
        /// Minor and build are zero-padded to two digits, so version 1.2.3 prints as 1.02.03.
        /// </summary>
        private static void ShowVersion()
        {
            var major = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString();
            var minor = Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString("00");
            var build = Assembly.GetExecutingAssembly().GetName().Version.Build.ToString("00");
            Console.WriteLine("mtcc Version {0}.{1}.{2}", major, minor, build);
            Console.WriteLine("  based on LLVM Version 8.00.01 and clang Version 8.00.01");
        }                

        private static bool IsLinkerArg(string arg)
        {
            return arg.StartsWith("-Wl,");
        }

        /// <summary>
        /// Splits on every comma, including the one after -Wl, so element 0 is always -Wl. For
        /// example, -Wl,--map,out.map gives -Wl, --map and out.map.
        /// </summary>
        private static string[] ParseLinkerArgs(string linkerArgs)
        {
            return linkerArgs.Split(',');
        }

        /// <summary>
        /// Only these five strings pass, e.g. -O3 is accepted, while -Oz or -O4 makes ParseArgs
        /// print usage.
        /// </summary>
        private static bool IsValidOptLevel(string optLevel)
        {
            return optLevel == "0" || optLevel == "1" || optLevel == "2" || optLevel == "3" || optLevel == "s";
        }

        /// <summary>
        /// llc gets 2 for the size levels s and z; any other level is passed through unchanged,
        /// e.g. 3 stays 3.
        /// </summary>
        private static string CreateLlcOptimizationLevel(string compilerOptimizationLevel)
        {
            if (compilerOptimizationLevel == "s" || compilerOptimizationLevel == "z")
            {
                return "2";
            }
            else
            {
                return compilerOptimizationLevel;
            }
        }

        /// <summary>
        /// Fills the shared static fields from the command line and returns false when Main should
        /// exit with failure, including after printing the version or usage. The OptionSet consumes
        /// the registered options and returns the rest. Those leftovers are then split, in order,
        /// into -Wl pieces, input files, -L/-l linker options, -M dependency options and the
        /// remaining clang arguments. Each split removes its items before the next one reads the
        /// list.
        /// </summary>
        private static bool ParseArgs(string[] args)
        {
            // The true fourth argument marks debug, accept-main-args, progress and MF as hidden
            // from the usage listing.
            var options = new OptionSet()
                .Add("O=", "Optimization level. [0,1,2,s] (default = '-O2')", v => _optLevel = v)
                .Add<string>("o=", "Output file name (*.o)", v => _finalOutputFile = String.Format("{0}", v))
                .Add("debug", "Debug flag", (v) => _debugFlag = true, true)
                .Add("c", "Only run preprocess, compile, and assemble steps", v => _cFlag = true)
                .Add("S", "Only run preprocess and compilation steps", v => _sFlag = true)
                .Add("accept-main-args", "Accept args in entry point function (main)", (v) => _acceptMainArgs = true, true)
                .Add("v", "Version", v => _versionFlag = true)
                .Add("progress", "Show progress", (v) => _showProgress = true, true)
                .Add("MF=", "", v => _depFile = v, true);
            
            try
            {
                _extraCompilerArgs = options.Parse(args);

                // A remaining argument equal to "-E" turns on preprocess mode; longer options or
                // paths holding that text do not.
                _eFlag = _extraCompilerArgs.Any(arg => arg == "-E");
                // Macro check mode needs -E with no -o; with -o, -E instead preprocesses the
                // single .c input into that output.
                _macroCheckMode = _eFlag && string.IsNullOrEmpty(_finalOutputFile);

                _emitLlvm = _extraCompilerArgs.Any(v => v == "-emit-llvm");
                
                // Returns before any list is built, so _inputFiles and the linker lists stay null
                // in this mode. Only DoCheckMacro runs, with the leftover arguments as given.
                if (_macroCheckMode)
                {
                    return true;
                }

                // Example: -Wl,-Map,out.map,--gc adds -Map, out.map and --gc, because Skip(1)
                // drops the leading -Wl piece.
                _extraLinkerArgs = _extraCompilerArgs
                    .Where(arg => IsLinkerArg(arg))
                    .Select(arg => ParseLinkerArgs(arg))
                    .SelectMany(arg => arg.Skip(1)).ToList();

                // The -Wl entries are removed so they are not passed to clang.
                if (_extraLinkerArgs.Count() != 0)
                {
                    _extraCompilerArgs.RemoveAll(arg => IsLinkerArg(arg));
                }

                // The version is checked only after the macro-mode return, so -v together with -E
                // and no -o runs the macro check instead.
                if (_versionFlag)
                {
                    ShowVersion();
                    return false;
                }

                // Any argument not starting with '-' is an input, and comma lists are split, e.g.
                // a.c,b.s gives a.c and b.s.
                _inputFiles = _extraCompilerArgs
                    .Where(opt => !opt.StartsWith("-"))
                    .Select(arg => arg.Split(','))
                    .SelectMany(arg => arg).ToList<string>();
                
                // remove "input.c" input.o" (except -Wl,xx,<input_files>,xx)
                _extraCompilerArgs.RemoveAll((opt) => !opt.StartsWith("-"));

                // -L and -l options move from the clang arguments to the linker list, after the
                // inputs, keeping their order.
                _linkerFileArgs = new List<string>();
                foreach (var arg in _extraCompilerArgs)
                {
                    if (arg.StartsWith("-L") || arg.StartsWith("-l"))
                    {
                        _linkerFileArgs.Add(arg);
                    }                        
                }
                // Except also yields each remaining argument only once, so duplicate clang
                // arguments collapse into one.
                _extraCompilerArgs = _extraCompilerArgs.Except(_linkerFileArgs).ToList();
                _linkerFileArgs = _inputFiles.Concat(_linkerFileArgs).ToList();

                // No input files means usage is printed and Main exits with failure.
                if (!_macroCheckMode && _inputFiles.Count == 0)
                {                    
                    Usage(options);
                    return false;
                }

                if (!IsValidOptLevel(_optLevel))
                {
                    Usage(options);
                    return false;
                }

                // For -c or -S, the default output is the first input with its extension replaced,
                // e.g. src/main.c gives src/main.o or src/main.s. Otherwise it is a.bin in the
                // current directory.
                if (string.IsNullOrEmpty(_finalOutputFile))
                {
                    if (_cFlag)
                    {
                        _finalOutputFile = Path.ChangeExtension(_inputFiles[0], "o");
                    }
                    else if (_sFlag)
                    {
                        _finalOutputFile = Path.ChangeExtension(_inputFiles[0], "s");
                    }
                    else
                    {
                        _finalOutputFile = "a.bin";
                    }
                }

                // Source inputs are replaced by the object path that DoCompile or DoAssemble
                // writes in link mode: the input's name with .o in the output's directory, quoted.
                // For example, output build/app.bin and input src/x.c give "build/x.o". Inputs
                // ending in .o stay as given.
                _linkerFileArgs = _linkerFileArgs.Select(arg =>
                {
                    if (!arg.StartsWith("-"))
                    {
                        if (arg.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase)
                            || arg.EndsWith(".asm", StringComparison.CurrentCultureIgnoreCase)
                            || arg.EndsWith(".s", StringComparison.CurrentCultureIgnoreCase))
                        {
                            return CreateOutFilePath(_finalOutputFile, arg, "o");
                        }
                    }
                    return arg;
                }).ToList<string>();

                // -M options such as -MD are split off so that only the final clang run of each
                // compile writes dependency data.
                _depOptions = _extraCompilerArgs.Where(arg => arg.StartsWith("-M")).ToList<string>();

                _extraCompilerArgs = _extraCompilerArgs.Except(_depOptions).ToList();
                // -MF was consumed by the OptionSet, so its file is added back here as one option
                // string with a quoted path.
                if (!string.IsNullOrEmpty(_depFile))
                {
                    _depOptions.Add(String.Format("-MF {0}", Util.QuotePath(_depFile)));
                }

                // Size level s adds -mllvm -enable-newgvn for clang unless -enable-newgvn is
                // already present.
                if(_optLevel == "s" && !_extraCompilerArgs.Contains("-enable-newgvn"))
                {
                    _extraCompilerArgs.Add("-mllvm");
                    _extraCompilerArgs.Add("-enable-newgvn");
                }

                // Quoting comes after all filtering, so the earlier StartsWith and Except tests
                // saw unquoted text. Arguments that are already quoted are left as they are.
                _extraCompilerArgs = _extraCompilerArgs.Select(arg => Util.QuotePath(arg)).ToList();

                // -c or -S with several inputs is refused, since each would need its own output
                // name.
                if (1 < _inputFiles.Count())
                {
                    if (_cFlag || _sFlag)
                    {
                        Console.WriteLine("mtcc: error: cannot specify -c or -S for multiple input files");
                        return false;
                    }
                }

                // -E reaches here only together with -o, so this rejects -E -o when there is more
                // than one input.
                if (1 < _inputFiles.Count() && _eFlag && !string.IsNullOrEmpty(_finalOutputFile))
                {
                    Console.WriteLine("mtcc: error: cannot specify -o when generating multiple output files");
                    return false;
                }

                // With -c or -S nothing is linked, so -Wl pieces go unused; the warning appears
                // once two or more pieces are present.
                if (1 < _extraLinkerArgs.Count())
                {
                    if (_cFlag || _sFlag)
                    {
                        Console.WriteLine(String.Format("mtcc: warning: 'linker' input unused"));
                    }
                }

                // Progress is shown only for a full compile-and-link run without --debug.
                if (_cFlag || _sFlag || _eFlag || _debugFlag)
                {
                    _showProgress = false;
                }

                if (_showProgress)
                {
                    // One step per input plus one for the link, e.g. three inputs give 4 steps of
                    // 25% each.
                    _progressStepMax = _inputFiles.Count + 1;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Usage(options);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a quoted path from inFile's name with a new extension, placed in outFile's
        /// directory. If GetDirectoryName throws, the bare name is used. For example, outFile
        /// out/a.bin, inFile src/m.c and extension o give "out/m.o".
        /// </summary>
        private static string CreateOutFilePath(string outFile, string inFile, string extension)
        {
            string dir;
            try
            {
                dir = Path.GetDirectoryName(outFile);
            }
            catch (Exception)
            {
                dir = "";
            }
            // When outFile has no directory part, dir is empty and Combine returns just the new
            // file name.
            var fileName = Path.ChangeExtension(Path.GetFileName(inFile), extension);
            return String.Format("{0}", Util.QuotePath(Path.Combine(dir, fileName).ToString()));
        }

        /// <summary>
        /// Redraws a 50-cell bar on the same line using a carriage return, and ends the line at
        /// 100%.
        /// </summary>
        private static void ShowProgress()
        {
            int maxLen = 50;

            _currentProgress++;
            // Integer division: step 1 of 4 gives bar 12 and 25%. Cells 0 through bar are starred,
            // so 13 stars show, and at the last step all 50 are starred.
            int bar = maxLen * _currentProgress / _progressStepMax;
            int parsent = 100 * _currentProgress / _progressStepMax;
            Console.Out.Write("\r");
            Console.Out.Write("[");
            for (int i = 0; i < maxLen; i++)
            {
                if (i <= bar)
                {
                    Console.Out.Write("*");
                }
                else
                {
                    Console.Out.Write(" ");
                }
            }
            Console.Out.Write("] {0}%", parsent);
            if (parsent == 100)
            {
                Console.Out.WriteLine("");
            }
        }

        /// <summary>
        /// Returns the exit code of the last step run. A failing step returns at once, which skips
        /// RemoveTmpFiles, so files made up to that point stay on disk.
        /// </summary>
        private static int Main(string[] args)
        {
            if (!ParseArgs(args))
            {
                return EXIT_FAILURE;
            }

            string applicationPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string toolName = "tool";
            string exeExtension = ".exe";

            // clang, llc and llvm-mc are looked up in a tool folder beside the executable, and the
            // linker directly beside it.
            _llvmMcPath = Path.Combine(applicationPath, toolName, "llvm-mc" + exeExtension);
            _clangPath = Path.Combine(applicationPath, toolName, "clang" + exeExtension);
            _llcPath = Path.Combine(applicationPath, toolName, "llc" + exeExtension);
            // Headers come from an include folder one level above the executable's folder, quoted
            // for use after -isystem.
            _includePath = Util.QuotePath(Path.Combine(applicationPath, String.Format("..{0}include", Path.DirectorySeparatorChar)));
            _linkerPath = Path.Combine(applicationPath, "mtld" + exeExtension);

            // ret starts as failure, so an unrecognised first input such as notes.txt ends the run
            // with failure. After a successful step, such an input is skipped and its result stays
            // from the previous step.
            int ret = EXIT_FAILURE;
            // Collects intermediate paths from every step so they can be deleted together at the
            // end.
            List<string> tmpFiles = new List<string>();

            if (_macroCheckMode)
            {
                ret = DoCheckMacro();
            }
            else
            {
                foreach (var inputFile in _inputFiles)
                {
                    // -E only changes how .c files are handled; .s and .asm inputs still go to
                    // DoAssemble.
                    if (inputFile.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase) && _eFlag)
                    {
                        ret = DoPreprocess(inputFile, tmpFiles);
                    }
                    else if (inputFile.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase))
                    {
                        ret = DoCompile(inputFile, tmpFiles, _showProgress);
                    }
                    else if (inputFile.EndsWith(".asm", StringComparison.CurrentCultureIgnoreCase) || inputFile.EndsWith(".s", StringComparison.CurrentCultureIgnoreCase))
                    {
                        ret = DoAssemble(inputFile, tmpFiles, _showProgress);
                    }
                    else if (inputFile.EndsWith(".o", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // .o inputs need no work here because they are already in the linker list.
                        continue;
                    }
                    if (ret != EXIT_SUCCESS)
                    {
                        return ret;
                    }
                }

                if (!_cFlag && !_sFlag && !_eFlag)
                {
                    // -Wl pieces come first, then inputs and -L/-l options. Each is quoted unless
                    // it already starts with a quote, as the paths from CreateOutFilePath do.
                    var linkArgs = _extraLinkerArgs.Concat(_linkerFileArgs).Select(
                        arg => arg.StartsWith("\"") ? arg : String.Format("\"{0}\"", arg)).ToList();
                    ret = DoLink(linkArgs, _showProgress);
                }
            }

            // With --debug the intermediate files are kept for inspection.
            if (!_debugFlag)
            {
                RemoveTmpFiles(tmpFiles);
            }
            return ret;
        }
                
        /// <summary>
        /// Runs clang once with the user's arguments, which include -E, plus the target and include
        /// settings. No -o is added, so the preprocessed text goes to standard output, which
        /// StartProcess does not redirect.
        /// </summary>
        protected static int DoCheckMacro()
        {
            var args = String.Format("-nostdinc -isystem{0} --target=matisse -std=c99 {1}",
                _includePath,
                String.Join(" ", _extraCompilerArgs));
            
            if (!Util.StartProcess(_clangPath, args, true, _debugFlag))
            {
                return EXIT_FAILURE;
            }
            return EXIT_SUCCESS;
        }
                
        /// <summary>
        /// Writes one .c file's preprocessed text to _finalOutputFile. ParseArgs only reaches this
        /// path with -o and a single input.
        /// </summary>
        protected static int DoPreprocess(string inputFile, List<string> tmpFiles)
        {
            StringBuilder args = new StringBuilder();
            string dir = Path.GetDirectoryName(_finalOutputFile);
            string fileName = Path.GetFileName(inputFile);

            args.AppendFormat("-nostdinc -isystem{0} -E --target=matisse -std=c99 {1} \"{2}\"",
                _includePath,
                String.Join(" ", _extraCompilerArgs),
                inputFile);

            if (!string.IsNullOrEmpty(_finalOutputFile))
            {
                args.AppendFormat(" -o \"{0}\"", _finalOutputFile);
            }

            if (!Util.StartProcess(_clangPath, args.ToString(), true, _debugFlag))
            {
                return EXIT_FAILURE;
            }

            return EXIT_SUCCESS;
        }
                
        /// <summary>
        /// Assembles one .s or .asm file into an object with llvm-mc. With -S nothing is assembled
        /// and a warning is printed instead. With -c the object goes straight to _finalOutputFile.
        /// Otherwise it goes to the input's name with .o in the output directory, which matches the
        /// path in the linker list, and it is recorded as temporary.
        /// </summary>
        protected static int DoAssemble(string inputFile, List<string> tmpFiles, bool showProgress)
        {
            string outputFile, dir, fileName, tmpObjFile = "";

            dir = Path.GetDirectoryName(_finalOutputFile);
            fileName = Path.GetFileName(inputFile);

            // .o and .c inputs return success without work, so only assembly files reach llvm-mc.
            if (inputFile.EndsWith(".o", StringComparison.CurrentCultureIgnoreCase)
                || inputFile.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase))
            {
                return EXIT_SUCCESS;
            }

            // The progress step is counted before the -S check, so a skipped file still advances
            // the bar.
            if (showProgress) { ShowProgress(); }

            if (_sFlag)
            {
                Console.Out.WriteLine("mtcc: warning: {0}: 'assembler' input unused [-Wunused-command-line-argument]", inputFile);
                return EXIT_SUCCESS;
            }

            if (_cFlag)
            {
                tmpObjFile = _finalOutputFile;
            }
            else
            {
                tmpObjFile = Path.ChangeExtension(Path.Combine(dir, fileName), "o");
                tmpFiles.Add(tmpObjFile);
            }

            // Both paths are quoted so that spaces in them survive the single argument string.
            outputFile = String.Format("-triple=matisse -filetype=obj \"{0}\" -o \"{1}\"", inputFile, tmpObjFile);

            if (!Util.StartProcess(_llvmMcPath, outputFile, true, _debugFlag))
            {
                return EXIT_FAILURE;
            }

            return EXIT_SUCCESS;
        }
                
        /// <summary>
        /// Compiles one .c file in stages. First clang writes unoptimised LLVM IR with debug info
        /// to a .check.ll file beside the output, which CodeChecker inspects. A true result means
        /// an unsupported feature and ends with failure. Without --debug, a single clang run then
        /// produces the object (in -c or link mode) or assembly (with -S). With --debug, clang
        /// writes a .ll at the chosen level, llc turns it into assembly, and then clang compiles
        /// the source again to the object.
        /// </summary>
        protected static int DoCompile(string inputFile, List<string> tmpFiles, bool showProgress)
        {         
            string dir, fileName, outputPath, baseFilePath, outputFile, unsupportedCheckFilePath;
            
            dir = Path.GetDirectoryName(_finalOutputFile);
            fileName = Path.GetFileName(inputFile);
            baseFilePath = Path.Combine(dir, fileName);

            if(inputFile.EndsWith(".s", StringComparison.CurrentCultureIgnoreCase) ||
                inputFile.EndsWith(".asm", StringComparison.CurrentCultureIgnoreCase) ||
                inputFile.EndsWith(".o", StringComparison.CurrentCultureIgnoreCase))
            {
                return EXIT_SUCCESS;
            }

            // For example, output out/app.bin and input src/m.c give out/m.check.ll.
            unsupportedCheckFilePath = Path.ChangeExtension(baseFilePath, "check.ll");
            outputFile = String.Format("-Wall -Wunused-parameter -Werror=shift-count-overflow -Werror=implicit-function-declaration -nostdinc -isystem{0} -c -S -O0 --target=matisse -emit-llvm -g -std=c99 {1} \"{2}\" -o \"{3}\"",
                _includePath,
                String.Join(" ", _extraCompilerArgs),
                inputFile,
                unsupportedCheckFilePath);

            // The .check.ll file is recorded as temporary only after the check passes, so it stays
            // on disk when the check reports a problem.
            if (CodeChecker.CheckUsingUnsupportedFeatures(_clangPath, outputFile, unsupportedCheckFilePath, _debugFlag, _acceptMainArgs, showProgress))
            {
                return EXIT_FAILURE;
            }

            tmpFiles.Add(unsupportedCheckFilePath);
            // Progress advances once per .c file, after the check.
            if (showProgress) { ShowProgress(); }

            if (_debugFlag)
            {
                // This .ll is built at -O<level> without -g, unlike the check file.
                string tmpLlFilePath = Path.ChangeExtension(baseFilePath, "ll");
                tmpFiles.Add(tmpLlFilePath);
                // Output LLVM
                outputFile = String.Format("-Wall -Wunused-parameter -Werror=shift-count-overflow -Werror=implicit-function-declaration -nostdinc -isystem{0} -c -S -O{1} --target=matisse -emit-llvm -std=c99 {2} \"{3}\" -o \"{4}\"",
                _includePath,
                _optLevel,
                String.Join(" ", _extraCompilerArgs),
                inputFile,
                tmpLlFilePath);

                if (!Util.StartProcess(_clangPath, outputFile, false, _debugFlag))
                {
                    return EXIT_FAILURE;
                }

                // Output .s
                string asmFilePath;
                // With -S, llc's assembly is the final output and the method stops after llc;
                // otherwise the assembly is a temporary .asm.
                if (_sFlag) //asm output mode.
                {
                    asmFilePath = _finalOutputFile;
                }
                else //-c or link mode.
                {
                    asmFilePath = Path.ChangeExtension(baseFilePath, "asm");
                }

                string functionSections = _extraCompilerArgs.Contains("-ffunction-sections") ? "-function-sections" : "";                
                // llc takes s or z as 2, while clang below still receives the raw level.
                var optLevel = CreateLlcOptimizationLevel(_optLevel);                
                var argsLL2ASM = String.Format("\"{0}\" -march=matisse -disable-block-placement -O{1} {2} -o \"{3}\"",
                    tmpLlFilePath, optLevel, functionSections, asmFilePath);
                if (!Util.StartProcess(_llcPath, argsLL2ASM, true, _debugFlag))
                {
                    return EXIT_FAILURE;
                }
                if (!_sFlag)
                {
                    tmpFiles.Add(asmFilePath);
                }
                else
                {
                    return EXIT_SUCCESS;
                }

                // Output .o
                if (_emitLlvm)
                {
                    // With -emit-llvm, -c reruns clang on the source with the user's arguments to
                    // _finalOutputFile, and link mode ends with failure.
                    if (_cFlag)
                    {
                        outputFile = String.Format("-Wall -Wunused-parameter -Werror=shift-count-overflow -Werror=implicit-function-declaration -mllvm -disable-block-placement -nostdinc -isystem{0} -O{1} --target=matisse -std=c99 -c {2} \"{3}\" -o \"{4}\" {5}",
                            _includePath,
                            _optLevel, String.Join(" ", _extraCompilerArgs), inputFile, _finalOutputFile, String.Join(" ", _depOptions));
                    }
                    else if (_sFlag) //asm output mode.
                    {
                        outputFile = String.Format("-Wall -Wunused-parameter -Werror=shift-count-overflow -Werror=implicit-function-declaration -mllvm -disable-block-placement -nostdinc -isystem{0} -O{1} --target=matisse -std=c99 -S {2} \"{3}\" -o \"{4}\" {5}",
                            _includePath,
                            _optLevel, String.Join(" ", _extraCompilerArgs), inputFile, _finalOutputFile, String.Join(" ", _depOptions));
                    }
                    else
                    {
                        return EXIT_FAILURE;
                    }
                    
                    if (!Util.StartProcess(_clangPath, outputFile, true, _debugFlag))
                    {
                        return EXIT_FAILURE;
                    }
                }
                else
                {
                    string objFilePath;
                    string dashC = "-c";
                    // In -c mode the object goes to _finalOutputFile and is kept. In link mode it
                    // goes to the .o path that the linker list expects and is recorded as
                    // temporary.
                    if (_cFlag) //object output mode.
                    {
                        objFilePath = _finalOutputFile;
                    }
                    else if (_sFlag)
                    {
                        objFilePath = _finalOutputFile;
                        dashC = "-S";
                    }
                    else //link mode.
                    {
                        objFilePath = Path.ChangeExtension(baseFilePath, "o");
                    }
                    outputFile = String.Format("-Wall -Wunused-parameter -Werror=shift-count-overflow -Werror=implicit-function-declaration -nostdinc -isystem{0} -mllvm -disable-block-placement {1} -O{2} --target=matisse -std=c99 {3} \"{4}\" -o \"{5}\" {6}",
                        _includePath,
                        dashC,
                        _optLevel, String.Join(" ", _extraCompilerArgs), inputFile, objFilePath,String.Join(" ", _depOptions));
                
                    if (!Util.StartProcess(_clangPath, outputFile, true, _debugFlag))
                    {
                        return EXIT_FAILURE;
                    }

                    if (!_cFlag)
                    {
                        tmpFiles.Add(objFilePath);
                    }
                }
            }
            else
            {
                // One clang run straight from source. -c writes the object to the output, -S swaps
                // in -S to write assembly there, and link mode writes <name>.o in the output
                // directory, the same path ParseArgs put in the linker list.
                string outPath = "";
                string dashC = "-c";

                if (_cFlag) //object output mode.
                {
                    outPath = _finalOutputFile;
                }
                else if (_sFlag)
                {
                    outPath = _finalOutputFile;
                    dashC = "-S";
                }
                else //link mode.
                {
                    outPath = Path.ChangeExtension(baseFilePath, "o");
                }
                
                outputFile = String.Format("-Wall -Wunused-parameter -Werror=shift-count-overflow -Werror=implicit-function-declaration -nostdinc -isystem{0} -mllvm -disable-block-placement {1} -O{2} --target=matisse -std=c99 {3} \"{4}\" -o \"{5}\" {6}",
                    _includePath,
                    dashC,
                    _optLevel, String.Join(" ", _extraCompilerArgs), inputFile, outPath, String.Join(" ", _depOptions));

                if (!Util.StartProcess(_clangPath, outputFile, true, _debugFlag))
                {
                    return EXIT_FAILURE;
                }
                
                // Only the link-mode object is temporary; -c and -S outputs are the requested
                // results.
                if (!_cFlag && !_sFlag)
                {
                    tmpFiles.Add(outPath); //output file
                }
            }
            return EXIT_SUCCESS;
       }
                
        /// <summary>
        /// Runs the linker with the prepared arguments, followed by -o with the quoted output and
        /// --debug when debugging. Progress advances only after a successful link, which fills the
        /// last step of the bar.
        /// </summary>
        protected static int DoLink(List<string> args, bool showProgress)
        {            
            var cmdArgs = String.Format("{0} -o \"{1}\" {2}",
                String.Join(" ", args),
                _finalOutputFile,
                _debugFlag ? "--debug" : "");

            if (!Util.StartProcess(_linkerPath, cmdArgs, true, _debugFlag))
            {
                return EXIT_FAILURE;
            }

            if (showProgress) { ShowProgress(); }
            return EXIT_SUCCESS;
        }

        /// <summary>
        /// Paths that are not on disk are skipped, so a path recorded twice, or one whose step
        /// wrote nothing, causes no error.
        /// </summary>
        protected static void RemoveTmpFiles(List<string> tmpFiles)
        {
            foreach (var file in tmpFiles)
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }
    }
}
