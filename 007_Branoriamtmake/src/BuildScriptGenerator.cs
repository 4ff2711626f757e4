/*
 * Turns BuildSettings into the lines of a ninja build file and writes them out.
 * GenerateBuildScriptContents first emits variables (cc, cflags, lflags and, with LTO, the LLVM
 * tool paths), then the rules, then one build statement per source plus the final link. Without
 * LTO each source compiles to an object that is linked directly; with LTO the sources compile to
 * bitcode that is merged, optimized, lowered to one object and then linked. Paths in build
 * statements pass through EscapeSpace.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Branoria.mtmake {
  class BuildScriptGenerator {
    /// <summary>
    /// When EnableC99CompliantDiagnostics is set, each entry is appended to cflags in double
    /// quotes, unless AdditionalCompileOptions already holds it in quoted or bare form.
    /// </summary>
    public static readonly string[] c99CompliantDiagnosticsOptions = {
          "-pedantic-errors"
        , "-Werror=undefined-internal"
        , "-Werror=implicit-function-declaration"
        , "-Werror=invalid-noreturn"
        , "-Werror=static-local-in-inline"
        , "-Wno-keyword-macro"
        , "-Wno-comment"
        , "-Wno-trigraphs"
        , "-Wno-shift-op-parentheses"
        , "-Wno-initializer-overrides"
        , "-Wno-tautological-constant-out-of-range-compare"
        , "-Wno-constexpr-not-const"
        , "-Wno-format-security"
        , "-Wno-ignored-qualifiers"
        , "-Wno-unknown-attributes"
        , "-Wno-braced-scalar-init"
        , "-Wno-null-conversion"
        , "-Wno-ambiguous-ellipsis"
        , "-Wno-inaccessible-base"
        , "-Wno-static-self-init"
        , "-Wno-deprecated-increment-bool"
        , "-Wno-missing-exception-spec"
        , "-Wno-deprecated-register"
        , "-Wno-vexing-parse"
        , "-Wno-c++11-compat-deprecated-writable-strings"
        , "-Wno-unknown-pragmas"
        , "-Wno-absolute-value"
        , "-Wno-enum-conversion"
        , "-Wno-deprecated-declarations"
        , "-Wno-extern-initializer"
        , "-Wno-constant-logical-operand"
        , "-Wno-switch"
        , "-Wno-literal-conversion"
        , "-Wno-unused-volatile-lvalue"
        , "-Wno-enum-compare"
        , "-Wno-parentheses"
        , "-Wno-array-bounds"
        , "-Wno-sizeof-array-decay"
        , "-Wno-pointer-bool-conversion"
        , "-Wno-visibility"
        , "-Wno-bitfield-constant-conversion"
        , "-Wno-unused-value"
        , "-Wno-missing-braces"
        , "-Wno-missing-braces"
        , "-Wno-int-to-pointer-cast"
        , "-Wno-empty-body"
        , "-Wno-tautological-compare"
    };

    /// <summary>
    /// Creates or truncates filePath and writes one line per generated entry; the result is true
    /// once writing ends, and an I/O failure surfaces as an exception from StreamWriter instead.
    /// </summary>
    public static bool GenerateBuildScript(string filePath, BuildSettings settings) {
      using (var file = new StreamWriter(filePath)) {
        foreach (var line in GenerateBuildScriptContents(settings)) {
          file.WriteLine(line);
        }
      }

      return true;
    }

    /// <summary>
    /// Drops directory and extension, then keeps what follows "lib", e.g. "path/libm.a" → "libm" →
    /// "m", used as -lm; a name with no "lib" gives an empty string.
    /// </summary>
    protected static string GetLibraryName(string libraryFile) {
      Regex regex = new Regex(@"lib(.+)");
      var match = regex.Match(Path.GetFileNameWithoutExtension(libraryFile));

      if (match.Success) {
        return match.Groups[1].Value;
      }
      return "";
    }

    protected static List<string> GenerateBuildScriptContents(BuildSettings settings) {
      var program = new List<string>();

      // The compiler path is quoted so a path with spaces stays one argument when $cc expands into
      // a command.
      program.Add(string.Format("cc = \"{0}\"", settings.CompilerPath));

      var includePath = "";
      // Empty entries are dropped so no bare -I is emitted; a null IncludePath leaves this part
      // empty.
      if (settings.IncludePath != null) {
        includePath = string.Join(" ", settings.IncludePath
            .Where(path => 0 < path.Length)
            .Select(path => Util.QuotePath("-I" + path)));
      }

      var compileOption = new StringBuilder();
      if (settings.AdditionalCompileOptions != null) {
        compileOption.Append(string.Join(" ", settings.AdditionalCompileOptions));
      }
      // Only the quoted spelling counts as already present here, and -fdata-sections below is
      // checked the same way; these section flags pair with the --gc-sections link option added
      // further down.
      if (settings.RemoveUnusedFunctions && settings.AdditionalCompileOptions?.Contains("\"-ffunction-sections\"") != true) {
        compileOption.Append(" \"-ffunction-sections\"");
      }
      if (settings.RemoveUnusedVariables && settings.AdditionalCompileOptions?.Contains("\"-fdata-sections\"") != true) {
        compileOption.Append(" \"-fdata-sections\"");
      }
      if (settings.EnableC99CompliantDiagnostics) {
        foreach (var opt in c99CompliantDiagnosticsOptions) {
          var quotedOpt = "\"" + opt + "\"";
          if (settings.AdditionalCompileOptions?.Contains(quotedOpt) != true
              && settings.AdditionalCompileOptions?.Contains(opt) != true) {
            compileOption.Append(" " + quotedOpt);
          }
        }
      }

      var definitions = "";
      if (settings.PreprocessorDefinitions != null
          && 0 < settings.PreprocessorDefinitions.Count) {
        definitions = string.Join(" ", settings.PreprocessorDefinitions
            .Where(def => 0 < def.Length)
            .Select(def => Util.QuotePath("-D" + def)));
      }

      // Empty parts still leave their separating spaces, e.g. "cflags =  <options>  -O2 -g" with
      // no includes or definitions; -g is always added.
      var cflagsLine = string.Format("cflags = {0} {1} {2} {3} -g"
          , includePath
          , compileOption
          , definitions
          , settings.OptimizationLevel);

      // LTOの場合はオプションを付けるだけでOK
      if (settings.EnableLto) {
        // With -emit-llvm the compile rule produces bitcode, which is why the LTO build statements
        // name its outputs .bc.
        cflagsLine += " -emit-llvm";
      }

      program.Add(cflagsLine);

      // Each group starts with a comma because all link options end up inside the single
      // comma-separated -Wl, argument of lflags.
      var linkOption = new StringBuilder();

      var libraryPath = "";
      if (settings.LibraryPath != null && 0 < settings.LibraryPath.Count) {
        libraryPath = string.Join(",", settings.LibraryPath
            .Select(path => $"-L{path}"));
        linkOption.AppendFormat(",{0}", libraryPath);
      }
      var libraryFile = "";
      if (settings.LibraryFiles != null && 0 < settings.LibraryFiles.Count) {
        libraryFile = string.Join(",", settings.LibraryFiles
            .Select(file => $"-l{GetLibraryName(file)}"));
        linkOption.AppendFormat(",{0}", libraryFile);
      }
      var additionalLinkerOptions = "";
      if (settings.AdditionalLinkerOptions != null
          && 0 < settings.AdditionalLinkerOptions.Count) {
        additionalLinkerOptions = string.Join(",", settings.AdditionalLinkerOptions);
        linkOption.AppendFormat(",{0}", additionalLinkerOptions);
      }

      if (settings.RemoveUnusedFunctions || settings.RemoveUnusedVariables) {
        // Exact element match: --gc-sections is added once when either removal flag is set, unless
        // already listed.
        if (settings.AdditionalLinkerOptions?.Contains("--gc-sections") != true) {
          linkOption.Append(",--gc-sections");
        }
      }

      var mapLine = "";
      // IsNullOrWhiteSpace also covers the empty case, so a blank path writes no -Map; the
      // trailing comma separates it from the link options.
      if (!string.IsNullOrEmpty(settings.MapFilePath)
          && !string.IsNullOrWhiteSpace(settings.MapFilePath)) {
        mapLine = string.Format("-Map={0},", settings.MapFilePath);
      }

      // Trace: no map and linkOption ",-Lx" give "--exclude-mul=X,,-Lx", which Replace turns into
      // "--exclude-mul=X,-Lx"; a map's trailing comma meeting linkOption's leading one is merged
      // the same way.
      var lflagsLine = string.Format("lflags = \"-Wl,--program-size={0},--data-size={1},--ex-program-size={2},--exclude-mul={3},{4}{5}\""
          , settings.ProgramSize
          , settings.DataSize
          , settings.ExProgramSize
          , settings.ExcludeMul
          , mapLine
          , linkOption.ToString())
          .Replace(",,", ",");
      
      program.Add(lflagsLine);

      if (settings.EnableLto) {
        // Tools are taken from a "tool" folder beside the compiler, e.g. C:/tc/bin/cc.exe →
        // C:/tc/bin/tool/llc.exe.
        var toolDirPath = Path.Combine(Path.GetDirectoryName(settings.CompilerPath), "tool");
        var exeName = ".exe";
        var llvmLink = Path.Combine(toolDirPath, "llvm-link" + exeName);
        var opt = Path.Combine(toolDirPath, "opt" + exeName);
        var optFlag = settings.OptimizationLevel;
        var llc = Path.Combine(toolDirPath, "llc" + exeName);
        string llcFlag = null;
        // llc's -O takes only numbered levels, so an exact "-Os" becomes -O2 for llc while opt
        // still gets -Os.
        if (settings.OptimizationLevel.Equals("-Os")) {
          llcFlag = string.Format("-disable-block-placement -O2");
        } else {
          llcFlag = string.Format("-disable-block-placement {0}", settings.OptimizationLevel);
        }

        program.Add(string.Format("llvm-link = \"{0}\"", llvmLink));
        program.Add(string.Format("opt = \"{0}\"", opt));
        program.Add(string.Format("optFlag = {0}", optFlag));
        program.Add(string.Format("llc = \"{0}\"", llc));
        program.Add(string.Format("llcFlag = {0}", llcFlag));
      }

      program.Add("");

      program.Add("rule compile");
      // -MMD -MF writes each output's user-header dependencies to $out.d, and depfile makes ninja
      // read it so a changed header rebuilds the files that include it.
      program.Add($"    depfile = $out.d");
      program.Add($"    command = $cc -MMD -MF $out.d $cflags -c $in -o $out");
      program.Add("");

      // LTOが有効な場合
      if (settings.EnableLto) {
        // The LTO rules form a chain: link_bc merges all bitcode into one module, lto optimizes it
        // with $optFlag, and generate_object lowers it to a native object for the link rule.
        program.Add("rule link_bc");
        program.Add($"    command = $llvm-link $in -o $out");         
        program.Add("");

        program.Add("rule lto");
        program.Add($"    command = $opt $optFlag $in -o $out");
        program.Add("");

        program.Add("rule generate_object");
        program.Add($"    command = $llc $llcFlag $in -filetype=obj -o $out");
        program.Add("");
      }
      program.Add("rule link");
      program.Add($"    command = $cc $lflags $in -o $out");
      program.Add("");

      // Intermediates go into the output's directory under the source's file name alone, e.g.
      // src/x/main.c with output out/app → out/main.o or out/main.bc, so source base names must
      // differ.
      var objBuildDir = EscapeSpace(Path.GetDirectoryName(settings.OutputFileName));
      if (settings.EnableLto) {
        var builtSrcFiles = new List<string>();
        foreach (var srcFile in settings.SrcFiles) {
          var escapedSrc = EscapeSpace(srcFile);
          var builtSrcFile = Path.Combine(objBuildDir, Path.GetFileName(Path.ChangeExtension(escapedSrc, ".bc")));
          builtSrcFiles.Add(builtSrcFile);
          program.Add($"build {builtSrcFile}: compile {escapedSrc}");
        }
        program.Add("");

        // プロジェクト毎にリンクする bcファイルを作る
        var linkedBc = $"{EscapeSpace(settings.OutputFileName)}.link.bc";
        // Names derive from OutputFileName: out/app gives out/app.link.bc here, then
        // out/app.opt.bc and out/app.o.
        program.Add($"build {linkedBc}: link_bc {string.Join(" ", builtSrcFiles)}");
        program.Add("");

        // 最適化した bcファイルを作る
        var optedLinkedBc = $"{EscapeSpace(settings.OutputFileName)}.opt.bc";
        program.Add($"build {optedLinkedBc}: lto {linkedBc}");
        program.Add("");

        // 最適化した bcファイルからobj（絶対パス）を作る
        var optedLinkedObjAbs = $"{EscapeSpace(settings.OutputFileName)}.o";
        program.Add($"build {optedLinkedObjAbs}: generate_object {optedLinkedBc}");
        program.Add("");

        // 作ったobjをリンクしてアウトプットを作る
        program.Add($"build {EscapeSpace(settings.OutputFileName)}.{settings.BinFileExtension}: link {optedLinkedObjAbs}");
      }
      else {
        var objFiles = new List<string>();
        foreach (var srcFile in settings.SrcFiles) {
          var escapedSrc = EscapeSpace(srcFile);
          var objFile = Path.Combine(objBuildDir, Path.GetFileName(Path.ChangeExtension(escapedSrc, ".o")));
          objFiles.Add(objFile);
          program.Add($"build {objFile}: compile {escapedSrc}");
        }
        program.Add("");
        // The binary is OutputFileName plus BinFileExtension, e.g. out/app and elf → out/app.elf,
        // linked from the objects in source order.
        program.Add($"build {EscapeSpace(settings.OutputFileName)}.{settings.BinFileExtension}: link {string.Join(" ", objFiles)}");
      }

      return program;
    }

    /// <summary>
    /// Ninja escapes a space in a path as "$ ", e.g. "my dir/a.c" becomes "my$ dir/a.c". Without
    /// it, ninja would split the path into two. A colon is likewise escaped as "$:".
    /// </summary>
    protected static string EscapeSpace(string str) {
      // C:/src/a.c becomes C$:/src/a.c, so a drive-letter colon is not read as the colon ending a
      // build statement's outputs.
      return str.Replace(" ", "$ ").Replace(":", "$:");
    }
  }
}
