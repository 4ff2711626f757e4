/*
 * Starts external tools and passes their standard error through, and wraps or unwraps values in
 * double quotes. StartProcess blocks until the process exits and returns its exit code; QuotePath
 * and UnquotePath share one pattern from GetQuotedPathMatch.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Text.RegularExpressions;

namespace Branoria.mtmake
{
    public class Util
    {
        public static int StartProcess(string exePath, string arg, bool showError)
        {
            int result = 0;

            ProcessStartInfo info = new ProcessStartInfo(exePath);

            info.CreateNoWindow = false;
            info.ErrorDialog = true;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = false;
            info.UseShellExecute = false;
            info.Arguments = arg;

            System.Diagnostics.Process prc = new Process();
            prc.StartInfo = info;

            prc.Start();
            Thread.Sleep(1);

            string res;
            // Standard error is drained to its end before WaitForExit, even when showError is
            // false. Each "ninja:" prefix is rewritten as "mtmake:1:1:" to match ErrorReport's
            // format.
            while ((res = prc.StandardError.ReadLine()) != null)
            {
                if (showError)
                    Console.Error.WriteLine(Regex.Replace(res, "ninja:", "mtmake:1:1:"));
            }

            prc.WaitForExit();
            result = prc.ExitCode;
            prc.Close();

            return result;
        }

        public static void ErrorReport(string message)
        {
            Console.Error.WriteLine(string.Format("mtmake:1:1: error: {0}.", message));
        }

        public static string QuotePath(string path)
        {
            Match quoted = GetQuotedPathMatch(path);
            if (!quoted.Success)
                return string.Format("\"{0}\"", path);
            return path;
        }

        public static string UnquotePath(string path)
        {
            Match quoted = GetQuotedPathMatch(path);
            if (quoted.Success)
                return quoted.Groups[1].ToString();
            return path;
        }

        public static Match GetQuotedPathMatch(string path)
        {
            // The pattern needs at least one character between the quotes, so a string of just two
            // quote characters does not match, and QuotePath wraps it again.
            Regex quotedPathRegex = new Regex("^\"(.+)\"$");
            return quotedPathRegex.Match(path);
        }
    }
}
