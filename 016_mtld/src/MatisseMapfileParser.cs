/*
 * Scans a GNU-ld-style map file as plain text and turns it into rows of five strings: name, value,
 * type, size and object. Section and system-symbol tables come from one pass each, keeping every
 * line that matches a pattern. Variable tables need state across lines. The parser finds a section
 * header, then follows input-section lines and symbol lines, and gives each symbol a size equal to
 * the gap to the next symbol or to the end of its input section. Every method opens the file
 * itself, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

namespace mtld
{
    /// <summary>
    /// A plain list of rows. Nothing here enforces the five-column layout; each producer builds its
    /// rows in that order.
    /// </summary>
    public class ParseResult : List<string []>
    {
        // [0]: symbol name
        // [1]: value
        // [2]: type
        // [3]: size
        // [4]: object
        public ParseResult()
        {
        }

        public ParseResult(List<string[]> result)
        {
            this.AddRange(result);
        }
    }

    /// <summary>
    /// Accepts only map files whose first line carries the archive-member banner checked in
    /// IsParseable.
    /// </summary>
    public class MatisseMapfileParser : IMapfileParser
    {
        public struct ImageSymbolTypes
        {
            // constant
            public static readonly string Section = "Section";
            public static readonly string Number = "Number";
            public static readonly string Data = "Data";
        }

        public enum SymbolTableField
        {
            SymbolName,
            Value,
            Type,
            Size,
            Object,
        }

        /// <summary>
        /// Runs the section scan twice, once for ".data" and once for ".bss", and joins the results
        /// in that order. It then keeps only rows tagged as Data.
        /// </summary>
        public ParseResult GetVariableTable(string mapfilePath)
        {
            ParseResult dataTable = GetSymbolTable(mapfilePath, ".data");
            ParseResult bssTable = GetSymbolTable(mapfilePath, ".bss");
            // concat
            ParseResult imageTable = new ParseResult(dataTable.Concat(bssTable).ToList());
            return new ParseResult(
                imageTable.FindAll(item => item[(int)SymbolTableField.Type].Equals(ImageSymbolTypes.Data))
            );
        }

        /// <summary>
        /// Returns the named symbols of one output section, with hex addresses and decimal byte
        /// sizes. The section name goes into the header pattern as written, so its dot is a regex
        /// wildcard.
        /// </summary>
        protected ParseResult GetSymbolTable(string mapfilePath, string section)
        {
            ParseResult table = new ParseResult();
            // -------------------------------------------
            // .bss            0xffff00        0x70b0
            // 0xffff00                        ___TIMER_HANDLER
            // 0xffff34                        _x___m02
            // -------------------------------------------
            Regex filter1 = new Regex($@"^{section}\s+(0x[0-9a-f]+)\s+(0x[0-9a-f]+)", RegexOptions.IgnoreCase);
            // Marks the next top-level line, which ends the section being read.
            Regex filter2 = new Regex(@"^\S"); // search for Non-space character
            // Input-section line: one leading space, a name, a start address, a size, and the
            // object that contributed it in group 3.
            Regex filter3 = new Regex(@"^ \S+\s+(0x[0-9a-f]+)\s+(0x[0-9a-f]+)\s(.+)$", RegexOptions.IgnoreCase);
            // Symbol line: an address followed by a name of at least two characters that does not
            // start with '_' or '.'. Names with those prefixes are never recorded.
            Regex filter4 = new Regex(@"^\s+(0x[0-9a-f]+)\s+([^_.]\S+)$", RegexOptions.IgnoreCase);

            using (StreamReader reader = new StreamReader(mapfilePath))
            {
                String line;
                // Skips everything up to the section header; if the section never appears,
                // the table is empty.
                while ((line = reader.ReadLine()) != null && !filter1.IsMatch(line)) { }
                // The header never appeared, so the whole file has already been consumed.
                if (line == null)
                {
                    return table;
                }

                Match m1 = filter1.Match(line);
                UInt32 address1 = Convert.ToUInt32(m1.Groups[1].Value, 16);
                UInt32 size1 = Convert.ToUInt32(m1.Groups[2].Value, 16);
                UInt32 address2 = 0;
                String prefix = null;
                UInt32 thisAddress = 0;
                // Zero means no symbol is waiting for its size; a symbol recorded at address 0
                // would therefore be treated as none pending.
                UInt32 lastAddress = 0;
                String lastVariableName = null;

                while (!reader.EndOfStream)
                {
                    line = reader.ReadLine();

                    Match m3 = filter3.Match(line);
                    if (m3.Success)
                    {
                        UInt32 thisValue_int = Convert.ToUInt32(m3.Groups[1].Value, 16);
                        address2 = Convert.ToUInt32(m3.Groups[2].Value, 16);

                        // A new input section closes the pending symbol. Its size runs to the end
                        // of the previous input section, which thisAddress still holds at this
                        // point.
                        if (lastAddress != 0)
                        {
                            UInt32 thisSize = thisAddress - lastAddress;

                            table.Add(new string[] {
                                lastVariableName,
                                string.Format("0x{0:X08}", lastAddress),
                                ImageSymbolTypes.Data,
                                thisSize.ToString(),
                                prefix});
                            // clear
                            lastAddress = 0;
                        }

                        // This must come after the emit above, so the closed symbol keeps the
                        // object of the section it belonged to.
                        prefix = m3.Groups[3].Value;

                        // Start plus size gives the end of this input section. For example, start
                        // 0xffff00 with size 0x34 gives 0xffff34, and a symbol at 0xffff10 closed
                        // against it gets size 36.
                        thisAddress = thisValue_int + address2;
                    }

                    Match m4 = filter4.Match(line);
                    if (m4.Success)
                    {
                        UInt32 thisAddress_int = Convert.ToUInt32(m4.Groups[1].Value, 16);
                        string thisVariableName = m4.Groups[2].Value;
                        // The previous symbol ends where this one starts; addresses 0xffff10 then
                        // 0xffff20 give the first one size 16.
                        if (lastAddress != 0)
                        {
                            UInt32 lastSize = thisAddress_int - lastAddress;

                            table.Add(new string[] {
                                lastVariableName,
                                string.Format("0x{0:X08}", lastAddress),
                                ImageSymbolTypes.Data,
                                lastSize.ToString(),
                                prefix});
                        }

                        lastAddress = thisAddress_int;
                        lastVariableName = thisVariableName;
                        // A symbol line cannot also be a section end, so the top-level check is
                        // skipped.
                        continue;
                    }
                    if (filter2.IsMatch(line))
                    {
                        // detect section end
                        if (lastVariableName == null || lastAddress == 0)
                        {
                            break;
                        }

                        // The pending entry runs to the end of the last input section.
                        UInt32 thisSize = thisAddress - lastAddress;

                        table.Add(new string[] {
                            lastVariableName,
                            string.Format("0x{0:X08}", lastAddress),
                            ImageSymbolTypes.Data,
                            thisSize.ToString(),
                            prefix});
                        break;
                    }
                }
            }
            return table;
        }

        public ParseResult GetSectionTable(string mapfilePath)
        {
            ParseResult table = new ParseResult();
            // Matches only section names made of lowercase letters after the dot, without
            // IgnoreCase. Each matching line anywhere in the file becomes a row, with the address
            // and size converted to decimal and the object left empty.
            Regex filter1 = new Regex(@"^(\.[a-z]+)\s+(0x[0-9a-f]+)\s+(0x[0-9a-f]+)");

            using (StreamReader reader = new StreamReader(mapfilePath))
            {
                while (!reader.EndOfStream)
                {
                    String line = reader.ReadLine();

                    Match match = filter1.Match(line);
                    if (match.Success)
                    {
                        string sectionName = match.Groups[1].Value;
                        string value = Convert.ToUInt32(match.Groups[2].Value, 16).ToString();
                        string size = Convert.ToUInt32(match.Groups[3].Value, 16).ToString();

                        table.Add(new string[] {
                            sectionName,
                            value,
                            ImageSymbolTypes.Section,
                            size,
                            "" });
                    }
                    continue;
                }
            }

            return table;
        }

        /// <summary>
        /// Collects linker-assigned symbols of the form shown below. The stored value is the
        /// address column in decimal, not the text after '='. For example, 0x0008060a is stored as
        /// "525834".
        /// </summary>
        public ParseResult GetSystemSymbolTable(string mapfilePath)
        {
            ParseResult table = new ParseResult();
            // -------------------------------------------
            // 0x0008060a                __text_size = 526
            // -------------------------------------------
            Regex filter1 = new Regex(@"^\s+(0x[0-9a-f]+)\s+([^.]\S+) = ", RegexOptions.IgnoreCase);

            using (StreamReader reader = new StreamReader(mapfilePath))
            {
                while (!reader.EndOfStream)
                {
                    String line = reader.ReadLine();

                    Match match = filter1.Match(line);
                    if (match.Success)
                    {
                        string value = Convert.ToUInt32(match.Groups[1].Value, 16).ToString();
                        string symbolName = match.Groups[2].Value;

                        table.Add(new string[] {
                            symbolName,
                            value,
                            "Symbol",
                            "",
                            "" });
                    }
                    continue;
                }
            }

            return table;
        }

        public bool IsParseable(string mapfilePath)
        {
            // Only the first line is examined; an empty file yields null here, which Regex.IsMatch
            // rejects with an exception.
            Regex filter1 = new Regex("Archive member included to satisfy reference by file");

            using (StreamReader reader = new StreamReader(mapfilePath))
            {
                string line = reader.ReadLine();
                return filter1.IsMatch(line);
            }
        }
    }
}
