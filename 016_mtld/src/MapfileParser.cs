/*
 * Chooses a parser for a linker map file and forwards table requests to it. The static constructor
 * fills a registry holding one parser. Each public method asks the registered parsers, in list
 * order, whether they recognize the file, hands the whole request to the first that does, and
 * returns null when none does.
 */
using System;
using System.Collections.Generic;

namespace mtld
{
    // [0]: symbol name
    // [1]: value
    // [2]: type (Section or Number or Data or Symbol)
    // [3]: size (happen to be empty only when the value is the number)
    // [4]: object
    public class MapfileParser
    {
        /// <summary>
        /// The order of this list decides which parser wins when more than one would accept the
        /// same file.
        /// </summary>
        static List<IMapfileParser> _parserList;

        static MapfileParser()
        {
            _parserList = new List<IMapfileParser>();
            _parserList.Add(new MatisseMapfileParser());
        }

        /// <summary>
        /// Column positions inside each row of a ParseResult. The caller reads the value column
        /// through Addr, index 1, even for symbols whose value is a size.
        /// </summary>
        public enum VariableField
        {
            Name,
            Addr,
            Type,
            Size,
            Object,
        }

        /// <summary>
        /// The file is opened twice: once by IsParseable for the probe, then again by the chosen
        /// parser. Callers must handle a null result.
        /// </summary>
        public static ParseResult GetVariableTable(string mapfilePath)
        {
            foreach (IMapfileParser parser in _parserList)
            {
                if (parser.IsParseable(mapfilePath))
                {
                    return parser.GetVariableTable(mapfilePath);
                }
            }
            return null;
        }

        public static ParseResult GetSectionTable(string mapfilePath)
        {
            foreach (IMapfileParser parser in _parserList)
            {
                if (parser.IsParseable(mapfilePath))
                {
                    return parser.GetSectionTable(mapfilePath);
                }
            }
            return null;
        }

        public static ParseResult GetSystemSymbolTable(string mapfilePath)
        {
            foreach (IMapfileParser parser in _parserList)
            {
                if (parser.IsParseable(mapfilePath))
                {
                    return parser.GetSystemSymbolTable(mapfilePath);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Callers are expected to check IsParseable first; the three table methods assume the file is
    /// in the format that check accepts.
    /// </summary>
    public interface IMapfileParser
    {
        ParseResult GetVariableTable(string mapfilePath);
        ParseResult GetSectionTable(string mapfilePath);
        ParseResult GetSystemSymbolTable(string mapfilePath);
        bool IsParseable(string mapfilePath);
    }
}
