/*
 * Runs the mtcc and mtld drivers from bin/ on C sources written into a fresh scratch folder per
 * test, then checks exit codes, the files produced and the text printed. Project writes the shared
 * two-file project that most facts compile or link. The facts cover compiling to object, assembly
 * and preprocessed output; linking several sources; mtld's size options and ROM usage lines; link
 * errors; the checker's rejection of unsupported C; and the version banners.
 */
using System.IO;
using Xunit;

namespace Branoria.Tests
{
    /// <summary>mtcc and mtld run from bin/ on files the test writes.</summary>
    public class ToolchainTests
    {
        /// <summary>
        /// The loop adds 0 through 9 through add, leaving 45 in g; g is the only initialized global
        /// in main.c or b.c.
        /// </summary>
        const string MainC = "int g = 5;\nint add(int a, int b) { return a + b; }\nint main(void) {\n    int s = 0;\n    for (int i = 0; i < 10; i++) s = add(s, i);\n    g = s;\n    return 0;\n}\n";

        static string Project(params string[] files)
        {
            // Each call gets a new folder, so tests never see each other's outputs.
            var dir = Run.NewDir();
            File.WriteAllText(Path.Combine(dir, "main.c"), MainC);
            File.WriteAllText(Path.Combine(dir, "b.c"), "int twice(int x) { return x + x; }\n");
            return dir;
        }

        [Fact]
        public void CompilesToObjectAssemblyAndPreprocessed()
        {
            var dir = Project();
            var r = Run.Program("mtcc.exe", "-c main.c -o main.o", dir);
            Assert.True(r.ExitCode == 0, r.ToString());
            // An object file must begin with the ELF magic bytes 0x7f 'E' 'L' 'F'; these four
            // bytes decode unchanged as text, so ReadAllText can compare them.
            Assert.Equal("\x7f" + "ELF", File.ReadAllText(Path.Combine(dir, "main.o")).Substring(0, 4));

            r = Run.Program("mtcc.exe", "-S main.c -o main.s", dir);
            Assert.True(r.ExitCode == 0, r.ToString());
            Assert.Contains("add:", File.ReadAllText(Path.Combine(dir, "main.s")));

            // Feeds the assembly that -S just wrote back through -c, so mtcc must also accept .s
            // input.
            r = Run.Program("mtcc.exe", "-c main.s -o asm.o", dir);
            Assert.True(r.ExitCode == 0 && File.Exists(Path.Combine(dir, "asm.o")), r.ToString());

            // "-E" inside a file name does not turn on preprocessing.
            File.Copy(Path.Combine(dir, "main.c"), Path.Combine(dir, "cut-Edge.c"));
            // The copy has the same source as main.c, so only the file name differs from the first
            // compile.
            r = Run.Program("mtcc.exe", "-c cut-Edge.c -o edge.o", dir);
            Assert.True(r.ExitCode == 0, r.ToString());
            Assert.Equal("\x7f" + "ELF", File.ReadAllText(Path.Combine(dir, "edge.o")).Substring(0, 4));

            File.WriteAllText(Path.Combine(dir, "m.c"), "#define TWO 2\nint x = TWO;\n");
            // No -o is given, so the preprocessed text is read from stdout, where TWO must already
            // be expanded.
            r = Run.Program("mtcc.exe", "-E m.c", dir);
            Assert.Contains("int x = 2;", r.Out);
        }

        [Fact]
        public void LinksSeveralFilesThroughMtld()
        {
            var dir = Project();
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            // Both sources are compiled and linked in one call, and -Wl passes the map option on
            // to the linker.
            var r = Run.Program("mtcc.exe", "main.c b.c -o out/prog -Wl,-Map=out/prog.map", dir);
            Assert.True(r.ExitCode == 0, r.ToString());
            Assert.True(File.Exists(Path.Combine(dir, "out/prog.elf")));
            Assert.True(new FileInfo(Path.Combine(dir, "out/prog")).Length > 0);
            // data=2 with bss=0 is what this project's one initialized global g is expected to
            // yield.
            Assert.Matches(@"Program Size: text=\d+ rodata=\d+ data=2 bss=0", r.Out);
            Assert.Contains("Rom Usage: ", r.Out);
        }

