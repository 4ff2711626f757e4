/*
 * Static helpers for the debugger: launching child processes, running objcopy to turn an ELF debug
 * file into a raw image, and looking up register enums from DWARF register names. Others convert
 * regex group text to integers, read a Windows file id through kernel32, and quote or escape
 * paths. Tool paths are derived from the directory of the entry assembly, so the tool folder must
 * sit next to the executable. The register tables are static read-only lookups, and each lookup
 * method returns a None value for an unknown key instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Branoria.sylatia
{
    public class Util
    {
        /***********************
        * Process control API
        ************************/
        protected struct BY_HANDLE_FILE_INFORMATION
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            /// <summary>
            /// FileIndexHigh and FileIndexLow together form the 64-bit file index that GetFileId
            /// returns.
            /// </summary>
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        /// <summary>
        /// Windows-only. Fills the struct for an open handle and returns false on failure, with the
        /// error code recorded through SetLastError.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle",
        SetLastError = true)]
        protected static extern bool GetFileInformationByHandle(
              IntPtr hFile, out BY_HANDLE_FILE_INFORMATION lpFileInformation);



        /// <summary>
        /// Blocks until the child exits; only standard output is collected, one entry per line.
        /// Standard error is redirected and discarded.
        /// </summary>
        public static int StartProcessAndGetStdout(string exePath, string arg, out List<string> stdouts)
        {
            stdouts = new List<string>();
            int exitCode = -1;
            var stdout = string.Empty;
            //ProcessStartInfomation
            var startInfo = new ProcessStartInfo(exePath);
            startInfo.CreateNoWindow = false;
            startInfo.ErrorDialog = true;
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            startInfo.Arguments = arg;
            Process process = new Process();
            process.StartInfo = startInfo;
            process.Start();
            // Starts asynchronous draining of standard error. With no handler attached the lines
            // are dropped, and the draining keeps the child from blocking on a full error pipe
            // while standard output is read synchronously below.
            process.BeginErrorReadLine();
            System.Threading.Thread.Sleep(1);
            // Reads to the end of the stream before WaitForExit, so a child that writes a lot of
            // output cannot stall on a full pipe.
            while ((stdout = process.StandardOutput.ReadLine()) != null)
            {
                stdouts.Add(stdout);
            }
            process.WaitForExit();
            exitCode = process.ExitCode;
            process.Close();
            return exitCode;
        }

        /// <summary>
        /// Starts the child with inherited standard streams and the current working directory. When
        /// waitForExit is true it blocks until the child ends. Either way it returns the child's
        /// process id, which after waiting belongs to an exited process.
        /// </summary>
        public static int StartProcessOnly(string exePath, string arg, bool waitForExit)
        {
            //ProcessStartInfomation
            var startInfo = new ProcessStartInfo(exePath);
            startInfo.CreateNoWindow = false;
            startInfo.ErrorDialog = true;
            startInfo.RedirectStandardError = false;
            startInfo.RedirectStandardOutput = false;
            startInfo.UseShellExecute = false;
            startInfo.Arguments = arg;
            startInfo.WorkingDirectory = System.IO.Directory.GetCurrentDirectory();
            Process process = new Process();
            process.StartInfo = startInfo;
            process.Start();
            if (waitForExit == true)
            {
                process.WaitForExit();
            }
            return process.Id;
        }

        /// <summary>
        /// Maps DWARF register names to RegisterNum. Single names R4 to R15 map to the register of
        /// the same name, and a pair name such as "R4R3" maps to the register named second (R3).
        /// </summary>
        static readonly Dictionary<string, RegisterNum> _dwarfRegisterTable = new Dictionary<string, RegisterNum>()
        {
            {"R4",RegisterNum.R4},{"R5",RegisterNum.R5},{"R6",RegisterNum.R6},{"R7",RegisterNum.R7},{"R8",RegisterNum.R8},{"R9",RegisterNum.R9},{"R10",RegisterNum.R10},{"R11",RegisterNum.R11},{"R12",RegisterNum.R12},{"R13",RegisterNum.R13},{"R14",RegisterNum.R14},{"R15",RegisterNum.R15},
            {"R4R3",RegisterNum.R3},{"R6R5",RegisterNum.R5},{"R8R7",RegisterNum.R7},{"R10R9",RegisterNum.R9},{"R12R11",RegisterNum.R11},{"R14R13",RegisterNum.R13}
        };
        /// <summary>
        /// Maps DWARF names to ExRegisterNum. A pair such as "R5R4" maps to ER4. From R17 on, each
        /// single name and the pair ending in it share one entry: "R17" and "R18R17" both give ER2,
        /// and so on up to "R23" and "R24R23", which give ER14.
        /// </summary>
        static readonly Dictionary<string, ExRegisterNum> _dwarfExRegisterTable = new Dictionary<string, ExRegisterNum>()
        {
            {"R5R4",ExRegisterNum.ER4},{"R7R6",ExRegisterNum.ER6},{"R9R8",ExRegisterNum.ER8},{"R11R10",ExRegisterNum.ER10},{"R13R12",ExRegisterNum.ER12},{"R15R14",ExRegisterNum.ER14},
            {"R17",ExRegisterNum.ER2},{"R18R17",ExRegisterNum.ER2},{"R18",ExRegisterNum.ER4},{"R19R18",ExRegisterNum.ER4},{"R19",ExRegisterNum.ER6},{"R20R19",ExRegisterNum.ER6},{"R20",ExRegisterNum.ER8},{"R21R20",ExRegisterNum.ER8},{"R21",ExRegisterNum.ER10},{"R22R21",ExRegisterNum.ER10},{"R22",ExRegisterNum.ER12},{"R23R22",ExRegisterNum.ER12},{"R23",ExRegisterNum.ER14},{"R24R23",ExRegisterNum.ER14}
        };
        /// <summary>
        /// This table and _exRegisterTable are exact inverses over eight pairs. A change to one
        /// needs the matching change in the other for round trips to hold.
        /// </summary>
        static readonly Dictionary<ExRegister, ExRegisterNum> _exRegisterNumTable = new Dictionary<ExRegister, ExRegisterNum>
        {
            {ExRegister.R1R0, ExRegisterNum.ER0},{ExRegister.R3R2, ExRegisterNum.ER2},
            {ExRegister.R5R4, ExRegisterNum.ER4},{ExRegister.R7R6, ExRegisterNum.ER6},
            {ExRegister.R9R8, ExRegisterNum.ER8},{ExRegister.R11R10, ExRegisterNum.ER10},
            {ExRegister.R13R12, ExRegisterNum.ER12},{ExRegister.R15R14, ExRegisterNum.ER14}
        };
        static readonly Dictionary<ExRegisterNum, ExRegister> _exRegisterTable = new Dictionary<ExRegisterNum, ExRegister>
        {
            {ExRegisterNum.ER0, ExRegister.R1R0},{ExRegisterNum.ER2, ExRegister.R3R2},
            {ExRegisterNum.ER4, ExRegister.R5R4},{ExRegisterNum.ER6, ExRegister.R7R6},
            {ExRegisterNum.ER8, ExRegister.R9R8},{ExRegisterNum.ER10, ExRegister.R11R10},
            {ExRegisterNum.ER12, ExRegister.R13R12},{ExRegisterNum.ER14, ExRegister.R15R14}
        };
        /// <summary>
        /// Parses hexadecimal text, so "1A" gives 26. Non-hex text throws FormatException, and
        /// values above 0xFFFFFFFF throw OverflowException.
        /// </summary>
        public static UInt32 HexToUInt32(string str)
        {
            return Convert.ToUInt32(str, 16);
        }
        /// <summary>
        /// radix must be one that Convert accepts (2, 8, 10 or 16). An empty group value, as from a
        /// group that did not participate in the match, cannot be converted and throws.
        /// </summary>
        public static UInt32 MatchGroupToUInt32(Match match, int groupNum, int radix)
        {
            return Convert.ToUInt32(match.Groups[groupNum].Value, radix);
        }
        public static Int32 MatchGroupToInt32(Match match, int groupNum, int radix)
        {
            return Convert.ToInt32(match.Groups[groupNum].Value, radix);
        }
        /// <summary>
        /// Returns the text of every capture group except group 0, the whole match, in group order.
        /// The caller cannot tell a failed match from empty groups.
        /// </summary>
        public static List<string> GetMatchStr(Regex regex, string str)
        {
            var retList = new List<string>();
            var match = regex.Match(str);
            for (int i = 1; i < match.Groups.Count; i++)
            {
                retList.Add(match.Groups[i].Value);
            }
            return retList;
        }
        /// <summary>
        /// Returns the 64-bit file index, which stays the same whatever path spelling reaches the
        /// file, or 0 when the file does not exist. FileShare.ReadWrite lets it open files that
        /// other processes hold open for writing.
        /// </summary>
        public static UInt64 GetFileId(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return 0;
            }
            var fileInfo = new FileInfo(filePath);

            var retFileInfo = new BY_HANDLE_FILE_INFORMATION();
            var fs = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            GetFileInformationByHandle(
                    fs.SafeFileHandle.DangerousGetHandle(), out retFileInfo);

            fs.Close();
            // Joins the two halves, so high 0x1 and low 0x2 give 0x100000002.
            return (UInt64)((UInt64)retFileInfo.FileIndexHigh << 32) + retFileInfo.FileIndexLow;
        }
        public static ExRegisterNum ToExRegisterNum(ExRegister exReg)
        {
            if (_exRegisterNumTable.ContainsKey(exReg))
            {
                return _exRegisterNumTable[exReg];
            }
            else
            {
                return ExRegisterNum.None;
            }
        }
        public static ExRegister ToExRegister(ExRegisterNum exRegNum)
        {
            if (_exRegisterTable.ContainsKey(exRegNum))
            {
                return _exRegisterTable[exRegNum];
            }
            else
            {
                return ExRegister.None;
            }
        }

        /// <summary>
        /// Exact, case-sensitive lookup, so "r4" or " R4" gives RegisterNum.None.
        /// </summary>
        public static RegisterNum ToRegisterNum(String dwarfRegStr)
        {
            if (_dwarfRegisterTable.ContainsKey(dwarfRegStr))
            {
                return _dwarfRegisterTable[dwarfRegStr];
            }
            else
            {
                return RegisterNum.None;
            }
        }
        public static ExRegisterNum ToExRegisterNum(String dwarfRegStr)
        {
            if (_dwarfExRegisterTable.ContainsKey(dwarfRegStr))
            {
                return _dwarfExRegisterTable[dwarfRegStr];
            }
            else
            {
                return ExRegisterNum.None;
            }
        }

        public static string GetBinDir()
        {
            return Path.GetDirectoryName(GetExePath());
        }
        /// <summary>
        /// All external tools are expected under a "tool" folder next to the entry executable.
        /// </summary>
        public static string GetToolDir()
        {
            var toolDirName = "tool";
            return Path.Combine(GetBinDir(), toolDirName);
        }
        public static string GetDwarfdumpPath()
        {
            return Path.Combine(GetToolDir(), "llvm-dwarfdump.exe");
        }
        public static string GetObjcopyPath()
        {
            return Path.Combine(GetToolDir(), "objcopy.exe");
        }
        /// <summary>
        /// Runs objcopy to convert the ELF file to a flat binary, filling gaps between sections
        /// with 0xff, and waits for it to finish. Both paths are quoted in the argument string, so
        /// they may contain spaces.
        /// </summary>
        public static void CreateSimlationFile(string debugFilePath, string simulationFilePath)
        {
            var objcopyPath = GetObjcopyPath();
            var arg = string.Format("-I elf32-avr --gap-fil=0xff -O binary \"{0}\" \"{1}\"", debugFilePath, simulationFilePath);
            StartProcessOnly(objcopyPath, arg, true);
        }
        /// <summary>
        /// GetTempFileName creates an empty file with a unique name, which objcopy then overwrites.
        /// The caller owns the file, and nothing here deletes it.
        /// </summary>
        public static string CreateTmpSimulationFile(string debugFilePath)
        {
            var tempFilePath = Path.GetTempFileName();
            CreateSimlationFile(debugFilePath, tempFilePath);
            return tempFilePath;
        }
        public static int GetPid()
        {
            return Process.GetCurrentProcess().Id;
        }
        public static string GetExePath()
        {
            return Assembly.GetEntryAssembly().Location;
        }

        /// <summary>
        /// Wraps the path in double quotes unless it already matches the quoted form, so quoting
        /// twice is harmless: C:\a b becomes "C:\a b" and stays that way on a second call.
        /// </summary>
        public static string QuotePath(string path)
        {
            Match match = GetQuotedPathMatch(path);
            if (!match.Success)
            {
                return $"\"{path}\"";
            }
            return path;
        }

        /// <summary>
        /// Escapes backslashes and double quotes, as the value of an MI c-string requires.
        /// </summary>
        public static string EscapeMiString(string str)
        {
            // Backslashes are replaced first, because replacing quotes first would double the
            // backslashes just added. For example, a"b\c becomes a\"b\\c.
            return str.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Strips one pair of surrounding quotes; input that is not quoted comes back unchanged.
        /// </summary>
        public static string UnquotePath(string path)
        {
            Match match = GetQuotedPathMatch(path);
            if (match.Success)
            {
                return match.Groups[1].ToString();
            }
            return path;
        }

        /// <summary>
        /// The pattern needs at least one character between the quotes, so "" is not treated as
        /// quoted. It also accepts inner quotes, so "a" "b" counts as one quoted path.
        /// </summary>
        public static Match GetQuotedPathMatch(string path)
        {
            var quotedPathRegToUnquote = new Regex(@"^""(.+)""$");
            return quotedPathRegToUnquote.Match(path);
        }
    }
}
