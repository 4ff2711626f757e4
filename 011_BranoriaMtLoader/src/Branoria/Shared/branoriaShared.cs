using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Branoria.Shared
{
    public class ArgReader
    {
        /// <summary>
        /// Arguments that did not match the prefix pattern and were not consumed as the value of a
        /// preceding name, in input order.
        /// </summary>
        public List<string> Unnamed { get; private set; }
        /// <summary>
        /// Keys are kept as written in space mode and upper-cased in the other mode. A repeated
        /// name makes Dictionary.Add throw an ArgumentException.
        /// </summary>
        public Dictionary<string, string> Named { get; private set; }
        /// <summary>
        /// Exactly " " selects the split mode, where a name and its value are separate arguments.
        /// Any other value is pasted into a regex unescaped, so regex metacharacters in it act as
        /// pattern syntax.
        /// </summary>
        public string Delimiter { get; set; }
        /// <summary>
        /// Inserted into the regex unescaped. Regex.Match is not anchored, so the prefix can match
        /// anywhere inside an argument: with "-", the argument "file-1" also counts as a name.
        /// </summary>
        public string Prefix { get; set; }

        /// <summary>
        /// Defaults to the "-name value" form.
        /// </summary>
        public ArgReader()
            : this("-", " ")
        {
        }

        public ArgReader(string prefix, string delimiter)
        {
            Prefix = prefix;
            Delimiter = delimiter;

            Unnamed = new List<string>();
            Named = new Dictionary<string, string>();
        }

        public ArgReader(string[] args)
            : this()
        {
            Parse(args);
        }

        public ArgReader(string[] args, string prefix, string delimiter)
            : this(prefix, delimiter)
        {
            Parse(args);
        }

        public void Parse(string[] args)
        {
            Named.Clear();
            Unnamed.Clear();

            // A name waits for the next argument as its value. Another name, or the end of input,
            // stores the pending name with an empty value. Example: ["-v","-o","out.bin","in.elf"]
            // gives Named v="" and o="out.bin", and Unnamed ["in.elf"].
            if (Delimiter == " ")
            {
                var name = string.Empty;
                foreach (var arg in args)
                {
                    var match = Regex.Match(arg, Prefix + @"(\w+)");
                    if (match.Success)
                    {
                        if (!String.IsNullOrEmpty(name))
                        {
                            Named.Add(name, string.Empty);
                        }
                        name = match.Groups[1].Value;
                        continue;
                    }

                    if (String.IsNullOrEmpty(name))
                    {
                        Unnamed.Add(arg);
                        continue;
                    }

                    Named.Add(name, arg);
                    name = string.Empty;
                }

                // Stores a trailing name that never received a value.
                if (!String.IsNullOrEmpty(name))
                {
                    Named.Add(name, string.Empty);
                }
            }
            else
            {
                foreach (var arg in args)
                {
                    // Each argument is self-contained. With prefix "--" and delimiter "=",
                    // "--page-size=64" gives group 1 "page-size" (hyphens allowed), group 2 "="
                    // and group 3 "64", stored as PAGE-SIZE="64". "--no-verify" leaves group 2
                    // unmatched, so its value is empty.
                    var match = Regex.Match(arg, Prefix + @"([\w-]+)(" + Delimiter + @")*(.*)");
                    if (match.Success)
                    {
                        var name = match.Groups[1].Value.ToUpper();
                        var value = (match.Groups[2].Success && match.Groups[3].Success) ? match.Groups[3].Value : string.Empty;
                        Named.Add(name.ToUpper(), value);
                    }
                    else
                    {
                        Unnamed.Add(arg);
                    }
                }
            }
        }

        /// <summary>
        /// Only a lower-case "0x" selects hex, so "0X10" fails as decimal. Hex parsing into Int32
        /// wraps, so "0xFFFFFFFF" yields -1. A null string throws rather than returning false.
        /// </summary>
        public static bool TryParseInt(string s, out int o)
        {
            var result = false;
            if (s.StartsWith("0x"))
            {
                result = Int32.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out o);
            }
            else
            {
                result = Int32.TryParse(s, out o);
            }
            return result;
        }

        /// <summary>
        /// A missing key and an unparsable value both yield the default. This includes the empty
        /// value stored for a flag given without a value.
        /// </summary>
        public int GetNamedInt(string key, int defaultValue)
        {
            string value;
            if (!Named.TryGetValue(key, out value) || !TryParseInt(value, out var intValue))
            {
                intValue = defaultValue;
            }
            return intValue;
        }
    }

    static class DictionaryExtension
    {
        /// <summary>
        /// Returns the default only when the key is absent; a stored value is returned even if it
        /// is null.
        /// </summary>
        public static TValue GetValue<TKey, TValue>(this Dictionary<TKey, TValue> items, TKey key, TValue defaultValue)
        {
            if (!items.TryGetValue(key, out var value))
            {
                value = defaultValue;
            }
            return value;
        }
    }

    static class StringExtension
    {
        /// <summary>
        /// Hex text is parsed as Int64 and widened, so "0x10" gives 16.0. An unparsable hex string
        /// keeps the default.
        /// </summary>
        public static double ToDouble(this string s, double defaultValue = 0.0)
        {
            var result = defaultValue;
            if (s.StartsWith("0x"))
            {
                if (Int64.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out var i64))
                {
                    result = i64;
                }
            }
            else
            {
                // On the decimal path, result is assigned directly by Double.TryParse.
                Double.TryParse(s, out result);
            }
            return result;
        }
    }
}
