/*
 * Locates running processes by scanning every Win32_Process entry returned by a WMI query. A
 * process is matched either by its ID or by its description plus its command-line arguments. Each
 * call re-runs the query over the full list and stops at the first match.
 */
namespace RaldeNo
{
    using System;
    using System.Diagnostics;
    using System.Management;
    using System.Text.RegularExpressions;

    internal class ProcessFinder
    {

        public static readonly string ProcessQueryString = "SELECT * FROM Win32_Process";
        public static readonly string DescriptionKey = "Description";
        public static readonly string ProcessIdKey = "ProcessId";
        public static readonly string CommandLineKey = "CommandLine";
        public static readonly string VSCodeProcessName = "Code.exe";
        public static readonly string VSCodeHostProcessArgs = "";
        public static readonly string SylatiaProcessName = "sylatia.exe";

        /// <summary>
        /// Group 1 captures what follows the quote and space after Code.exe; e.g. "C:\x\Code.exe"
        /// --type=gpu gives "--type=gpu", while a command line ending at the closing quote, with no
        /// space, does not match at all.
        /// </summary>
        private static Regex _commandLineArgsRegex = new Regex(@"^.+Code\.exe\"" (.*)$");

        /// <summary>
        /// Returns true only when the process with this ID has a command line whose argument part
        /// is empty. A missing ID, a null command line or a command line the regex rejects all give
        /// false.
        /// </summary>
        public static bool IsVsCodePid(int pid)
        {
            ManagementObjectSearcher mng = new ManagementObjectSearcher
            {
                Query = { QueryString = ProcessQueryString }
            };
            foreach (ManagementObject mo in mng.Get())
            {
                if (Convert.ToInt32(mo[ProcessIdKey].ToString()) == pid)
                {
                    if (mo[CommandLineKey] != null)
                    {
                        if (GetProcessCommandLineArgs(mo[CommandLineKey].ToString()) == "")
                        {
                            return true;
                        }

                        return false;
                    }

                    return false;
                }
            }

            return false;
        }


        /// <summary>
        /// Returns the first process whose description equals processName. With a null arg its
        /// arguments are ignored; otherwise they must equal arg exactly. Returns null when nothing
        /// matches.
        /// </summary>
        public static Process FindProcess(string processName, string arg)
        {

            ManagementObjectSearcher mng = new ManagementObjectSearcher
            {
                Query = { QueryString = ProcessQueryString }
            };
            foreach (ManagementObject mo in mng.Get())
            {
                if (mo[DescriptionKey].ToString() == processName)
                {
                    int processId = Convert.ToInt32(mo[ProcessIdKey].ToString());

                    if (arg == null)
                    {
                        return Process.GetProcessById(processId);
                    }

                    if (mo[CommandLineKey] != null && GetProcessCommandLineArgs(mo[CommandLineKey].ToString()) == arg)
                    {
                        return Process.GetProcessById(processId);
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Returns null rather than an empty string when the regex fails, so callers comparing the
        /// result with a string treat such command lines as a mismatch.
        /// </summary>
        protected static string GetProcessCommandLineArgs(string commandLine)
        {
            Match m = _commandLineArgsRegex.Match(commandLine);

            if (m.Success)
            {
                return m.Groups[1].ToString();
            }

            return null;
        }

    }
}
