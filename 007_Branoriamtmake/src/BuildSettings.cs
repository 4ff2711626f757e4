/*
 * Loads a JSON setting file into a BuildSettings object, checks the configured paths and options,
 * and prints compiler-style diagnostics to standard error. CreateFromFile reads the file, stores
 * its path in SettingFilePath and quotes the extra compile options. The caller then runs
 * CheckSettings, which reports each problem through ErrorReport or WarningReport and returns
 * whether any error was seen. Report looks up the line and column of a setting key in
 * PropertyLineInfos, so each message points at the JSON entry it concerns. Helper methods test
 * writability, non-ASCII characters, library lookup and PATH search.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;

namespace Branoria.mtmake
{
    public class BuildSettings : JsonLineInfo
    {
        /// <summary>
        /// Static, so it is set before any instance exists and the instance field initializers
        /// below can build default tool paths from it; GetNinjaPath also reads it directly, so the
        /// ninja location never follows the settings file.
        /// </summary>
        private static string MatisseHome = "C:/Program Files/BRANORIA/Matisse";
        private static string BinExtension = ".exe";
        /// <summary>
        /// A field keeps its initializer value when its key is absent from the JSON, because
        /// Json.NET builds the object through the default constructor and only overwrites keys it
        /// finds; with the defaults this is "C:/Program Files/BRANORIA/Matisse/C/bin/mtcc.exe".
        /// </summary>
        [JsonProperty("matisse.C.build.compilerPath")]
        public string CompilerPath = string.Format("{0}/C/bin/mtcc{1}", MatisseHome, BinExtension);

        [JsonProperty("matisse.C.build.buildCommand")]
        public string BuildCommand = string.Format("{0}/C/bin/mtmake{1}", MatisseHome, BinExtension);

        /// <summary>
        /// CheckSettings joins this with BinFileExtension, so the defaults give "out/program.bin".
        /// </summary>
        [JsonProperty("matisse.C.build.outputFileName")]
        public string OutputFileName = "out/program";

        [JsonProperty("matisse.C.build.binFileExtension")]
        public string BinFileExtension = "bin";

        [JsonProperty("matisse.C.build.programSize")]
        public int ProgramSize = 8;

        [JsonProperty("matisse.C.build.dataSize")]
        public int DataSize = 1;

        [JsonProperty("matisse.C.build.optimizationLevel")]
        public string OptimizationLevel = "-O2";

        /// <summary>
        /// List fields with no initializer stay null when their key is missing; CheckSettings skips
        /// a null list instead of treating it as empty, except SrcFiles, which must be present and
        /// non-empty.
        /// </summary>
        [JsonProperty("matisse.C.build.srcFiles")]
        public List<string> SrcFiles;

        [JsonProperty("matisse.C.build.excludeMul")]
        public bool ExcludeMul = false;

        [JsonProperty("matisse.C.build.exProgramSize")]
        public int ExProgramSize = 0;

        [JsonProperty("matisse.C.build.enableLto")]
        public bool EnableLto = false;

        [JsonProperty("matisse.C.build.includePath")]
        public List<string> IncludePath;

        [JsonProperty("matisse.C.build.libraryPath")]
        public List<string> LibraryPath;

        [JsonProperty("matisse.C.build.libraryFiles")]
        public List<string> LibraryFiles;

        [JsonProperty("matisse.C.build.preprocessorDefinitions")]
        public List<string> PreprocessorDefinitions;

        [JsonProperty("matisse.C.build.additionalCompileOptions")]
        public List<string> AdditionalCompileOptions;

        [JsonProperty("matisse.C.build.additionalLinkerOptions")]
        public List<string> AdditionalLinkerOptions;

        [JsonProperty("matisse.C.build.mapFilePath")]
        public string MapFilePath = "out/program.map";

        [JsonProperty("matisse.C.build.removeUnusedFunctions")]
        public bool RemoveUnusedFunctions = false;

        [JsonProperty("matisse.C.build.removeUnusedVariables")]
        public bool RemoveUnusedVariables = false;

        [JsonProperty("matisse.C.build.enableC99CompliantDiagnostics")]
        public bool EnableC99CompliantDiagnostics = false;

        [JsonProperty("matisse.C.debug.mtProxyPath")]
        public string MtProxyPath = string.Format("{0}/MtProxy/MtProxy{1}", MatisseHome, BinExtension);

        [JsonProperty("matisse.C.debug.debuggerPath")]
        public string DebuggerPath = string.Format("{0}/C/bin/sylatia{1}", MatisseHome, BinExtension);

        [JsonProperty("matisse.C.debug.debugPort")]
        public string DebugPort;

        [JsonProperty("matisse.C.debug.memoryWindowSettingFile")]
        public string MemoryWindowSettingFile = "./memory.json";

        [JsonProperty("matisse.C.debug.peripheralWindowSettingFile")]
        public string PeripheralWindowSettingFile = "./peripheral.ini";

        /// <summary>
        /// When false, CheckSettings does not check MemoryWindowSettingFile at all.
        /// </summary>
        [JsonProperty("matisse.C.debug.showMemoryWindowOnStart")]
        public bool ShowMemoryWindowOnStart;

        [JsonProperty("matisse.C.debug.showPeripheralWindowOnStart")]
        public bool ShowPeripheralWindowOnStart;

        [JsonProperty("matisse.C.debug.showBacktraceOnReset")]
        public bool ShowBacktraceOnReset;

        [JsonProperty("matisse.C.others.downloaderPath")]
        public string DownloaderPath = string.Format("{0}/mtloader/mtloader{1}", MatisseHome, BinExtension);

        [JsonProperty("matisse.C.others.downloaderOptions")]
        public List<string> DownloaderOptions;

        [JsonProperty("matisse.C.others.mtCheckerPath")]
        public string MtCheckerPath = string.Format("{0}/MtChecker/MtChecker{1}", MatisseHome, BinExtension);

        /// <summary>
        /// Not read from the JSON; CreateFromFile sets it, and the reports in CheckSettings use it
        /// as the file name in each message prefix.
        /// </summary>
        public string SettingFilePath { get; set; }

        /// <summary>
        /// Runs every check to the end instead of stopping at the first failure, so one run lists
        /// all problems; returns true when at least one error was reported, and false when there
        /// were none or only warnings.
        /// </summary>
        public bool CheckSettings()
        {
            bool hasError = false;

            // check project directory path
            string dir = Directory.GetCurrentDirectory();
            if (IsMultibytePath(dir))
            {
                ErrorReport(SettingFilePath, null, string.Format("Mutibyte characters are used in project directory path: {0}", dir));
                hasError = true;
            }

            // check build settings
            if (SrcFiles == null || SrcFiles.Count == 0)
            {
                ErrorReport(SettingFilePath, "matisse.C.build.srcFiles", "Source files not specified");
                hasError = true;
            }

            // OutputFileName "out/program" and BinFileExtension "bin" give "out/program.bin"; an
            // empty extension would give "out/program.".
            string outputFilePath = string.Join(".", new string[] { OutputFileName, BinFileExtension });
            // CanWriteFile may create the missing output directory as a side effect.
            if (!CanWriteFile(outputFilePath))
            {
                ErrorReport(SettingFilePath, "matisse.C.build.outputFileName", "Output file path is invalid. See \"matisse.C.build.binFileExtension\" too.");
                hasError = true;
            }
            if (IsMultibytePath(outputFilePath))
            {
                ErrorReport(SettingFilePath, "matisse.C.build.outputFileName", string.Format("Multibyte character not supported: {0}", outputFilePath));
                hasError = true;
            }

            if (SrcFiles != null)
            {
                foreach (string file in SrcFiles)
                {
                    // Relative entries are resolved against the current directory.
                    if (!File.Exists(file))
                    {
                        ErrorReport(SettingFilePath, "matisse.C.build.srcFiles", string.Format("Source file not found: {0}", file));
                        hasError = true;
                    }

                    if (IsMultibytePath(file))
                    {
                        ErrorReport(SettingFilePath, "matisse.C.build.srcFiles", string.Format("Multibyte character not supported: {0}", file));
                        hasError = true;
                    }
                }
            }

            if (IncludePath != null)
            {
                foreach (string path in IncludePath)
                {
                    if (!Directory.Exists(path))
                    {
                        ErrorReport(SettingFilePath, "matisse.C.build.includePath", string.Format("Include path not found: {0}", path));
                        hasError = true;
                    }

                    if (IsMultibytePath(path))
                    {
                        ErrorReport(SettingFilePath, "matisse.C.build.includePath", string.Format("Multibyte character not supported: {0}", path));
                        hasError = true;
                    }
                }
            }

            if (LibraryPath != null)
            {
                foreach (string path in LibraryPath)
                {
                    if (!Directory.Exists(path))
                    {
                        ErrorReport(SettingFilePath, "matisse.C.build.libraryPath", string.Format("Library path not found: {0}", path));
                        hasError = true;
                    }

                    if (IsMultibytePath(path))
                    {
                        ErrorReport(SettingFilePath, "matisse.C.build.libraryPath", string.Format("Multibyte character not supported: {0}", path));
                        hasError = true;
                    }
                }
            }

            if (LibraryFiles != null)
            {
                foreach (string file in LibraryFiles)
                {
                    // Entries must be bare names that are looked up inside LibraryPath, so a
                    // rooted name such as "C:/lib/libm.a" is an error even if that file exists.
                    if (Path.IsPathRooted(file))
                    {
                        ErrorReport(SettingFilePath, "matisse.C.build.libraryFiles", string.Format("Don't use full path for library file: {0}", file));
                        hasError = true;
                    }

                    if (IsMultibytePath(file))
                    {
                        ErrorReport(SettingFilePath, "matisse.C.build.libraryFiles", string.Format("Multibyte character not supported: {0}", file));
                        hasError = true;
                    }

                    // Case-sensitive prefix test: "libfoo.a" passes, while "foo.a" and "LibFoo.a"
                    // are reported.
                    if (!file.StartsWith("lib"))
                    {
                        ErrorReport(SettingFilePath, "matisse.C.build.libraryFiles", string.Format("Library file name should start with \"lib\": {0}", file));
                        hasError = true;
                    }

                    // With no LibraryPath configured, this check always fails, so every listed
                    // library file is reported as not accessible.
                    if (!IsLibraryFileExists(LibraryPath, file))
                    {
                        ErrorReport(SettingFilePath, "matisse.C.build.libraryFiles", string.Format("Library file not accessible: {0}", file));
                        hasError = true;
                    }
                }
            }

            if (!CanWriteFile(MapFilePath))
            {
                ErrorReport(SettingFilePath, "matisse.C.build.mapFilePath", string.Format("Map file path is invalid : \"{0}\"", MapFilePath));
                hasError = true;
            }
            if (IsMultibytePath(MapFilePath))
            {
                ErrorReport(SettingFilePath, "matisse.C.build.mapFilePath", string.Format("Multibyte character not supported: {0}", MapFilePath));
                hasError = true;
            }

            // check debug setting
            if (ShowMemoryWindowOnStart && !CanWriteFile(MemoryWindowSettingFile))
            {
                ErrorReport(SettingFilePath, "matisse.C.debug.memoryWindowSettingFile", string.Format("Memory window setting file path is invalid: {0}", MemoryWindowSettingFile));
                hasError = true;
            }

            if (ShowPeripheralWindowOnStart)
            {
                if (!CanWriteFile(PeripheralWindowSettingFile))
                {
                    ErrorReport(SettingFilePath, "matisse.C.debug.peripheralWindowSettingFile", string.Format("Peripheral window setting file path is invalid: {0}", PeripheralWindowSettingFile));
                    hasError = true;
                }
                else if (!Path.IsPathRooted(PeripheralWindowSettingFile) && !PeripheralWindowSettingFile.StartsWith("."))
                {
                    ErrorReport(SettingFilePath, "matisse.C.debug.peripheralWindowSettingFile", string.Format("Peripheral window setting file path should start with './' if it is in the current directory: {0}", PeripheralWindowSettingFile));
                    hasError = true;
                }
            }

            // check path to utilities
            if (!Path.IsPathRooted(CompilerPath))
            {
                ErrorReport(SettingFilePath, "matisse.C.build.compilerPath", string.Format("Please specify the full path to the compiler(mtcc): {0}", CompilerPath));
                hasError = true;
            }
            if (!File.Exists(CompilerPath))
            {
                ErrorReport(SettingFilePath, "matisse.C.build.compilerPath", string.Format("Compiler not found: {0}", CompilerPath));
                hasError = true;
            }
            if (IsMultibytePath(CompilerPath))
            {
                ErrorReport(SettingFilePath, "matisse.C.build.compilerPath", string.Format("Multibyte character not supported: {0}", CompilerPath));
                hasError = true;
            }

            if (!Path.IsPathRooted(BuildCommand))
            {
                ErrorReport(SettingFilePath, "matisse.C.build.buildCommand", string.Format("Please specify the full path to the build command: {0}", BuildCommand));
                hasError = true;
            }
            if (!File.Exists(BuildCommand))
            {
                ErrorReport(SettingFilePath, "matisse.C.build.buildCommand", string.Format("Compiler not found: {0}", BuildCommand));
                hasError = true;
            }

            // The debugger passes if the given path exists or if any PATH directory holds an entry
            // with the same file name. A missing debugger is an error, while a missing proxy,
            // downloader or checker below only gives a warning and leaves hasError unchanged.
            if (!File.Exists(DebuggerPath) && !IsFoundInPath(DebuggerPath))
            {
                ErrorReport(SettingFilePath, "matisse.C.debug.debuggerPath", string.Format("Debugger not found: {0}", DebuggerPath));
                hasError = true;
            }
            if (IsMultibytePath(DebuggerPath))
            {
                ErrorReport(SettingFilePath, "matisse.C.debug.debuggerPath", string.Format("Multibyte character not supported: {0}", DebuggerPath));
                hasError = true;
            }

            // This warning does not stop the later checks on the same value.
            if (string.IsNullOrEmpty(MtProxyPath))
            {
                WarningReport(SettingFilePath, "matisse.C.debug.mtProxyPath", "Path to the debug proxy server not specified");
            }
            if (!File.Exists(MtProxyPath) && !IsFoundInPath(MtProxyPath))
            {
                WarningReport(SettingFilePath, "matisse.C.debug.mtProxyPath", string.Format("Debuger proxy server not found: {0}", MtProxyPath));
            }
            // Non-ASCII characters are still an error for the tools whose absence only warns.
            if (IsMultibytePath(MtProxyPath))
            {
                ErrorReport(SettingFilePath, "matisse.C.debug.mtProxyPath", string.Format("Multibyte character not supported: {0}", MtProxyPath));
                hasError = true;
            }

            if (!File.Exists(DownloaderPath) && !IsFoundInPath(DownloaderPath))
            {
                WarningReport(SettingFilePath, "matisse.C.others.downloaderPath", string.Format("Downloader not found: {0}", DownloaderPath));
            }
            if (IsMultibytePath(DownloaderPath))
            {
                ErrorReport(SettingFilePath, "matisse.C.others.downloaderPath", string.Format("Multibyte character not supported: {0}", DownloaderPath));
                hasError = true;
            }

            if (!File.Exists(MtCheckerPath) && !IsFoundInPath(MtCheckerPath))
            {
                WarningReport(SettingFilePath, "matisse.C.others.mtCheckerPath", string.Format("Debug settings check tool not found: {0}", MtCheckerPath));
            }
            if (IsMultibytePath(MtCheckerPath))
            {
                ErrorReport(SettingFilePath, "matisse.C.others.mtCheckerPath", string.Format("Multibyte character not supported: {0}", MtCheckerPath));
                hasError = true;
            }

            return hasError;
        }

        public string GetNinjaPath()
        {
            // Built from the fixed install root, not from any setting; Path.Combine joins the
            // parts after MatisseHome with the platform separator.
            return Path.Combine(MatisseHome, "C", "bin", "tool", "ninja" + BinExtension);
        }

        /// <summary>
        /// Returns true when filePath names a file that can be written, judged by its directory;
        /// any exception from the path or file APIs gives false.
        /// </summary>
        private bool CanWriteFile(string filePath)
        {
            try
            {
                string dir;
                // For a new file, a bare name such as "program.map" has an empty directory part,
                // so the current directory is used; an existing file's directory comes from its
                // full path.
                if (!File.Exists(filePath))
                {
                    dir = Path.GetDirectoryName(filePath);
                    if (string.IsNullOrEmpty(dir))
                    {
                        dir = Directory.GetCurrentDirectory();
                    }
                }
                else
                {
                    dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
                }

                // A blank path, or a path that is an existing directory, cannot be an output file.
                if (string.IsNullOrEmpty(filePath) || string.IsNullOrWhiteSpace(filePath)) return false;
                if (Directory.Exists(filePath)) return false;
                // A missing directory is created and left in place, and an empty probe file is
                // written and deleted to show the location is writable; a failure here lands in
                // the catch and gives false. When the directory already exists, nothing is written
                // and the result is true.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(filePath, new byte[0]);
                    File.Delete(filePath);

                    return true;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries each library directory in order, combined with the bare file name; a null list
        /// gives false.
        /// </summary>
        private bool IsLibraryFileExists(List<string> libraryPath, string libraryFile)
        {
            if (libraryPath == null)
                return false;

            foreach (string path in libraryPath)
                if (File.Exists(Path.Combine(path, libraryFile)))
                    return true;

            return false;
        }

        /// <summary>
        /// Splits PATH on ';' and compares only the file-name part of fileName, so
        /// "C:/x/sylatia.exe" counts as found if any existing PATH directory holds "sylatia.exe",
        /// whatever directory was given.
        /// </summary>
        private bool IsFoundInPath(string fileName)
        {
            string[] p = Environment.GetEnvironmentVariable("PATH").Split(';');

            foreach (string path in p)
            {
                if (Directory.Exists(path))
                {
                    // Compares names exactly and case-sensitively, so "SYLATIA.EXE" does not match
                    // "sylatia.exe".
                    string exePath =
                        Directory.GetFileSystemEntries(path)
                        .FirstOrDefault(file => Path.GetFileName(file) == Path.GetFileName(fileName));

                    if (exePath != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the UTF-8 byte count with the character count. ASCII takes one byte per
        /// character, so the two differ only when a non-ASCII character is present; "out/é.bin" has
        /// 9 characters but 10 bytes, so it returns true.
        /// </summary>
        protected bool IsMultibytePath(string path)
        {
            int byteLength = System.Text.Encoding.UTF8.GetByteCount(path);

            return path.Length != byteLength;
        }

        /// <summary>
        /// Prints a message and returns null when the path is empty or the file is missing; any
        /// exception while deserializing or complementing also returns null, but prints nothing.
        /// </summary>
        public static BuildSettings CreateFromFile(string settingFilePath)
        {
            if (string.IsNullOrEmpty(settingFilePath))
            {
                Util.ErrorReport("build setting file not specified");
                return null;
            }

            if (!File.Exists(settingFilePath))
            {
                Util.ErrorReport(string.Format("build setting file not found: {0}", settingFilePath));
                return null;
            }

            using (StreamReader r = new StreamReader(settingFilePath))
            {
                try
                {
                    BuildSettings settings = JsonConvert.DeserializeObject<BuildSettings>(r.ReadToEnd(), new LineNumberConverter());
                    // Set after deserialization because the path is not part of the JSON, and the
                    // checks need it for their messages.
                    settings.SettingFilePath = settingFilePath;
                    // Runs before the settings are returned, so later code sees
                    // AdditionalCompileOptions as a non-null, quoted list.
                    ComplementSettings(settings);

                    return settings;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Quotes each extra compile option. Options already in quotes are kept as they are. A
        /// missing list becomes an empty one, so the backtrace hook can add to it.
        /// </summary>
        protected static void ComplementSettings(BuildSettings settings)
        {
            // A missing key leaves the list null, and Select below throws on a null source.
            if (settings.AdditionalCompileOptions == null)
                settings.AdditionalCompileOptions = new List<string>();

            // For example, -O3 becomes "-O3", with the quote characters stored in the string.
            settings.AdditionalCompileOptions =
                settings.AdditionalCompileOptions
                .Select(option => Util.QuotePath(option))
                .ToList();
        }

        public void Report(string filePath, string jsonKey, string message, string level)
        {
            int line = 1;
            int col = 1;

            if (jsonKey != null && PropertyLineInfos.ContainsKey(jsonKey))
            {
                line = PropertyLineInfos[jsonKey].LineNumber;
                col = PropertyLineInfos[jsonKey].LinePosition;
            }

            // A null or empty key leaves out the "In setting item" part; a period is added after
            // every message.
            if (string.IsNullOrEmpty(jsonKey))
                Console.Error.WriteLine(string.Format("{0}:{1}:{2}: {3}: {4}.", filePath, line, col, level, message));
            else
                Console.Error.WriteLine(string.Format("{0}:{1}:{2}: {3}: In setting item: \"{4}\". {5}.", filePath, line, col, level, jsonKey, message));
        }

        public void ErrorReport(string filePath, string jsonKey, string message)
        {
            Report(filePath, jsonKey, message, "error");
        }

        public void WarningReport(string filePath, string jsonKey, string message)
        {
            Report(filePath, jsonKey, message, "warning");
        }
    }
}
