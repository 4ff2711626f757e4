/*
 * Refreshes the include-path and preprocessor-definition arrays in c_cpp_properties.json by
 * line-based text replacement, not JSON parsing. UpdateEnv scans the lines; a line holding one of
 * the two marker keys is replaced by a regenerated key line and entries, and the old lines after
 * it are dropped up to the next line containing "]", which is kept to close the new array. The
 * file is rewritten only when IsEnvUpdated finds a difference.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Branoria.mtmake {
  public class CCppPropertiesEditor {
    static readonly string IncludePathKey = "\"projectIncludePath_DO_NOT_EDIT\"";
    static readonly string DefinitionKey  = "\"projectPreprocessorDefinitions_DO_NOT_EDIT\"";
    static readonly string ListEndToken   = "]";

    public static void UpdateEnv(string cCppPropertiesPath, BuildSettings settings) {
      if (!File.Exists(cCppPropertiesPath)) {
        Util.ErrorReport(".vscode/c_cpp_proterties.json not found.");
        return;
      }

      bool isSectionWhereEditNeeded = false;
      string[] lines = File.ReadAllLines(cCppPropertiesPath);
      List<string> updatedContents = new List<string>();

      foreach (string line in lines) {
        if (line.Contains(IncludePathKey)) {
          isSectionWhereEditNeeded = true;
          WriteIncludePath(updatedContents, settings);
        }

        if (line.Contains(DefinitionKey)) {
          isSectionWhereEditNeeded = true;
          WriteDefinitions(updatedContents, settings);
        }

        // The closing line survives because the flag is cleared before the add below, so the Write
        // methods emit no "]" of their own.
        if (line.Contains(ListEndToken)) {
          isSectionWhereEditNeeded = false;
        }

        if (!isSectionWhereEditNeeded) {
          updatedContents.Add(line);
        }
      }

      if (IsEnvUpdated(lines, updatedContents.ToArray())) {
        using (var file = new StreamWriter(cCppPropertiesPath, false)) {
          foreach (string line in updatedContents) {
            // Lines are written with "\n" endings whatever the file used before.
            file.Write(line + "\n");
          }
        }
      }
    }

    static void WriteIncludePath(List<string> updatedContents, BuildSettings settings) {
      var INDENT = "    ";
      var DELIM = ",";
      // Two levels up from the compiler plus include, with forward slashes, e.g. C:\tc\bin\cc.exe
      // → C:/tc/include.
      var compilerIncludeDir = Path.Combine(Directory.GetParent(Directory.GetParent(settings.CompilerPath).FullName).FullName, "include").Replace('\\', '/');
      updatedContents.Add(string.Format("{0}{0}{1}: [", INDENT, IncludePathKey));
      updatedContents.Add(string.Format("{0}{0}{0}\"{1}\"{2}", INDENT, compilerIncludeDir, DELIM));

      if (settings.IncludePath == null || settings.IncludePath.Count == 0) {
        // The comma after ${workspaceFolder} is dropped when no entries follow, keeping the array
        // valid JSON.
        DELIM = "";
      }

      updatedContents.Add(string.Format("{0}{0}{0}\"{1}\"{2}", INDENT, "${workspaceFolder}", DELIM));

      if (settings.IncludePath == null || settings.IncludePath.Count == 0) {
        return;
      }

      for (int i = 0; i < settings.IncludePath.Count; ++i) {
        string It = settings.IncludePath[i];

        if (i == (settings.IncludePath.Count - 1)) {
          DELIM = "";
        }

        // JsonConvert.ToString adds the quotes and escapes backslashes, e.g. C:\inc → "C:\\inc";
        // the last entry gets no comma.
        updatedContents.Add(string.Format("{0}{0}{0}{1}{2}", INDENT, JsonConvert.ToString(It), DELIM));
      }
    }

    static void WriteDefinitions(List<string> updatedContents, BuildSettings settings) {
      var INDENT = "    ";
      var DELIM = ",";
      
      updatedContents.Add(string.Format("{0}{0}{1}: [", INDENT, DefinitionKey));

      if (settings.PreprocessorDefinitions == null || settings.PreprocessorDefinitions.Count == 0) {
        return;
      }

      for (int i = 0; i < settings.PreprocessorDefinitions.Count; ++i) {
        string Df = settings.PreprocessorDefinitions[i];

        if (i == (settings.PreprocessorDefinitions.Count - 1)) {
          DELIM = "";
        }

        updatedContents.Add(string.Format("{0}{0}{0}{1}{2}", INDENT, JsonConvert.ToString(Df), DELIM));
      }
    }

    /// <summary>
    /// Compares length, then line by line; an unchanged result skips the write and leaves the file
    /// untouched.
    /// </summary>
    static bool IsEnvUpdated(string[] src, string[] result) {

      if (src.Count() != result.Count()) {
        return true;
      }

      for (int i = 0; i < src.Count(); i++) {
        if (src[i] != result[i]) {
          return true;
        }
      }

      return false;
    }
  }
}
