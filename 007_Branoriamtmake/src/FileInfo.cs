using Newtonsoft.Json;
using System.Collections.Generic;

namespace Branoria.mtmake {
  /// <summary>
  /// Positions are marked JsonIgnore, so JSON serialization and deserialization never read or write
  /// them.
  /// </summary>
  public class LineInfo {
    /// <summary>
    /// プロパティが定義された行
    /// </summary>
    [JsonIgnore()]
    public int LineNumber { get; set; }

    /// <summary>
    /// プロパティが定義された桁
    /// </summary>
    [JsonIgnore()]
    public int LinePosition { get; set; }
  }

  /// <summary>
  /// jsonファイルのプロパティのライン情報を格納する
  /// </summary>
  public abstract class JsonLineInfo : LineInfo {
    /// <summary>
    /// プロパティに対するライン情報
    /// </summary>
    [JsonIgnore()]
    public Dictionary<string, LineInfo> PropertyLineInfos { get; set; }
  }
}
