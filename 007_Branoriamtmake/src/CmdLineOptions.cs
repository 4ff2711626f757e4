/*
 * Parses the command line with Mono.Options: --vscode-settings=<path> replaces the default
 * .vscode/settings.json, and every unrecognised argument is kept in ExtraOptions for passing to
 * ninja. A parse exception is reported and leaves ExtraOptions empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mono.Options;

namespace Branoria.mtmake {
  public class CmdLineOptions {
    public string VscodeSettings = @".vscode/settings.json";

    public List<string> ExtraOptions;

    private CmdLineOptions() { }

    static public CmdLineOptions Create(string[] args) {
      CmdLineOptions options = new CmdLineOptions();

      var opts = new OptionSet()
        .Add("vscode-settings=", "specify the path of vscode setting file", v => options.VscodeSettings = v);
      
      try {
        options.ExtraOptions = opts.Parse(args);
      }
      catch (Exception e) {
        Util.ErrorReport(e.StackTrace);
        options.ExtraOptions = new List<string>();
      }

      return options;
    }
  }
}
