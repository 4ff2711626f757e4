/*
 * Helpers for running an external tool and for adding or removing surrounding double quotes on a
 * path. StartProcess starts the tool and copies its standard error line by line to the console
 * while it runs. It then reports success when the exit code is zero. QuotePath and UnquotePath
 * both use GetQuotedPathMatch to decide whether a string is already wrapped in quotes.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Text.RegularExpressions;

namespace mtcc
{
    public class Util
    {        
        public static bool StartProcess(string exePath, string arg, bool showError, bool debugFlag, bool needNewlineFirst = false)
        {
            if (debugFlag)
            {
                Console.WriteLine("{0} {1}", exePath, arg);
            }

            string line;
            int exitCode = 0;
            var psi = new ProcessStartInfo(exePath);
            psi.CreateNoWindow = false;
            psi.ErrorDialog = true;
            // Standard error is read to end of stream before WaitForExit, so the tool cannot block
            // on a full error pipe. Standard output is not redirected and goes straight to the
            // console.
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = false;
            psi.UseShellExecute = false;
            psi.Arguments = arg;
            var process = new Process();
            process.StartInfo = psi;
            process.Start();
            Thread.Sleep(1);
            while ((line = process.StandardError.ReadLine()) != null)
            {
                if (showError)
                {
                    // The optional blank line is written at most once, before the first error
                    // line, and only when errors are shown.
                    if (needNewlineFirst)
                    {
                        Console.Out.WriteLine("");
                        needNewlineFirst = false;
                    }
                    Console.Error.WriteLine(line);
                }
            }
            process.WaitForExit();
            exitCode = process.ExitCode;
            process.Close();
            return exitCode == 0;
        }

        public static string QuotePath(string path)
        {
            if (GetQuotedPathMatch(path).Success)
            {
                return path;
            }
            else
            {
                return String.Format("\"{0}\"", path);
            }
        }

        public static string UnquotePath(string path)
        {
            Match m = GetQuotedPathMatch(path);
            if (m.Success)
            {                
                // Group 1 is the text between the outer quotes, e.g. "a b" yields a b.
                return m.Groups[1].ToString();
            }
            else
            {
                return path;
            }
        }

        public static Match GetQuotedPathMatch(string path)
        {
            // Matches only a whole string that starts and ends with a quote and has at least one
            // character between them. A string of just two quotes, or one with a single quote,
            // counts as unquoted.
            var r = new Regex("^\"(.+)\"$");
            return r.Match(path);
        }
    }
}