        [Fact]
        public void MtldChecksSizesAndPrintsRomUsage()
        {
            var dir = Project();
            Assert.Equal(0, Run.Program("mtcc.exe", "-c main.c", dir).ExitCode);
            var r = Run.Program("mtld.exe", "-o out --program-size=9 --data-size=2 --ex-program-size=4 --exclude-mul=false -Map=out.map main.o", dir);
            Assert.True(r.ExitCode == 0, r.ToString());
            Assert.Contains("Rom Usage: ", r.Out);
            Assert.Contains(" / 36864", r.Out);
            // Nothing in main.o goes to extended ROM, so its used part is 0.
            Assert.Contains("Extended Rom Usage: 0 / 8192", r.Out);

            // Each run gives one option just outside its allowed range, and only the start of each
            // message is matched.
            Assert.Contains("--program-size should be 8 - 15", Run.Program("mtld.exe", "-o out --program-size=16 main.o", dir).Err);
            Assert.Contains("--data-size should be", Run.Program("mtld.exe", "-o out --data-size=9 main.o", dir).Err);
            Assert.Contains("--ex-program-size should be", Run.Program("mtld.exe", "-o out --ex-program-size=33 main.o", dir).Err);
            // Both values are accepted one at a time, but together they fail the sum check and
            // exit with 1.
            r = Run.Program("mtld.exe", "-o out --program-size=12 --data-size=8 main.o", dir);
            Assert.Equal(1, r.ExitCode);
            Assert.Contains("Sum of --program-size and --data-size", r.Err);
        }

        [Fact]
        public void LinkErrorIsReportedAgainstTheOutput()
        {
            var dir = Project();
            // missing is declared but never defined, so u.c compiles and only the link fails.
            File.WriteAllText(Path.Combine(dir, "u.c"), "int missing(void);\nint main(void) { return missing(); }\n");
            Assert.Equal(0, Run.Program("mtcc.exe", "-c u.c", dir).ExitCode);
            var r = Run.Program("mtld.exe", "-o prog u.o", dir);
            Assert.NotEqual(0, r.ExitCode);
            Assert.Contains("prog:1:", r.Err);
            Assert.Contains("error: linker error:", r.Err);
        }

        [Theory]
        [InlineData("float f;\n", "floating point type is not supported")]
        [InlineData("int h(int a) { return (int)(a * 1.5); }\n", "floating point operation is not supported")]
        [InlineData("long long v;\n", "long long type is not supported")]
        [InlineData("int v(int n) {\n  int a[n];\n  a[0] = n;\n  return a[0];\n}\n", "variable length array is not supported")]
        [InlineData("_Complex long c;\n", "complex type is not supported")]
        [InlineData("int main(int argc, char **argv) { (void)argv; return argc; }\n", "supported entory point is 'int main(void)' only")]
        public void CheckerRejectsWhatTheTargetLacks(string source, string message)
        {
            var dir = Run.NewDir();
            File.WriteAllText(Path.Combine(dir, "bad.c"), source);
            var r = Run.Program("mtcc.exe", "-c bad.c", dir);
            Assert.Equal(1, r.ExitCode);
            // The message is sought on both streams, after the file:line:column prefix, and
            // Regex.Escape keeps its quotes and parentheses literal.
            Assert.Matches(@"bad\.c:\d+:\d+: error: .*" + System.Text.RegularExpressions.Regex.Escape(message), r.Err + r.Out);
        }

        [Fact]
        public void CheckerAcceptsMainArgsWhenAsked()
        {
            var dir = Run.NewDir();
            File.WriteAllText(Path.Combine(dir, "m.c"), "int main(int argc, char **argv) { (void)argv; return argc; }\n");
            // This is the main rejected by the last theory case, accepted here only because of the
            // flag.
            Assert.Equal(0, Run.Program("mtcc.exe", "-accept-main-args -c m.c", dir).ExitCode);
        }

        [Fact]
        public void VersionOfEachDriver()
        {
            var dir = Run.NewDir();
            var r = Run.Program("mtcc.exe", "-v", dir);
            // Printing the version exits with 1; mtld's exit code is not checked.
            Assert.Equal(1, r.ExitCode);
            Assert.StartsWith("mtcc Version 1.00.00", r.Out);
            r = Run.Program("mtld.exe", "-v", dir);
            Assert.StartsWith("mtld Version 1.00.00", r.Out);
        }
    }
}
