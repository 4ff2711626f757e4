/*
 * Runs clang, then scans the LLVM IR text it names with regular expressions and prints a
 * compiler-style error for each use of floating point, long long, complex types, variable length
 * arrays, or a main that takes arguments. CheckUsingUnsupportedFeatures drives a fixed sequence:
 * CreateAttrTables parses numbered debug metadata into file and attribute tables, CreateFuncTable
 * records instructions per function, ResolveTables turns metadata numbers into object references,
 * FindUnsupportedAttriubtes spreads unsupported flags along those references, and
 * ReportUnsupportedFeatures prints the findings. The tables are created per call and passed
 * between these static methods. The static FileAttribute.SrcFile is the one piece of shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace mtcc {
    /// <summary>
    /// One function defined in the IR. LocationNumber is the last metadata number on its define
    /// line, which ResolveTables turns into Location. IsUnsupported and Kind are set here only for
    /// a main with arguments when those are not accepted.
    /// </summary>
    public class FuncDefinition {
        public string Name;
        public string Args;
        public int LocationNumber;
        public DebugAttribute Location;
        public bool IsUnsupported;
        public UnsupportedKind Kind;

        public FuncDefinition(string name, string args, int locationNumber) {
            Name = name;
            Args = args;
            LocationNumber = locationNumber;
        }
    }

    /// <summary>
    /// One call or assignment inside a function body that carries a debug location, flagged or not.
    /// LocationNumber is the trailing metadata number. Its resolved Location's first Type entry is
    /// the scope that supplies the file for reports.
    /// </summary>
    public class FuncExpression {
        public FuncDefinition Func;
        public int LocationNumber;
        public DebugAttribute Location;
        public bool IsUnsupported;
        public UnsupportedKind Kind;

        public FuncExpression(FuncDefinition func, int locationNumber) {
            Func = func;
            LocationNumber = locationNumber;

            Kind = UnsupportedKind.None;
        }
    }

    /// <summary>
    /// A File metadata entry, together with the text lines of the source it names, so errors can
    /// echo the offending source line.
    /// </summary>
    public class FileAttribute {
        /// <summary>
        /// Shared by all instances: the IR's source_filename, used as a fallback path. It is read
        /// at construction, so only a value set before a File entry is parsed takes effect.
        /// </summary>
        static public string SrcFile;

        public int? Number;
        public string Filename;
        public string Directory;
        public List<string> Lines;

        public FileAttribute(int? number, string fileName, string directory) {
            Number = number;
            // LLVM IR writes a backslash inside strings as \5C, which is turned back into a
            // backslash here. Forward slashes also become backslashes, so "src/a.c" becomes
            // "src\a.c".
            Filename = fileName.Replace("\\5C", "\\").Replace('/', '\\');
            Directory = directory.Replace("\\5C", "\\").Replace('/', '\\');

            Lines = new List<string>();

            var path = Path.Combine(Directory, Filename);

            // If directory plus filename does not exist, the source file named in the IR is tried
            // instead. If neither exists, Lines stays empty and reports print no source text.
            if (!File.Exists(path)) {
                path = SrcFile;
            }

            if (File.Exists(path)) {
                Lines.AddRange(File.ReadAllLines(path));
            }
        }
    }

    /// <summary>
    /// One numbered metadata entry. TypeNum holds the numbers of the entries it refers to (type,
    /// base type, scope or element list), and ResolveTables fills Type with those entries in the
    /// same order. Which of Name, Line, Column and FileAttrNum get filled depends on the kind of
    /// entry parsed.
    /// </summary>
    public class DebugAttribute {
        public int? Number;
        public string Name;
        public int Size;
        public int? FileAttrNum;
        public FileAttribute File;
        public int Line;
        public int Column;
        public List<int> TypeNum;
        public List<DebugAttribute> Type;
        public bool IsUnsupported;
        public UnsupportedKind Kind;

        public DebugAttribute() {
            Number = null;
            FileAttrNum = null;
            File = null;
            Column = 0;
            TypeNum = new List<int>();
            Type = new List<DebugAttribute>();
            IsUnsupported = false;
            Kind = UnsupportedKind.None;
        }
    }

    public class CodeChecker {
        /// <summary>
        /// Walks the IR as a two-state machine: while funcDef is null it looks for a define line,
        /// otherwise it treats lines as that function's body until a lone "}". Each defined
        /// function gets a fresh list under its name, and only body lines that end in a metadata
        /// reference are recorded.
        /// </summary>
        private static void CreateFuncTable(string[] irLines, Dictionary<string, List<FuncExpression>> funcTable, bool acceptMainArgs) {
            // Groups: function name, argument list, and the last metadata number on the line. For
            // example, "define i32 @main(i32 %0, i8** %1) #0 !dbg !7" yields main, "i32 %0, i8**
            // %1" and 7.
            var funcDefRegex = new System.Text.RegularExpressions.Regex(@"^define.+@(.+)\((.*)\).+!(\d+)");
            // Matches a two-space-indented assignment. Group 1 is the first word after "=" (the
            // opcode), group 2 is the rest up to the trailing metadata number, and group 3 is that
            // number.
            var exprRegex = new System.Text.RegularExpressions.Regex(@"^  %\S+ = (\S+) (.+) !(\d+)");
            // Requires at least one character between the call's parentheses, so an argument-less
            // call such as @llvm.stacksave() fails here and is handled by the exprRegex branch
            // instead.
            var callRegex = new System.Text.RegularExpressions.Regex(@"call.+@[^ ()]+\((.+)\).+!(\d+)");
            var stacksaveRegex = new System.Text.RegularExpressions.Regex(@"@llvm.stacksave\(\)");
            var floatingPointRegex = new System.Text.RegularExpressions.Regex(@"fneg|fadd|fsub|fmul|fdiv|frem|fptrunc|fpext|fptoui|fptosi|uitofp|sitofp|fcmp");
            var convertOpsRegex = new System.Text.RegularExpressions.Regex(@"inttoptr|bitcast|sext|zext");
            var integerRegex = new System.Text.RegularExpressions.Regex(@"i64\*|i64");
            var floatingPointPtrRegex = new System.Text.RegularExpressions.Regex(@"float\*");
            var endRegex = new System.Text.RegularExpressions.Regex(@"^}$");
            FuncDefinition funcDef = null;

            foreach (var line in irLines) {
                if (null == funcDef) {
                    var funcDpMatch = funcDefRegex.Match(line);
                    if (funcDpMatch.Success) {
                        var funcName = funcDpMatch.Groups[1].Value;
                        var args = funcDpMatch.Groups[2].Value;
                        var locNum = Convert.ToInt32(funcDpMatch.Groups[3].Value);

                        funcDef = new FuncDefinition(funcName, args, locNum);
                        // An empty argument list, as in "define i32 @main()", passes. Any argument
                        // text flags the function unless acceptMainArgs is set.
                        if (!acceptMainArgs && "main" == funcName && !String.IsNullOrEmpty(args)) {
                            funcDef.IsUnsupported = true;
                            funcDef.Kind = UnsupportedKind.UnsupportedEntryPoint;
                        }

                        funcTable[funcName] = new List<FuncExpression>();
                    }
                } else {
                    var exprMatch = exprRegex.Match(line);
                    var callMatch = callRegex.Match(line);
                    var endMatch = endRegex.Match(line);

                    // Tested before exprRegex because an assigned call line matches both patterns.
                    // Taking the call branch records the line once and checks argument types
                    // rather than the opcode.
                    if (callMatch.Success) {
                        var locNum = Convert.ToInt32(callMatch.Groups[2].Value);
                        var funcExpr = new FuncExpression(funcDef, locNum);
                        var sep = new string[] { ", " };
                        // For example, "i32 %1, double %2" splits into "i32 %1" and "double %2".
                        // The second piece's type "double" matches floatRegex and flags
                        // FloatingPointType. Each matching argument overwrites Kind, so the last
                        // match decides.
                        var args = callMatch.Groups[1].Value.Split(sep, StringSplitOptions.None);
                        // Takes the text before the first whitespace as the argument's type. A
                        // piece with no whitespace is skipped.
                        var retTypeRegex = new System.Text.RegularExpressions.Regex(@"([^ ]+)\s.+");
                        var floatRegex = new System.Text.RegularExpressions.Regex(@"^(float|double)\*?$");
                        var longRegex = new System.Text.RegularExpressions.Regex(@"^long\s+long\*?$");

                        foreach (var arg in args) {
                            var typeMatch = retTypeRegex.Match(arg);
                            if (typeMatch.Success) {
                                var typeName = typeMatch.Groups[1].Value;
                                var floatMatch = floatRegex.Match(typeName);
                                var longMatch = longRegex.Match(typeName);
                                if (floatMatch.Success) {
                                    funcExpr.IsUnsupported = true;
                                    funcExpr.Kind = UnsupportedKind.FloatingPointType;
                                }
                                else if (longMatch.Success) {
                                    funcExpr.IsUnsupported = true;
                                    funcExpr.Kind = UnsupportedKind.LongLongType;
                                }
                            }
                        }

                        // Every call with a debug location is stored, flagged or not. Only flagged
                        // ones are reported.
                        funcTable[funcExpr.Func.Name].Add(funcExpr);
                    }
                    else if (exprMatch.Success) {
                        var opcode = exprMatch.Groups[1].Value;
                        var operands = exprMatch.Groups[2].Value;
                        var locNum = int.Parse(exprMatch.Groups[3].Value);
                        var funcExpr = new FuncExpression(funcDef, locNum);

                        // These are substring tests, so any opcode containing, say, "fmul" counts.
                        // The else-if order below means a floating point opcode is never also
                        // checked as a conversion or a stack save.
                        var floatingPointOpsMatch = floatingPointRegex.Match(opcode);
                        var convertOpsMatch = convertOpsRegex.Match(opcode);
                        var stacksaveMatch = stacksaveRegex.Match(operands);

                        if (floatingPointOpsMatch.Success) {
                            funcExpr.IsUnsupported = true;
                            funcExpr.Kind = UnsupportedKind.FloatingPointOperation;
                        }
                        else if (convertOpsMatch.Success) {
                            // 演算子間の型チェック
                            if (!integerRegex.IsMatch(operands) && floatingPointPtrRegex.IsMatch(operands)) {
                                // For example, "bitcast float* %3 to i32*" is flagged, while
                                // "inttoptr i64 %4 to float*" is not, because any i64 in the
                                // operands clears it.
                                funcExpr.IsUnsupported = true;
                                funcExpr.Kind = UnsupportedKind.FloatingPointType;
                            }
                        }
                        else if (stacksaveMatch.Success) {
                            // Reached for lines like "%5 = call i8* @llvm.stacksave(), !dbg !20",
                            // which the empty-parentheses rule keeps out of the call branch.
                            funcExpr.IsUnsupported = true;
                            funcExpr.Kind = UnsupportedKind.VariableLengthArray;
                        }

                        funcTable[funcExpr.Func.Name].Add(funcExpr);
                    }
                    else if (endMatch.Success) {
                        // Lines between this "}" and the next define are ignored because funcDef
                        // is null again.
                        funcDef = null;
                    }
                }
            }
        }

        /// <summary>
        /// Each "!N = ..." line becomes a DebugAttribute stored under N, including File entries,
        /// which additionally get a FileAttribute in fileTable. The regexes are tried as an else-if
        /// chain, so the first matching kind decides what gets filled. An entry matching none keeps
        /// only its Number.
        /// </summary>
        private static void CreateAttrTables(string[] irLines, Dictionary<int, FileAttribute> fileTable, Dictionary<int, DebugAttribute> attrTable) {
            var srcFileRegex = new System.Text.RegularExpressions.Regex(@"^source_filename = ""(.+?)""$");
            var attrRegex = new System.Text.RegularExpressions.Regex(@"^!(\d+) = (.+)$");
            var fileRegex = new System.Text.RegularExpressions.Regex(@"File\(filename: ""(.+?)"", directory: ""(.*?)""");
            var varRegex = new System.Text.RegularExpressions.Regex(@"Variable\(name: ""(.+?)"",.*file: !(.+?),.*line: (\d+),.*type: !(\d+)");
            var basicTypeRegex = new System.Text.RegularExpressions.Regex(@"BasicType\(name: ""(.+?)"", size: (\d+)");
            var derivedTypeRegex = new System.Text.RegularExpressions.Regex(@"DerivedType\(.*baseType: !(\d+)");
            var derivedTypeRegex2 = new System.Text.RegularExpressions.Regex(@"DerivedType\(.*name: ""(.+?)"",.*file: !(\d+),.*line: (\d+),.*baseType: !(\d+)");
            var compTypeRefRegex = new System.Text.RegularExpressions.Regex(@"CompositeType\(.*name: ""(.+?)"",.*file: !(\d+),.*line: (\d+),.*elements: !(\d+)");
            var compTypeRegex = new System.Text.RegularExpressions.Regex(@"CompositeType\(.*baseType: !(\d+),");
            var subprogramRegex = new System.Text.RegularExpressions.Regex(@"Subprogram\(name: ""(.+?)"",.*file: !(\d+),.*line: (\d+),.*type: !(\d+)");
            var subroutineTypeRegex = new System.Text.RegularExpressions.Regex(@"SubroutineType\(types: !(\d+)");
            var fnVariableRegex = new System.Text.RegularExpressions.Regex(@"!{(.+)}");
            // Column is optional: group 2 fails when the location has no column, and the stored
            // column becomes 0.
            var locationRegex = new System.Text.RegularExpressions.Regex(@"Location\(line: (\d+),(?:.*column: (\d+),)?.*scope: !(\d+)");
            // Reached only after every earlier pattern fails, so it catches remaining distinct
            // entries that carry a file and a line, such as lexical blocks.
            var lexicalBlockRegex = new System.Text.RegularExpressions.Regex(@"distinct.*file: !(\d+),.*line: (\d+)");
            var floatRegex = new System.Text.RegularExpressions.Regex(@"float|double");
            var longRegex = new System.Text.RegularExpressions.Regex(@"long\slong");

            foreach (var line in irLines) {
                var srcFileMatch = srcFileRegex.Match(line);
                var attrMatch = attrRegex.Match(line);

                if (srcFileMatch.Success) {
                    // Normalised the same way as File paths, so it can serve directly as the
                    // fallback in FileAttribute's constructor.
                    FileAttribute.SrcFile = srcFileMatch.Groups[1].Value.Replace("\\5C", "\\").Replace('/', '\\');
                }
                else if (attrMatch.Success) {
                    var num = int.Parse(attrMatch.Groups[1].Value);
                    var attrStr = attrMatch.Groups[2].ToString();
                    var attr = new DebugAttribute();
                    attr.Number = num;

                    var fileMatch = fileRegex.Match(attrStr);
                    var varMatch = varRegex.Match(attrStr);
                    var basicTypeMatch = basicTypeRegex.Match(attrStr);
                    var derivedTypeMatch = derivedTypeRegex.Match(attrStr);
                    var derivedTypeMatch2 = derivedTypeRegex2.Match(attrStr);
                    var compTypeRefMatch = compTypeRefRegex.Match(attrStr);
                    var compTypeMatch = compTypeRegex.Match(attrStr);
                    var subprogramMatch = subprogramRegex.Match(attrStr);
                    var subroutineTypeMatch = subroutineTypeRegex.Match(attrStr);
                    var fnVariableMatch = fnVariableRegex.Match(attrStr);
                    var locationMatch = locationRegex.Match(attrStr);
                    var lexicalBlockMatch = lexicalBlockRegex.Match(attrStr);

                    if (fileMatch.Success) {
                        // The same number also gets a bare DebugAttribute in attrTable below, so
                        // every metadata number appears in attrTable.
                        var fileAttr = new FileAttribute(num,
                            fileMatch.Groups[1].Value,
                            fileMatch.Groups[2].Value);
                        fileTable[num] = fileAttr;
                    }
                    else if (varMatch.Success) {
                        // A variable keeps its name, file number, line and one type number. Having
                        // a file later lets it be reported at its declaration.
                        attr.Name = varMatch.Groups[1].Value;

                        attr.FileAttrNum = int.Parse(varMatch.Groups[2].Value);
                        attr.Line = int.Parse(varMatch.Groups[3].Value);
                        attr.TypeNum.Add(int.Parse(varMatch.Groups[4].Value));
                    }
                    else if (basicTypeMatch.Success) {
                        attr.Name = basicTypeMatch.Groups[1].Value;
                        attr.Size = int.Parse(basicTypeMatch.Groups[2].Value);
                        // Only types of 32 bits or more are examined, so "char" with size 8 stays
                        // supported. Examples: "double" with size 64 gives FloatingPointType, and
                        // "long long int" with size 64 gives LongLongType through longRegex.
                        attr.IsUnsupported = false;

                        if (32 <= attr.Size) {
                            var floatMatch = floatRegex.Match(attr.Name);
                            var longMatch = longRegex.Match(attr.Name);

                            if (floatMatch.Success) {
                                attr.Kind = UnsupportedKind.FloatingPointType;
                                attr.IsUnsupported = true;
                            }
                            else if (longMatch.Success) {
                                attr.Kind = UnsupportedKind.LongLongType;
                                attr.IsUnsupported = true;
                            }
                            else if (64 == attr.Size) {
                                // Reached only for 64-bit names without float, double or long
                                // long. A complex name containing "float" or "double" has
                                // therefore already been classified as floating point.
                                if (attr.Name.Contains("long long")) {
                                    attr.Kind = UnsupportedKind.LongLongType;
                                    attr.IsUnsupported = true;
                                }
                                else if (attr.Name.Contains("complex")) {
                                    attr.Kind = UnsupportedKind.ComplexType;
                                    attr.IsUnsupported = true;
                                }
                            }
                        }
                    }
                    else if (derivedTypeMatch2.Success) {
                        // Checked before the plain DerivedType case because any line matching
                        // derivedTypeRegex2 also matches derivedTypeRegex. This branch also
                        // records name, file and line, so the entry can be reported at a source
                        // position.
                        attr.Name = derivedTypeMatch2.Groups[1].Value;
                        attr.FileAttrNum = int.Parse(derivedTypeMatch2.Groups[2].Value);
                        attr.Line = int.Parse(derivedTypeMatch2.Groups[3].Value);
                        attr.TypeNum.Add(int.Parse(derivedTypeMatch2.Groups[4].Value));
                    }
                    else if (derivedTypeMatch.Success) {
                        // An unnamed derived type, such as a pointer, keeps only its base link. It
                        // never gets a File, so it is not reported itself but passes its base's
                        // flag to whatever refers to it.
                        attr.TypeNum.Add(int.Parse(derivedTypeMatch.Groups[1].Value));
                    }
                    else if (compTypeRefMatch.Success) {
                        attr.Name = compTypeRefMatch.Groups[1].Value;
                        attr.FileAttrNum = int.Parse(compTypeRefMatch.Groups[2].Value);
                        attr.Line = int.Parse(compTypeRefMatch.Groups[3].Value);
                        attr.TypeNum.Add(int.Parse(compTypeRefMatch.Groups[4].Value));
                    }
                    else if (compTypeMatch.Success) {
                        attr.TypeNum.Add(int.Parse(compTypeMatch.Groups[1].Value));
                    }
                    else if (subprogramMatch.Success) {
                        attr.Name = subprogramMatch.Groups[1].Value;
                        attr.FileAttrNum = int.Parse(subprogramMatch.Groups[2].Value);
                        attr.Line = int.Parse(subprogramMatch.Groups[3].Value);
                        // The type number points at a SubroutineType whose list holds return and
                        // parameter types. A function taking or returning float is therefore
                        // flagged through propagation.
                        attr.TypeNum.Add(int.Parse(subprogramMatch.Groups[4].Value));
                    }
                    else if (subroutineTypeMatch.Success) {
                        attr.TypeNum.Add(int.Parse(subroutineTypeMatch.Groups[1].Value));
                    }
                    else if (fnVariableMatch.Success) {
                        // For example, "!{!12, !13, null}" yields 12 and 13. "null" is skipped
                        // because it has no !digits.
                        var arrNums = fnVariableMatch.Groups[1].Value.Split(',').Select(type => type.Trim());
                        var arrNumberRegex = new System.Text.RegularExpressions.Regex(@"!(\d+)");

                        foreach (var arrNumStr in arrNums) {
                            var numberMatch = arrNumberRegex.Match(arrNumStr);
                            if (numberMatch.Success) {
                                attr.TypeNum.Add(int.Parse(numberMatch.Groups[1].Value));
                            }
                        }
                    }
                    else if (locationMatch.Success) {
                        attr.Line = int.Parse(locationMatch.Groups[1].Value);
                        attr.Column = locationMatch.Groups[2].Success ? int.Parse(locationMatch.Groups[2].Value) : 0;
                        // The scope is the only number stored, so after resolution Type[0] is the
                        // location's scope.
                        attr.TypeNum.Add(int.Parse(locationMatch.Groups[3].Value));
                    }
                    else if (lexicalBlockMatch.Success) {
                        attr.FileAttrNum = int.Parse(lexicalBlockMatch.Groups[1].Value);
                        attr.Line = int.Parse(lexicalBlockMatch.Groups[2].Value);
                    }

                    // Stored whatever branch ran. A repeated number overwrites the earlier entry.
                    attrTable[num] = attr;
                }
            }
        }

        /// <summary>
        /// Three passes: attach File objects, turn TypeNum into Type references, then attach
        /// locations to expressions and their functions. Every referenced number must exist in its
        /// table, otherwise the dictionary indexer throws KeyNotFoundException.
        /// </summary>
        private static void ResolveTables(Dictionary<int, FileAttribute> fileTable, Dictionary<int, DebugAttribute> attrTable, Dictionary<string, List<FuncExpression>> funcTable) {
            for (var i = 0; i < attrTable.Count; i++) {
                var attr = attrTable.Values.ElementAt(i);

                if (attr.FileAttrNum != null) {
                    // Entries without FileAttrNum, such as locations and unnamed types, keep File
                    // null, which keeps them out of the first report loop.
                    attr.File = fileTable[(int)attr.FileAttrNum];
                }
            }

            // DebugAttributeの型情報をDebugAttributeへの参照に変換
            for (var i = 0; i < attrTable.Count; i++) {
                var attr = attrTable.Values.ElementAt(i);

                foreach (var num in attr.TypeNum) {
                    // Type follows TypeNum order, which the report code relies on to read a
                    // location's scope as Type[0].
                    attr.Type.Add(attrTable[num]);
                }
            }

            for (var i = 0; i < funcTable.Count; i++) {
                foreach (var fe in funcTable.Values.ElementAt(i)) {
                    // The function's location is assigned again for each of its expressions, with
                    // the same result each time.
                    fe.Location = attrTable[fe.LocationNumber];
                    fe.Func.Location = attrTable[fe.Func.LocationNumber];
                }
            }
        }

        /// <summary>
        /// One propagation pass. An entry not yet flagged becomes unsupported if any entry it
        /// refers to is, taking the Kind of the first such entry in Type order. Flags move only
        /// from a referenced entry to the entry referring to it, and the method returns whether
        /// anything changed.
        /// </summary>
        private static bool FindUnsupportedAttriubtesAux(Dictionary<int, DebugAttribute> attrTable) {
            bool updated = false;

            for (var i = 0; i < attrTable.Count; i++) {
                var tableItem = attrTable.Values.ElementAt(i);
                foreach (var attr in tableItem.Type) {
                    if (attr.IsUnsupported) {
                        if (!tableItem.IsUnsupported) {
                            tableItem.IsUnsupported = true;
                            tableItem.Kind = attr.Kind;
                            updated = true;
                        }
                    }
                }
            }

            return updated;
        }

        private static void FindUnsupportedAttriubtes(Dictionary<int, DebugAttribute> attrTable) {
            while (FindUnsupportedAttriubtesAux(attrTable)) ;
        }

        /// <summary>
        /// Reports flagged metadata entries that have a File, then flagged expressions and
        /// functions. Returns true if anything was printed.
        /// </summary>
        private static bool ReportUnsupportedFeatures(Dictionary<int, DebugAttribute> attrTable, Dictionary<string, List<FuncExpression>> funcTable) {
            var found = false;
            string message = null;
            string line = null;

            foreach (var attr in attrTable.Values) {
                if (attr.IsUnsupported && null != attr.File) {
                    found = true;

                    var messageBuilder = new StringBuilder();
                    if (attr.Kind == UnsupportedKind.FloatingPointType) {
                        messageBuilder.Append("floating point type is not supported.");
                    }
                    else if (attr.Kind == UnsupportedKind.LongLongType) {
                        messageBuilder.Append("long long type is not supported.");
                    }
                    else if (attr.Kind == UnsupportedKind.ComplexType) {
                        messageBuilder.Append("complex type is not supported.");
                    }
                    else {
                        messageBuilder.Append("unsupported type used.");
                    }
                    message = messageBuilder.ToString();

                    if (0 < attr.File.Lines.Count) {
                        line = attr.File.Lines[attr.Line - 1];
                    }
                    else {
                        line = null;
                    }
                    ShowErrorMessage(attr.File.Filename, attr.Line, attr.Column, message, line);
                }
            }

            for (var i = 0; i < funcTable.Values.Count; i++) {
                foreach (var fe in funcTable.Values.ElementAt(i)) {
                    if (fe.IsUnsupported) {
                        found = true;
                        // The file name and source text come from the location's scope, while line
                        // and column come from the location itself.
                        if (0 < fe.Location.Type[0].File.Lines.Count) {
                            line = fe.Location.Type[0].File.Lines[fe.Location.Line - 1];
                        }
                        else {
                            line = null;
                        }
                        if (fe.Kind == UnsupportedKind.FloatingPointOperation) {
                            message = "floating point operation is not supported.";
                        }
                        else if (fe.Kind == UnsupportedKind.VariableLengthArray) {
                            message = "variable length array is not supported.";
                        }
                        else if (fe.Kind == UnsupportedKind.FloatingPointType) {
                            message = "floating point type is not supported.";
                        }
                        else if (fe.Kind == UnsupportedKind.LongLongType) {
                            message = "long long type is not supported.";
                        }
                        else if (fe.Kind == UnsupportedKind.ComplexType) {
                            message = "complex type is not supported.";
                        }
                        ShowErrorMessage(fe.Location.Type[0].File.Filename, fe.Location.Line, fe.Location.Column, message, line);
                    }
                    // Checked inside the per-expression loop, so this prints once for each
                    // recorded expression of the function and not at all for a function with none.
                    if (fe.Func.IsUnsupported) {
                        found = true;
                        if (0 < fe.Func.Location.File.Lines.Count) {
                            line = fe.Func.Location.File.Lines[fe.Func.Location.Line - 1];
                        }
                        else {
                            line = null;
                        }
                        if (fe.Func.Kind == UnsupportedKind.UnsupportedEntryPoint) {
                            message = "supported entory point is 'int main(void)' only.";
                        }
                        ShowErrorMessage(fe.Func.Location.File.Filename, fe.Func.Location.Line, fe.Func.Location.Column, message, line);
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Prints "a.c:3:5: error: message" to standard error with "error:" in red, then the source
        /// line, then a blank line. A null line prints as an empty line.
        /// </summary>
        protected static void ShowErrorMessage(string fileName, int lineNum, int col, string message, string line) {
            Console.ForegroundColor = ConsoleColor.White;
            Console.Error.Write("{0}:{1}:{2}: ", fileName, lineNum, col);
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Error.Write("error: ");
            Console.ForegroundColor = ConsoleColor.White;
            Console.Error.WriteLine(message);
            Console.ResetColor();
            Console.Error.WriteLine("{0}", line);
            Console.Error.WriteLine();
        }

        public static bool CheckUsingUnsupportedFeatures(string clangPath, string clangArg, string irFile, bool debugFlag, bool acceptMainArgs, bool showProgress) {
            // Returns true when the clang run reports failure, which is the same value as finding
            // unsupported features.
            if (!Util.StartProcess(clangPath, clangArg, true, debugFlag, showProgress)) {
                return true;
            }

            var fileTable = new Dictionary<int, FileAttribute>();
            var attrTable = new Dictionary<int, DebugAttribute>();
            var funcTable = new Dictionary<string, List<FuncExpression>>();

            // Read only after StartProcess has returned true.
            var irLines = File.ReadAllLines(irFile);
            CreateAttrTables(irLines, fileTable, attrTable);
            CreateFuncTable(irLines, funcTable, acceptMainArgs);

            // Must follow both table builders, because it resolves numbers from all three tables.
            // FindUnsupportedAttriubtes then relies on the resolved Type lists.
            ResolveTables(fileTable, attrTable, funcTable);
            FindUnsupportedAttriubtes(attrTable);
            return ReportUnsupportedFeatures(attrTable, funcTable);
        }
    }
}
