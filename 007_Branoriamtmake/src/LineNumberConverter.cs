/*
 * Reads a JSON object into a JsonLineInfo-derived object and keeps the positions of the object and
 * of each of its keys. The object is first loaded into a JObject with line info, the positions are
 * copied out, and then the serializer fills the target from that JObject. Writing is not
 * supported, because CanWrite is false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Branoria.mtmake {
  /// <summary>
  /// Creates and fills a JsonLineInfo object, and records in PropertyLineInfos the line and column
  /// of each JSON key, so setting errors can point at the key.
  /// </summary>
  public class LineNumberConverter : JsonConverter {
    public override bool CanConvert(Type objectType) {
      return typeof(JsonLineInfo).IsAssignableFrom(objectType);
    }

    public override bool CanWrite {
      get { return false; }
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
      if (reader.TokenType == JsonToken.Null) {
        return null;
      }

      // This consumes the reader, so the Populate below needs a fresh reader over the loaded
      // JObject.
      JObject json = JObject.Load(reader, new JsonLoadSettings { LineInfoHandling = LineInfoHandling.Load });
      // An existing instance is filled in place; otherwise objectType needs a parameterless
      // constructor.
      JsonLineInfo result = (JsonLineInfo)(existingValue ?? Activator.CreateInstance(objectType));

      result.LineNumber = ((IJsonLineInfo)json).LineNumber;
      result.LinePosition = ((IJsonLineInfo)json).LinePosition;
      result.PropertyLineInfos = new Dictionary<string, LineInfo>();
      foreach (JProperty property in json.Properties()) {
        IJsonLineInfo info = property;
        result.PropertyLineInfos[property.Name] = new LineInfo { LineNumber = info.LineNumber, LinePosition = info.LinePosition };
      }

      using (JsonReader propertyReader = json.CreateReader()) {
        serializer.Populate(propertyReader, result);
      }
      return result;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
      throw new NotSupportedException();
    }
  }
}
