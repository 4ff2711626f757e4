/*
 * Loads the settings file named on the command line, stopping with exit code 1 if loading yields
 * null or CheckSettings returns true. It then switches backtrace support, writes build.ninja in
 * the working directory, refreshes c_cpp_properties.json beside the settings file, and runs ninja
 * with the leftover arguments, returning what Util.StartProcess reports.
 */
using System.IO;

namespace Branoria.mtmake {
  class Program {
    static int Main(string[] args) {
      CmdLineOptions options = CmdLineOptions.Create(args);
      BuildSettings settings = BuildSettings.CreateFromFile(options.VscodeSettings);
      // settings.propertiesを読み込むとnullが戻る場合がある
      if (settings == null) {
        return 1;
      }
      if (settings.CheckSettings()) {
        return 1;
      }
      
      if (settings.ShowBacktraceOnReset) {
        BacktraceHelper.EnableBacktrace(settings);
      }
      else {
        BacktraceHelper.DisableBacktrace(settings);
      }

      BuildScriptGenerator.GenerateBuildScript("build.ninja", settings);

      CCppPropertiesEditor.UpdateEnv(Path.Combine(Path.GetDirectoryName(options.VscodeSettings), @"c_cpp_properties.json"), settings);

      return Util.StartProcess(settings.GetNinjaPath(), string.Join(" ", options.ExtraOptions), showError: true);
    }
  }
}
