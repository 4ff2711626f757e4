/*
 * Each test builds a new project folder holding two C sources, a header, an empty archive, an
 * empty debugger file and the .vscode settings. It then runs mtmake.exe from bin in that folder
 * and checks the exit code, the messages on standard error and output, the generated build.ninja,
 * the built files and the rewritten c_cpp_properties.json. Project can append extra keys after the
 * standard ones, so a test can override a setting or add switches without writing the whole file
 * again.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Branoria.Tests
{
    /// <summary>mtmake run from bin/ in a project folder with .vscode/settings.json, as a user runs it.</summary>
    public class MtmakeTests
    {
        /// <summary>
        /// Starts with empty include-path and preprocessor-definition arrays.
        /// BuildsTheProjectThroughNinja checks that mtmake fills these in from the settings.
        /// </summary>
        const string CCppProperties = "{\n    \"env\": {\n        \"projectIncludePath_DO_NOT_EDIT\": [\n        ],\n        \"projectPreprocessorDefinitions_DO_NOT_EDIT\": [\n        ]\n    },\n    \"version\": 4\n}\n";

        /// <summary>A project whose settings end with EXTRA (later keys replace earlier ones).</summary>
        static string Project(string extra = null)
        {
            var dir = Run.NewDir();
            // On this host the Windows-style install path is just a nested folder inside the
            // project.
            foreach (var d in new[] { ".vscode", "src", "inc", "libs", "C:/Program Files/BRANORIA/Matisse/C" })
                Directory.CreateDirectory(Path.Combine(dir, d));
            // mtmake starts ninja from its fixed install path, which is relative here: it links to bin/.
            Process.Start("ln", $"-s \"{Run.Bin}\" \"{dir}/C:/Program Files/BRANORIA/Matisse/C/bin\"").WaitForExit();
            File.WriteAllText(Path.Combine(dir, "inc/add.h"), "int add(int a, int b);\n");
            // main.c only compiles if FOO is defined and add.h is found, so a successful build
            // shows that includePath and preprocessorDefinitions were passed to the compiler.
            File.WriteAllText(Path.Combine(dir, "src/main.c"), "#include \"add.h\"\nint g = FOO;\nint main(void) { g = add(g, 2); return 0; }\n");
            File.WriteAllText(Path.Combine(dir, "src/add.c"), "#include \"add.h\"\nint add(int a, int b) { return a + b; }\n");
            // The text is the archive signature alone, an ar archive with no members, for the
            // library-path tests.
            File.WriteAllText(Path.Combine(dir, "libs/libtwice.a"), "!<arch>\n");
            // An empty file, so the debuggerPath setting points at something that exists.
            File.WriteAllText(Path.Combine(dir, "sylatia.exe"), "");
            File.WriteAllText(Path.Combine(dir, ".vscode/c_cpp_properties.json"), CCppProperties);
            File.WriteAllText(Path.Combine(dir, ".vscode/settings.json"), "{\n"
                + $" \"matisse.C.build.compilerPath\": \"{Run.Bin}/mtcc\",\n"
                + $" \"matisse.C.build.buildCommand\": \"{Run.Bin}/mtmake.exe\",\n"
                + $" \"matisse.C.debug.debuggerPath\": \"{dir}/sylatia.exe\",\n"
                + " \"matisse.C.build.outputFileName\": \"out/program\",\n"
                + " \"matisse.C.build.optimizationLevel\": \"-Os\",\n"
                + " \"matisse.C.build.srcFiles\": [\"src/main.c\", \"src/add.c\"],\n"
                + " \"matisse.C.build.includePath\": [\"inc\"],\n"
                + " \"matisse.C.build.preprocessorDefinitions\": [\"FOO=1\"],\n"
                + " \"matisse.C.build.additionalCompileOptions\": [],\n"
                + " \"matisse.C.build.additionalLinkerOptions\": []"
                + (extra == null ? "" : ",\n " + extra) + "\n}\n");
            return dir;
        }

        static string Read(string dir, string file) => File.ReadAllText(Path.Combine(dir, file));

        [Fact]
        public void BuildsTheProjectThroughNinja()
        {
            var dir = Project();
            var r = Run.Program("mtmake.exe", "", dir);
            Assert.True(r.ExitCode == 0, r.ToString());
            // Objects are named after the source file's base name and go under out/.
            Assert.Contains("build out/main.o: compile src/main.c", Read(dir, "build.ninja"));
            Assert.Contains("Rom Usage: ", r.Out);
            Assert.True(File.Exists(Path.Combine(dir, "out/program.elf")), r.ToString());
            Assert.True(new FileInfo(Path.Combine(dir, "out/program.bin")).Length > 0);
            var props = Read(dir, ".vscode/c_cpp_properties.json");
            // The include list written for the editor is bin's sibling include folder, then
            // ${workspaceFolder}, then the project's inc.
            Assert.Contains("[\n            \"" + Path.GetDirectoryName(Run.Bin) + "/include\",\n            \"${workspaceFolder}\",\n            \"inc\"\n        ],", props);
            Assert.Contains("[\n            \"FOO=1\"\n        ]", props);

            // The -t clean arguments reach ninja's clean tool, which removes the built binary.
            r = Run.Program("mtmake.exe", "-t clean", dir);
            Assert.True(r.ExitCode == 0, r.ToString());
            Assert.False(File.Exists(Path.Combine(dir, "out/program.bin")));
        }

        [Fact]
        public void SettingErrorPointsAtTheKeyAndStopsTheBuild()
        {
            var dir = Project("\"matisse.C.build.compilerPath\": \"bin/nothing\"");
            var r = Run.Program("mtmake.exe", "", dir);
            Assert.Equal(1, r.ExitCode);
            // A single bad compiler path produces two errors, because the path is both not
            // absolute and not found.
            Assert.Contains(".vscode/settings.json:12:32: error: In setting item: \"matisse.C.build.compilerPath\". Please specify the full path to the compiler(mtcc): bin/nothing.", r.Err);
            Assert.Contains(".vscode/settings.json:12:32: error: In setting item: \"matisse.C.build.compilerPath\". Compiler not found: bin/nothing.", r.Err);
            // The setting errors stop mtmake before it writes any build.ninja.
            Assert.False(File.Exists(Path.Combine(dir, "build.ninja")));
        }

        [Fact]
        public void BacktraceHookIsAddedAndRemoved()
        {
            // A null additionalCompileOptions is accepted, not treated as a setting error.
            var dir = Project("\"matisse.C.debug.showBacktraceOnReset\": true, \"matisse.C.build.additionalCompileOptions\": null");
            var r = Run.Program("mtmake.exe", "", dir);
            Assert.True(r.ExitCode == 0, r.ToString());
            // With the backtrace option on, mtmake writes a __stack_chk.c that calls
            // __reset_vector(), compiles everything with -fstack-protector-all, and links its
            // object after the project objects.
            Assert.Contains("__reset_vector();", Read(dir, "out/__stack_chk.c"));
            Assert.Contains("-fstack-protector-all", Read(dir, "build.ninja"));
            Assert.Contains("link out/main.o out/add.o out/__stack_chk.o", Read(dir, "build.ninja"));

            // "true" occurs only in the backtrace switch, so this replacement turns exactly that
            // setting off.
            File.WriteAllText(Path.Combine(dir, ".vscode/settings.json"), Read(dir, ".vscode/settings.json").Replace("true", "false"));
            r = Run.Program("mtmake.exe", "", dir);
            Assert.True(r.ExitCode == 0, r.ToString());
            // Turning the option off removes the generated files and every stack-protector mention
            // from the build script.
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "out"), "__stack_chk.*"));
            Assert.DoesNotContain("stack", Read(dir, "build.ninja"));
        }

        [Fact]
        public void LtoBuildLinksLibrariesAndDropsUnusedSections()
        {
            var dir = Project("\"matisse.C.build.enableLto\": true, \"matisse.C.build.removeUnusedFunctions\": true,"
                + " \"matisse.C.build.libraryPath\": [\"libs\"], \"matisse.C.build.libraryFiles\": [\"libtwice.a\"],"
                + " \"matisse.C.build.additionalCompileOptions\": null, \"matisse.C.build.additionalLinkerOptions\": null");
            // A multiplication that the compiler cannot fold: llc must build for the CPU with the multiplier.
            File.WriteAllText(Path.Combine(dir, "src/add.c"), "#include \"add.h\"\nvolatile int m = 7, n = 9;\nint add(int a, int b) { return a + b + m * n; }\n");
            var r = Run.Program("mtmake.exe", "", dir);
            Assert.True(r.ExitCode == 0, r.ToString());
            var script = Read(dir, "build.ninja");
            // With LTO the sources become .bc files and are linked into one bitcode file before
            // the final link.
            Assert.Contains("build out/program.link.bc: link_bc out/main.bc out/add.bc", script);
            Assert.Contains("\"-ffunction-sections\" \"-DFOO=1\" -Os -g -emit-llvm", script);
            // removeUnusedFunctions shows up as -ffunction-sections when compiling and
            // --gc-sections when linking. libtwice.a becomes -ltwice with -Llibs.
            Assert.Contains(",-Map=out/program.map,-Llibs,-ltwice,--gc-sections\"", script);
            Assert.True(File.Exists(Path.Combine(dir, "out/program.bin")), r.ToString());
        }

        [Fact]
        public void WrongPathsAndLibraryNamesAreErrorsButMissingToolsOnlyWarnings()
        {
            var dir = Project("\"matisse.C.build.srcFiles\": [\"src/gone.c\"], \"matisse.C.build.includePath\": [\"noinc\"],"
                + " \"matisse.C.build.libraryFiles\": [\"twice.a\"]");
            var r = Run.Program("mtmake.exe", "", dir);
            Assert.Equal(1, r.ExitCode);
            var errors = r.Err.Split('\n').Where(l => l.Contains(": error: ")).ToArray();
            // The four errors come in settings order: the source file, the include path, then two
            // for the library name. The exit code is 1.
            Assert.Equal(4, errors.Length);
            Assert.Contains("Source file not found: src/gone.c.", errors[0]);
            Assert.Contains("Include path not found: noinc.", errors[1]);
            Assert.Contains("Library file name should start with \"lib\": twice.a.", errors[2]);
            Assert.Contains("Library file not accessible: twice.a.", errors[3]);
            // The missing mtProxyPath key is only a warning, placed at 1:1 since the key has no
            // line in the file.
            Assert.Contains(".vscode/settings.json:1:1: warning: In setting item: \"matisse.C.debug.mtProxyPath\".", r.Err);
        }
    }
}
