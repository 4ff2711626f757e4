using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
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

        /// <summary>A TCP port on 127.0.0.1 that nothing listens on now.</summary>
        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>MtProxy's settings file under CONFIG (its XDG_CONFIG_HOME), giving it PORT.</summary>
        public static void WriteMtProxySettings(string config, int port)
        {
            Directory.CreateDirectory(Path.Combine(config, "BRANORIA", "MtProxy"));
            File.WriteAllText(Path.Combine(config, "BRANORIA", "MtProxy", "Settings.ini"), "[MtProxy]\nPort=" + port + "\n");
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

    /// <summary>A program from bin/ driven line by line on stdin, as a front end drives it.</summary>
    public class Session : IDisposable
    {
        readonly Process p;
        readonly System.Collections.Concurrent.BlockingCollection<string> lines = new System.Collections.Concurrent.BlockingCollection<string>();
        public readonly StringBuilder Log = new StringBuilder();

        public Session(string exe, string args, string dir)
        {
            var psi = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(Run.Bin, exe) + "\" " + args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Log) Log.AppendLine("stderr: " + e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }

        /// <summary>Output lines up to and including the first that matches PATTERN.</summary>
        public string WaitFor(string pattern, int timeoutMs = 30000)
        {
            var text = new StringBuilder();
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (lines.TryTake(out var line, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                text.AppendLine(line);
                lock (Log) Log.AppendLine(line);
                if (System.Text.RegularExpressions.Regex.IsMatch(line, pattern)) return text.ToString();
            }
            throw new TimeoutException("waiting for " + pattern + "\n" + Log);
        }

        /// <summary>Sends LINE, then returns the output up to the line matching UNTIL (no wait when null).</summary>
        public string Send(string line, string until)
        {
            lock (Log) Log.AppendLine("> " + line);
            p.StandardInput.WriteLine(line);
            p.StandardInput.Flush();
            return until == null ? null : WaitFor(until);
        }

        /// <summary>Closes stdin and waits for the end; returns the exit code.</summary>
        public int Close(int timeoutMs = 30000)
        {
            p.StandardInput.Close();
            if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException(Log.ToString()); }
            p.WaitForExit();
            return p.ExitCode;
        }

        /// <summary>Waits for the program to end by itself (stdin stays open).</summary>
        public bool WaitForExit(int timeoutMs) => p.WaitForExit(timeoutMs);

        public void Dispose()
        {
            if (!p.HasExited) p.Kill();
        }
    }

    /// <summary>
    /// An Xvfb screen of a test's own and a scratch folder, the processes started on it, and the
    /// xdotool and xclip runs that drive its windows: each run is killed after TOOL_TIMEOUT_MS, a
    /// window is given SETTLE seconds once found, and a window is awaited up to SHOWN_WAIT_MS.
    /// </summary>
    public class XScreen : IDisposable
    {
        readonly List<Process> started = new List<Process>();
        readonly string display;
        readonly int toolTimeoutMs;
        readonly string settle;
        readonly int shownWaitMs;
        public readonly string Dir = Run.NewDir();

        public XScreen(int toolTimeoutMs, string settle, int shownWaitMs)
        {
            this.toolTimeoutMs = toolTimeoutMs;
            this.settle = settle;
            this.shownWaitMs = shownWaitMs;
            display = ":" + Start("Xvfb", "-displayfd 1 -screen 0 1024x768x24 -nolisten tcp").StandardOutput.ReadLine().Trim();
        }

        public Process Start(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = Dir, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            if (display != null) psi.EnvironmentVariables["DISPLAY"] = display;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var p = Process.Start(psi);
            started.Add(p);
            return p;
        }

        public string Tool(string file, string args)
        {
            var p = Start(file, args);
            var output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(toolTimeoutMs)) p.Kill();
            return output.Result;
        }

        /// <summary>xdotool on the window named TITLE (%1).</summary>
        public string On(string title, string commands) => Tool("xdotool", "search --sync --onlyvisible --name \"^" + title + "$\" sleep " + settle + " " + commands);

        public bool Shown(string title, bool shown = true)
        {
            for (int i = 0; ; i++, System.Threading.Thread.Sleep(200))
            {
                bool visible = Tool("xdotool", "search --onlyvisible --name \"^" + title + "$\"").Trim() != "";
                if (visible == shown || i >= shownWaitMs / 200) return visible == shown;
            }
        }

        public void Dispose()
        {
            foreach (var p in started.AsEnumerable().Reverse()) { try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { } }
        }
    }
}
