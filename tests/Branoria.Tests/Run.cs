using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Branoria.Tests
{
    /// <summary>Runs the programs from bin/ as a user does, in a scratch folder of the test's own.</summary>
    public class Run
    {
        public static readonly string Root = FindRoot();
        public static readonly string Bin = Path.Combine(Root, "bin");

        public int ExitCode;
        public string Out;
        public string Err;

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Branoria.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "branoria-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Starts bin/EXE under mono in DIR, feeds STDIN and waits for the end.</summary>
        public static Run Program(string exe, string args, string dir, string stdin = null, int timeoutMs = 60000)
        {
            var psi = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(Bin, exe) + "\" " + args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var p = Process.Start(psi);
            var err = new StringBuilder();
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
            p.BeginErrorReadLine();
            var outTask = p.StandardOutput.ReadToEndAsync();
            if (stdin != null) p.StandardInput.Write(stdin);
            p.StandardInput.Close();
            if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException(exe + " " + args + "\n" + outTask.Result); }
            p.WaitForExit();
            return new Run { ExitCode = p.ExitCode, Out = outTask.Result, Err = err.ToString() };
        }

        public override string ToString() => $"exit {ExitCode}\n{Out}\n{Err}";
    }
}
