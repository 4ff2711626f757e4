/*
 * Runs an external dump tool, whose path comes from Util.GetDwarfdumpPath, on an ELF file with
 * "-all", and turns its text output into debug-info, frame and line tables. The output is first
 * cut into the .debug_info, .debug_frame and .debug_line sections, and then each section is parsed
 * line by line with regular expressions. ParseDebugInfo rebuilds the DIE tree from indentation and
 * fills three instance dictionaries that RetrieveDebugInfo hands out together with the tables.
 * ParseDebugLine looks up each line table's compile directory in the parsed debug-info table, so
 * debug info must be parsed first.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    /// <summary>
    /// Parsing state lives in instance fields that each ParseDebugInfo call replaces, so the
    /// getters reflect the most recent parse and return null before any parse.
    /// </summary>
    public class DebugInfoRetriever
    {
        // Address table which can be searched by DIE address, key is DIE address, value is DebugInfoDIE instance
        private Dictionary<uint, DebugInfoDIE> _dieAddressTable;

        // function address table
        private Dictionary<uint, string> _functionAddressTable;

        // inline function address table
        private Dictionary<uint, string> _inlineFunctionAddressTable;

        /// <summary>
        /// Works as a line-driven state machine: a "Compile Unit:" header opens a unit, its
        /// DW_TAG_compile_unit line plus property lines complete it, and every other DW_TAG line
        /// becomes a child DIE. Each block must end with an empty line; if the input ends without
        /// one, reading past the end throws ArgumentOutOfRangeException.
        /// </summary>
        protected DebugInfoTable ParseDebugInfo(List<string> debugInfoLines)
        {
            DebugInfoTable debugInfoTable = new DebugInfoTable();

            // Only lowercase hex is recognised by these patterns; the captured version and
            // addr_size are parsed in base 16.
            Regex compileUnit = new Regex("Compile Unit:.+version = (0x[a-f0-9]+).+ addr_size = (0x[a-f0-9]+)");
            Regex compileUnitAddrLine = new Regex(@"(0x[a-f0-9]+).+DW_TAG_compile_unit$");
            Regex compileUnitPropLine = new Regex(@"DW_AT_(.+)\t");
            Regex dieAddrLine = new Regex(@"(0x[a-f0-9]+):(\s+)DW_TAG_(.+)$");
            Regex dieStr = new Regex("\\(\"(.+)\"\\)$");
            Regex dieAbsolutePath = new Regex("\\((.+)\\)$");
            Regex dieConstStr = new Regex(@"\((0x[a-f0-9]+)\)");
            Regex dieValueLine = new Regex(@"\((0x[a-f0-9]+)");
            Regex dieRange = new Regex(@"\[(0x[a-f0-9]+),\s+(0x[a-f0-9]+)\)");

            // Fresh dictionaries on every call, so nothing from an earlier file remains.
            _dieAddressTable = new Dictionary<uint, DebugInfoDIE>();
            _functionAddressTable = new Dictionary<uint, string>();
            _inlineFunctionAddressTable = new Dictionary<uint, string>();

            // current is the compile unit being filled; currentElem and prevNestLevel describe the
            // last DIE added and are used to find the parent of the next one.
            DebugInfoDIE current = null;
            int prevNestLevel = 0;
            DebugInfoDIE currentElem = null;
            string debugInfoLine = null;

            for (int index = 0; index < debugInfoLines.Count; index++)
            {
                debugInfoLine = debugInfoLines[index];

                // The header only creates the unit and sets version and address size; the unit's
                // address and properties come from the DW_TAG_compile_unit line that follows. If
                // that line appears before any header, current is null and the assignment below
                // throws.
                if (compileUnit.IsMatch(debugInfoLine))
                {
                    Match m = compileUnit.Match(debugInfoLine);
                    current = new DebugInfoDIE();
                    current.Version = Util.MatchGroupToUInt32(m, 1, 16);
                    current.AddrSize = Util.MatchGroupToUInt32(m, 2, 16);
                }
                else if (compileUnitAddrLine.IsMatch(debugInfoLine))
                {
                    Match match = compileUnitAddrLine.Match(debugInfoLine);
                    current.Address = Util.MatchGroupToUInt32(match, 1, 16);
                    current.Tag = DIETag.compile_unit;
                    _dieAddressTable[current.Address] = current;

                    DebugInfoLocationRangeList range = new DebugInfoLocationRangeList();
                    // Reads property lines up to the next empty line. Any line that is not a
                    // DW_AT_ name followed by a tab throws, and unknown property names are
                    // ignored.
                    while (!string.IsNullOrEmpty(debugInfoLines[++index]))
                    {
                        string line = debugInfoLines[index];

                        Match mtch = compileUnitPropLine.Match(line);
                        if (mtch.Success)
                        {
                            string prop = mtch.Groups[1].Value;
                            switch (prop)
                            {
                                case "comp_dir":
                                    {
                                        // Doubled backslashes are collapsed and a separator is
                                        // appended, so Path.Combine and the Uri base used in
                                        // ParseDebugLine treat the value as a directory; for
                                        // example the text C:\\work becomes C:\work\ where the
                                        // separator is a backslash.
                                        current.CompDir = Util.GetMatchStr(dieStr, line).First()
                                                                        .Replace(@"\\", @"\") + Path.DirectorySeparatorChar;
                                        break;
                                    }
                                case "producer":
                                    {
                                        current.Producer = Util.GetMatchStr(dieStr, line).First();
                                        break;
                                    }
                                case "language":
                                    {
                                        current.Language = Util.GetMatchStr(dieAbsolutePath, line).First();
                                        break;
                                    }
                                case "name":
                                    {
                                        current.RelativePath = Util.GetMatchStr(dieStr, line).First()
                                                                      .Replace(@"\\", @"\");
                                        break;
                                    }
                                case "stmt_list":
                                    {
                                        // This offset is later matched against the offset in each
                                        // debug_line[...] header to find this unit's compile
                                        // directory.
                                        current.StatementList = Util.HexToUInt32(Util.GetMatchStr(dieConstStr, line).First());
                                        break;
                                    }
                                case "low_pc":
                                    {
                                        // low_pc opens a new range and high_pc completes the
                                        // newest one, so a high_pc line with no low_pc before it
                                        // throws from Last() on an empty list.
                                        range.Add(new DebugInfoLocationRange());
                                        range.Last().LowPc = Util.HexToUInt32(Util.GetMatchStr(dieConstStr, line).First());
                                        break;
                                    }
                                case "high_pc":
                                    {
                                        range.Last().HighPc = Util.HexToUInt32(Util.GetMatchStr(dieConstStr, line).First());
                                        break;
                                    }
                                case "ranges":
                                    {
                                        DebugInfoLocationRange last = range.LastOrDefault();
                                        if (last != null)
                                        {
                                            if (last.HighPc <= last.LowPc)
                                            {
                                                // HighPc <= LocPc may be cased to compiler optimize bug?
                                                // HighPc(last address of this function) may be smaller than LowPc(first position of this function)
                                                // so that the range should be deleted and it should be regarded as the area without address
                                                range.Remove(last);
                                            }
                                        }
                                        // Each following "[low, high)" line adds one range.
                                        // Reading stops at an empty or non-matching line, and
                                        // index is left on the last line consumed, so the outer
                                        // ++index continues after it; for example "[0x100, 0x180)"
                                        // gives LowPc 0x100 and HighPc 0x180.
                                        uint offsetInDebugRange = Util.HexToUInt32(Util.GetMatchStr(dieValueLine, line).First());
                                        while (!string.IsNullOrEmpty(debugInfoLines[index + 1]))
                                        {
                                            line = debugInfoLines[index + 1];
                                            Match m2 = dieRange.Match(line);
                                            if (!m2.Success)
                                            {
                                                break;
                                            }
                                            range.Add(new DebugInfoLocationRange());
                                            range.Last().LowPc = Util.HexToUInt32(m2.Groups[1].Value);
                                            range.Last().HighPc = Util.HexToUInt32(m2.Groups[2].Value);
                                            index++;
                                        }
                                        break;
                                    }
                            }
                        }
                        else
                        {
                            throw new ApplicationException($"couldn't parse debug information: {line}");
                        }
                    }
                    // CompDir already ends with a separator, so Combine simply appends the unit's
                    // relative name. Backslashes are then doubled, which matches the form every
                    // other path in this class has when it is passed to GetFileId.
                    current.Location.LocationRangeList = range;
                    current.AbsolutePath = Path.Combine(current.CompDir, current.RelativePath).Replace(@"\", @"\\");
                    current.FileId = Util.GetFileId(current.AbsolutePath);

                    // A missing source file is only recorded as an error; the unit is still added
                    // with the invalid id.
                    if (current.FileId == Constants.InvalidFileId)
                    {
                        ErrorInfo.GetInstance().AddError(ErrorType.OpenFileFailed, "Debug file not found", current.AbsolutePath, 0);
                    }

                    // The compile unit becomes the root for the DIEs that follow, and its nesting
                    // level counts as 0.
                    debugInfoTable.Add(current);
                    currentElem = current;
                    prevNestLevel = 0;
                }
                else if (dieAddrLine.IsMatch(debugInfoLine))
                {
                    // Group 0 is the address, group 1 the whitespace after the colon (which gives
                    // the depth), and group 2 the tag name.
                    List<string> addressLine = Util.GetMatchStr(dieAddrLine, debugInfoLine);
                    DebugInfoDIE elem = new DebugInfoDIE();
                    elem.Address = Convert.ToUInt32(addressLine[0], 16);
                    elem.NestLevel = CalcNestLevel(addressLine[1]);
                    elem.Tag = ToDieTag(addressLine[2]);

                    _dieAddressTable[elem.Address] = elem;

                    // A deeper DIE is a child of the previous one. Otherwise the code climbs from
                    // the previous DIE's parent once per level of difference; for example, with
                    // the previous DIE at level 3 and the new one at level 1, x = 2 and the climb
                    // goes level 2 → 1 → 0, so the compile unit becomes the parent. A jump of more
                    // than one level still attaches to the previous DIE.
                    if (prevNestLevel < elem.NestLevel)
                    {
                        elem.Parent = currentElem;
                    }
                    else
                    {
                        int x = prevNestLevel - elem.NestLevel;
                        DebugInfoDIE parent = currentElem.Parent;
                        while (0 < x--)
                        {
                            parent = parent.Parent;
                        }
                        elem.Parent = parent;
                    }

                    // The parent's flag is copied before this DIE's own attributes are parsed, and
                    // ParseDebugInfoDIE may then set the flag on this DIE itself, so its later
                    // children inherit it.
                    if (elem.Parent.IsGcTarget)
                    {
                        // When the parent is GC, all descendants will be treated as GC.
                        elem.IsGcTarget = true;
                    }

                    elem.Parent.DIES.Add(elem);

                    prevNestLevel = elem.NestLevel;

                    List<string> detailLines = new List<string>();
                    // Collects this DIE's attribute lines up to the empty line that ends the
                    // block; index ends on that empty line.
                    while (!string.IsNullOrEmpty(debugInfoLines[++index]))
                    {
                        detailLines.Add(debugInfoLines[index]);
                    }

                    // The compile unit is passed so that decl_file paths can be made relative to
                    // its CompDir.
                    ParseDebugInfoDIE(current, detailLines, ref elem);

                    currentElem = elem;

                    // Only subprograms and inlined subroutines that have a range list and are not
                    // flagged contribute to the address tables; inlined ones go to the separate
                    // inline table.
                    if (elem.Tag == DIETag.inlined_subroutine || elem.Tag == DIETag.subprogram)
                    {
                        if ((elem.Location.LocationRangeList != null) && !elem.IsGcTarget)
                        {
                            SetFuncRange(elem.Name, elem.Location.LocationRangeList, elem.Tag == DIETag.inlined_subroutine);
                        }
                    }
                }
            }

            return debugInfoTable;
        }

        /// <summary>
        /// Every address from LowPc up to but not including HighPc, in steps of OpcodeSize, is
        /// mapped to the name; with step s the keys are LowPc, LowPc+s, and so on. A later function
        /// covering the same address overwrites the name.
        /// </summary>
        protected void SetFuncRange(string funcName, DebugInfoLocationRangeList rangeList, bool isInline)
        {
            Dictionary<uint, string> target = _functionAddressTable;
            if (isInline)
            {
                target = _inlineFunctionAddressTable;
            }

            foreach (DebugInfoLocationRange range in rangeList)
            {
                // Ranges spanning exactly MinPc..MaxPc are the placeholder given to
                // single-expression locations, and they are not expanded.
                if (!(range.LowPc == Constants.MinPc && range.HighPc == Constants.MaxPc))
                {
                    for (uint pc = range.LowPc; pc < range.HighPc; pc += (uint)Constants.OpcodeSize)
                    {
                        target[pc] = funcName;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy; it stays null until ParseDebugInfo has
        /// run.
        /// </summary>
        public Dictionary<uint, DebugInfoDIE> GetDieAddressTable()
        {
            return _dieAddressTable;
        }

        public Dictionary<uint, string> GetFunctionAddressTable()
        {
            return _functionAddressTable;
        }

        public Dictionary<uint, string> GetInlineFunctionAddressTable()
        {
            return _inlineFunctionAddressTable;
        }

        /// <summary>
        /// Handles one DIE's attribute lines. Lines that don't match "DW_AT_name&lt;tab&gt;value"
        /// are skipped here; multi-line location lists are consumed inside the location branch.
        /// </summary>
        protected void ParseDebugInfoDIE(DebugInfoDIE compileUnit, List<string> debugInfoDieLines, ref DebugInfoDIE die)
        {
            Regex prop = new Regex(@"DW_AT_(.+)\t(.+)$");
            Regex leftBrace = new Regex(@"^\(");
            Regex rightBrace = new Regex(@"\)$");
            Regex quote = new Regex("\"(.+)\"$");
            Regex dieAbsolutePath = new Regex(@"\((.+)\)$");
            Regex constStr = new Regex(@"(0x[a-f0-9]+)");

            for (int index = 0; index < debugInfoDieLines.Count; index++)
            {
                string debugInfoDieLine = debugInfoDieLines[index];
                if (prop.IsMatch(debugInfoDieLine))
                {
                    List<string> props = Util.GetMatchStr(prop, debugInfoDieLine);
                    string key = props[0];
                    string value = props[1];
                    // Exactly one leading "(" and one trailing ")" are removed; for example
                    // "(0x0000002a)" becomes "0x0000002a".
                    value = leftBrace.Replace(value, "");
                    value = rightBrace.Replace(value, "");

                    if ("decl_file" == key)
                    {
                        // The quoted path is kept as given, and a relative form is built with
                        // Uri.MakeRelativeUri against the compile directory and converted to
                        // backslashes. Both need absolute paths, otherwise Uri throws
                        // UriFormatException, and MakeRelativeUri escapes characters such as
                        // spaces.
                        die.AbsolutePath = Util.GetMatchStr(quote, value).First();

                        Uri compDir = new Uri(compileUnit.CompDir);
                        Uri p = new Uri(die.AbsolutePath);
                        die.RelativePath = compDir.MakeRelativeUri(p).ToString().Replace("/", @"\");

                        // Doubled so that it matches the key form used by the other GetFileId
                        // calls.
                        die.AbsolutePath = die.AbsolutePath.Replace(@"\", @"\\");
                        die.FileId = Util.GetFileId(die.AbsolutePath);

                        if (die.FileId == Constants.InvalidFileId) {
                            ErrorInfo.GetInstance().AddError(ErrorType.OpenFileFailed, "Debug file not found", die.AbsolutePath, 0);
                        }
                    }
                    else if ("decl_line" == key)
                    {
                        die.Line = Convert.ToUInt32(value);
                    }
                    else if ("low_pc" == key)
                    {
                        // low_pc and high_pc share the first range, and whichever of the two comes
                        // first creates it.
                        if (die.Location.LocationRangeList == null)
                        {
                            die.Location.LocationRangeList = new DebugInfoLocationRangeList();
                            die.Location.LocationRangeList.Add(new DebugInfoLocationRange());
                        }
                        uint lowPc = Util.HexToUInt32(value);
                        die.Location.LocationRangeList.First().LowPc = lowPc;

                        // A low_pc of zero flags the DIE, and through the inheritance in
                        // ParseDebugInfo every DIE nested under it; flagged subprograms are left
                        // out of the address tables.
                        if (lowPc == 0x00)
                        {
                            die.IsGcTarget = true;
                        }
                    }
                    else if ("high_pc" == key)
                    {
                        if (die.Location.LocationRangeList == null)
                        {
                            die.Location.LocationRangeList = new DebugInfoLocationRangeList();
                            die.Location.LocationRangeList.Add(new DebugInfoLocationRange());
                        }
                        // The value is parsed as an address, not as an offset from low_pc.
                        die.Location.LocationRangeList.First().HighPc = Util.HexToUInt32(value);
                    }
                    else if ("name" == key)
                    {
                        die.Name = Util.GetMatchStr(quote, value).First();
                    }
                    else if ("type" == key)
                    {
                        // After brace stripping the value has a form such as 0x0000004b "int": the
                        // quoted part gives TypeName and the first hex number gives TypeAddress.
                        die.TypeName = Util.GetMatchStr(quote, value).First();
                        die.TypeAddress = Convert.ToUInt32(Util.GetMatchStr(constStr, value).First(), 16);
                    }
                    else if ("frame_base" == key)
                    {
                        // The text after "DW_OP_regN " is tried first as an ExRegister name; if
                        // that yields None, it is mapped through Util.ToExRegisterNum instead.
                        Regex framebaseReg = new Regex(@"DW_OP_reg\d+ (.+)");
                        string framebaseStr = Util.GetMatchStr(framebaseReg, value).First();
                        ExRegister framebase = ExRegister.None;
                        Enum.TryParse<ExRegister>(framebaseStr, out framebase);
                        if (framebase == ExRegister.None)
                        {
                            framebase = Util.ToExRegister(Util.ToExRegisterNum(framebaseStr));
                        }
                        die.FrameBase = framebase;
                    }
                    else if ("location" == key || "ranges" == key)
                    {
                        // Three shapes are handled: an expression on the attribute line itself; a
                        // line ending in "(0x...:" followed by list entries on later lines; or
                        // neither, in which case nothing is stored.
                        Regex dwarfExpAndVal = new Regex(@"(DW_OP_.+)");
                        Regex dwarfValContinuous = new Regex(@"\(0x[a-f0-9]+:?\s*$");
                        Regex dwarfExpAndVal2 = new Regex(@"\[(0x[a-f0-9]+),\s+(0x[a-f0-9]+)\): (DW_OP_.+)");
                        Regex loclistsStartAndEnd = new Regex(@"\[(0x[a-f0-9]+),\s+(0x[a-f0-9]+)\)"); // for debug_loclists
                        Regex dwarfExpGlobalVariable = new Regex(@"DW_OP_addr\s+0x0");

                        if (dwarfExpAndVal.IsMatch(debugInfoDieLine))
                        {
                            die.Location.LocationRangeList = new DebugInfoLocationRangeList();
                            DebugInfoLocationRange range = new DebugInfoLocationRange();
                            List<string> locExp = Util.GetMatchStr(dwarfExpAndVal, debugInfoDieLine);

                            // A single expression holds over the whole address space, so it gets
                            // the MinPc..MaxPc placeholder range that SetFuncRange ignores.
                            range.LowPc = Constants.MinPc;
                            range.HighPc = Constants.MaxPc;

                            // Operations are separated by ", "; each element is handed to
                            // DwarfExpression unchanged.
                            string[] dwarfExpression = Regex.Split(locExp[0], ", ");
                            range.DwarfExpression = new DwarfExpression(dwarfExpression);
                            range.IsChangable = range.DwarfExpression.IsChangable();

                            die.Location.LocationRangeList.Add(range);

                            // A line that contains DW_OP_addr followed by 0x0 flags the DIE in the
                            // same way a zero low_pc does.
                            if (dwarfExpGlobalVariable.IsMatch(debugInfoDieLine))
                            {
                                die.IsGcTarget = true;
                            }
                        }
                        else if (dwarfValContinuous.IsMatch(debugInfoDieLine))
                        {
                            // Consumes entries until the next DW_AT_ line, either "[lo, hi):
                            // expression" or a bare "[lo, hi)"; for example "[0x10, 0x20):
                            // DW_OP_fbreg +8" gives LowPc 0x10, HighPc 0x20 and that expression.
                            // If the attribute is the last line, reading index + 1 throws.
                            die.Location.LocationRangeList = new DebugInfoLocationRangeList();

                            string nextLine = debugInfoDieLines[index + 1];
                            while (!prop.IsMatch(nextLine))
                            {
                                DebugInfoLocationRange range = new DebugInfoLocationRange();

                                if (dwarfExpAndVal2.IsMatch(nextLine))
                                {
                                    List<string> expAndVal = Util.GetMatchStr(dwarfExpAndVal2, nextLine);
                                    range.LowPc = Convert.ToUInt32(expAndVal[0], 16);
                                    range.HighPc = Convert.ToUInt32(expAndVal[1], 16);
                                    string[] dwarfExpression = Regex.Split(expAndVal[2], ", ");
                                    range.DwarfExpression = new DwarfExpression(dwarfExpression);
                                    range.IsChangable = range.DwarfExpression.IsChangable();
                                }
                                else if (loclistsStartAndEnd.IsMatch(nextLine))
                                {
                                    List<string> rangeAddrs = Util.GetMatchStr(loclistsStartAndEnd, nextLine);
                                    range.LowPc = Convert.ToUInt32(rangeAddrs[0], 16);
                                    range.HighPc = Convert.ToUInt32(rangeAddrs[1], 16);
                                }
                                else
                                {
                                    throw new ApplicationException($"unrecognized location in debug_info: {nextLine}");
                                }

                                die.Location.LocationRangeList.Add(range);

                                // index is moved past each consumed entry, and the loop stops once
                                // index + 1 would reach the last line, after that line has been
                                // handled, so index + 1 never leaves the list.
                                if (index < (debugInfoDieLines.Count - 2))
                                {
                                    ++index;
                                    nextLine = debugInfoDieLines[index + 1];
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else if ("byte_size" == key)
                    {
                        die.Size = Convert.ToUInt32(value, 16);
                    }
                    else if ("encoding" == key)
                    {
                        // The text after DW_ATE_ must be an exact TypeEncoding member name;
                        // otherwise Enum.Parse throws.
                        string type = Util.GetMatchStr(new Regex(@"DW_ATE_(.+)"), value)[0];
                        die.Encoding = (TypeEncoding)Enum.Parse(typeof(TypeEncoding), type);
                    }
                    else if ("const_value" == key)
                    {
                        // A value whose length equals MalformedConstantValueLength is read as a
                        // decimal, has MalformedValueOffset subtracted and is narrowed to int; any
                        // other value is parsed as a 64-bit integer.
                        if (value.Length == Constants.MalformedConstantValueLength)
                        {
                            int tmpVal = (int)(Convert.ToDecimal(value) - Constants.MalformedValueOffset);
                            die.ConstValue = tmpVal;
                        }
                        else
                        {
                            die.ConstValue = Convert.ToInt64(value);
                        }
                    }
                    else if ("count" == key)
                    {
                        die.Count = Convert.ToUInt32(value, 16);
                    }
                    else if ("data_member_location" == key)
                    {
                        die.MemberOffset = Util.HexToUInt32(value);
                    }
                    else if ("artificial" == key)
                    {
                        // Only the presence of these flag attributes is recorded; their values are
                        // not read.
                        die.Artificial = true;
                    }
                    else if ("inline" == key)
                    {
                        die.IsInlineFunctionDefinition = true;
                    }
                    else if ("abstract_origin" == key)
                    {
                        // Matched against the whole line rather than the stripped value; the text
                        // inside the outer parentheses yields the origin address and the quoted
                        // name, so the inlined DIE takes its origin's name.
                        string abstractOrg = Util.GetMatchStr(dieAbsolutePath, debugInfoDieLine).First();
                        die.AbstractOrigin = Util.HexToUInt32(Util.GetMatchStr(constStr, abstractOrg).First());
                        die.Name = Util.GetMatchStr(new Regex("\"(.+)\"$"), abstractOrg).First();
                        die.IsInlinedFunction = true;
                    }
                    else if ("call_file" == key)
                    {
                        // Backslashes are doubled before the lookup, just like decl_file and the
                        // compile unit path.
                        die.CallFile = Util.GetMatchStr(quote, value).First();
                        die.CallFile = die.CallFile.Replace(@"\",@"\\");
                        die.CallFileId = Util.GetFileId(die.CallFile);

                        if (die.CallFileId == Constants.InvalidFileId)
                        {
                            ErrorInfo.GetInstance().AddError(ErrorType.OpenFileFailed, "Debug file not found", die.CallFile, 0);
                        }
                    }
                    else if ("call_line" == key)
                    {
                        die.CallLine = Convert.ToUInt32(value);
                    }
                    else if ("GNU_call_site_target" == key)
                    {
                        // Unlike frame_base, the register text always goes through the numeric
                        // mapping and is never parsed as an enum name.
                        Regex framebaseReg = new Regex(@"DW_OP_reg\d+ (.+)");
                        die.CallSiteTarget
                            = Util.ToExRegister(Util.ToExRegisterNum(Util.GetMatchStr(framebaseReg, value).First()));
                    }
                }
            }
        }

        /// <summary>
        /// The indent is the whitespace after the address colon; three characters give (3 - 1) / 2
        /// = 1 and five give 2, and integer division drops a leftover character.
        /// </summary>
        protected int CalcNestLevel(string indent)
        {
            return (indent.Length - 1) / 2;
        }

        /// <summary>
        /// The text after DW_TAG_ must be an exact DIETag member name; any other tag throws
        /// ArgumentException and stops the parse.
        /// </summary>
        protected DIETag ToDieTag(string tagStr)
        {
            return (DIETag)Enum.Parse(typeof(DIETag), tagStr);
        }

        /// <summary>
        /// Processes the line tables in order. Each debug_line[offset] header selects the compile
        /// directory of the unit whose StatementList equals that offset, and First() throws if
        /// there is none. Directory and file-name lines fill per-table dictionaries, and every row
        /// becomes a DebugLineElement, grouped by file id in the result.
        /// </summary>
        protected DebugLineTable ParseDebugLine(DebugInfoTable debugInfoTable, List<string> debugLineLines)
        {
            DebugLineTable debugLineTable = new DebugLineTable();

            Regex dlLine = new Regex(@"debug_line\[(0x[0-9a-fA-F]+)\]");
            Regex dIDirLine = new Regex(@"include_directories\[\s+(\d+)\] = ""(.+)""$");
            Regex fileNameLine = new Regex(@"file_names\[\s+(\d+)\]:");
            Regex fileSubNameLine = new Regex(@"^\s+name: ""(.+)""$");
            Regex dirIndexLine = new Regex(@"dir_index: (\d+)");
            // Captures address, line, column and file index, skips two numeric columns, and keeps
            // the rest of the line as space-separated flag words.
            Regex addressLine = new Regex(@"(0x[a-f0-9]+)\s+(\d+)\s+(\d+)\s+(\d+)\s+\d+\s+\d+\s*(.*)$");

            bool startDL = false;
            Dictionary<int, string> includeDirs = new Dictionary<int, string>();
            int fileNameKey = 0;
            Dictionary<int, string> fileNames = new Dictionary<int, string>();

            DebugLineElement prevElem = null;

            string compDir = null;

            // From the first row at address 0 in a sequence until its end_sequence row, rows are
            // flagged; a sequence that starts elsewhere is not flagged.
            bool gcRangeStart = true;
            bool gcAddrStart = false;

            foreach (string line in debugLineLines)
            {
                if (dlLine.IsMatch(line))
                {
                    string address = Util.GetMatchStr(dlLine, line).First();
                    UInt32 statementList = Convert.ToUInt32(address, 16);

                    compDir = debugInfoTable.Where(info => info.Tag == DIETag.compile_unit)
                                            .Where(info => (info.StatementList == statementList))
                                            .First().CompDir;
                }
                else if (dIDirLine.IsMatch(line))
                {
                    List<string> dirInfo = Util.GetMatchStr(dIDirLine, line);
                    int key = Convert.ToInt32(dirInfo[0]);
                    includeDirs[key] = dirInfo[1];
                }
                else if (fileNameLine.IsMatch(line))
                {
                    // Sets which file entry the following name and dir_index lines apply to.
                    fileNameKey = Convert.ToInt32(Util.GetMatchStr(fileNameLine, line).First());
                }
                else if (fileSubNameLine.IsMatch(line))
                {
                    string value = Util.GetMatchStr(fileSubNameLine, line).First();
                    fileNames[fileNameKey] = value;
                }
                else if (dirIndexLine.IsMatch(line))
                {
                    // The name line must come before its dir_index line, since
                    // fileNames[fileNameKey] is read here; an unknown directory index leaves the
                    // name unchanged.
                    int dirIndex = Convert.ToInt32(Util.GetMatchStr(dirIndexLine, line).First(), 10);
                    if (includeDirs.ContainsKey(dirIndex))
                    {
                        fileNames[fileNameKey] = Path.Combine(includeDirs[dirIndex], fileNames[fileNameKey]);
                    }
                }
                else if (addressLine.IsMatch(line))
                {
                    startDL = true;
                    List<string> values = Util.GetMatchStr(addressLine, line);
                    DebugLineElement elem = new DebugLineElement();

                    elem.Address = Convert.ToUInt32(values[0], 16);
                    elem.Line = Convert.ToUInt32(values[1]);
                    elem.Column = Convert.ToUInt32(values[2]);
                    int index = Convert.ToInt32(values[3]);
                    // A row that refers to an undeclared file index throws KeyNotFoundException.
                    elem.RelativePath = fileNames[index];
                    // The relative path is resolved against compDir as a base Uri; the trailing
                    // separator added in ParseDebugInfo keeps the last directory from being
                    // dropped, and a rooted name replaces the base entirely.
                    Uri result = new Uri(new Uri(compDir), elem.RelativePath);
                    elem.AbsolutePath = result.LocalPath.Replace(@"\", @"\\");
                    elem.RelativePath = fileNames[index].Replace(@"\", @"\\");

                    if (gcRangeStart && elem.Address == 0x00)
                    {
                        gcAddrStart = true;
                        gcRangeStart = false;
                    }

                    elem.IsGcTarget = gcAddrStart;
                    // Rows whose file cannot be found are still stored, under the invalid file id.
                    ulong fileId = Util.GetFileId(elem.AbsolutePath);
                    if (fileId == Constants.InvalidFileId)
                    {
                        ErrorInfo.GetInstance().AddError(ErrorType.OpenFileFailed, "Debug file not found", elem.AbsolutePath, 0);
                    }
                    // Each flag word must name a DebugLineFlag member and is ORed in; an unknown
                    // word throws.
                    foreach (string flag in values[4].Split(' '))
                    {
                        if (!string.IsNullOrEmpty(flag))
                        {
                            elem.Flag |= (DebugLineFlag)Enum.Parse(typeof(DebugLineFlag), flag);
                        }
                    }

                    if (!debugLineTable.ContainsKey(fileId))
                    {
                        debugLineTable[fileId] = new DebugLine();
                    }

                    // A row repeating the previous row's address, path and line only adds its
                    // flags to that row and is not stored. Other rows are linked into one doubly
                    // linked chain that is never cut, so it runs across sequences, files and
                    // tables.
                    if (prevElem != null)
                    {
                        if (prevElem.Address != elem.Address || prevElem.AbsolutePath != elem.AbsolutePath || prevElem.Line != elem.Line)
                        {
                            debugLineTable[fileId].Add(elem);
                            elem.PrevLine = prevElem;
                            prevElem.NextLine = elem;
                            prevElem = elem;
                        }
                        else
                        {
                            prevElem.Flag |= elem.Flag;
                        }
                    }
                    else
                    {
                        debugLineTable[fileId].Add(elem);
                        prevElem = elem;
                    }

                    // The end_sequence row keeps the flag it was given, and the next sequence
                    // again looks for a row at address 0.
                    if (DebugLineFlag.end_sequence == (elem.Flag & DebugLineFlag.end_sequence))
                    {
                        gcAddrStart = false;
                        gcRangeStart = true;
                    }
                }
                else
                {
                    // The first other line after a block of rows clears the directory and file
                    // dictionaries, so the next table's indices start empty, while compDir stays
                    // until the next header.
                    if (startDL == true)
                    {
                        startDL = false;
                        includeDirs = new Dictionary<int, string>();
                        fileNameKey = 0;
                        fileNames = new Dictionary<int, string>();
                    }
                }
            }

            return debugLineTable;
        }

        /// <summary>
        /// Each "pc=lo...hi" line opens a new element, and the CFA lines after it fill that
        /// element; such a line before any pc= line throws NullReferenceException. AdvanceLoc and
        /// CfaOffset keep only the last value seen, while register offsets accumulate.
        /// </summary>
        protected DebugFrameTable ParseDebugFrame(List<string> debugFrameLines)
        {
            DebugFrameTable debugFrameTable = new DebugFrameTable();

            // Both bounds are hex without a 0x prefix; for example "pc=00001000...00001040" gives
            // LowPc 0x1000 and HighPc 0x1040.
            Regex address = new Regex(@"pc=([a-f0-9]+)\.\.\.([a-f0-9]+)$");
            Regex advanceLoc = new Regex(@"DW_CFA_advance_loc: (\d+)$");
            Regex defCFAOffset = new Regex(@"DW_CFA_def_cfa_offset: (.+)$");
            // The split falls at the whitespace before the last token; for example "DW_CFA_offset:
            // r1 -8" gives Register "r1" and Offset -8.
            Regex register = new Regex(@"DW_CFA_offset: (.+)\s+(.+)$");

            DebugFrameElement frameElem = null;
            foreach (string debugFrameLine in debugFrameLines)
            {
                if (address.IsMatch(debugFrameLine))
                {
                    frameElem = new DebugFrameElement();
                    debugFrameTable.Add(frameElem);
                    List<string> addresses = Util.GetMatchStr(address, debugFrameLine);
                    frameElem.LowPc = Convert.ToUInt32(addresses[0], 16);
                    frameElem.HighPc = Convert.ToUInt32(addresses[1], 16);
                }
                else if (advanceLoc.IsMatch(debugFrameLine))
                {
                    frameElem.AdvanceLoc = Convert.ToUInt32(Util.GetMatchStr(advanceLoc, debugFrameLine).First());
                }
                else if (defCFAOffset.IsMatch(debugFrameLine))
                {
                    frameElem.CfaOffset = Convert.ToInt32(Util.GetMatchStr(defCFAOffset, debugFrameLine).First());
                }
                else if (register.IsMatch(debugFrameLine))
                {
                    List<string> registers = Util.GetMatchStr(register, debugFrameLine);
                    // Assigning fields to an unassigned local requires a value type, so a copy of
                    // regOffset is added to the list.
                    DebugFrameRegisterOffset regOffset;
                    regOffset.Register = registers[0];
                    regOffset.Offset = Convert.ToInt32(registers[1]);
                    frameElem.RegOffsetList.Add(regOffset);
                }
            }

            return debugFrameTable;
        }

        /// <summary>
        /// Start tests run before end tests, so a header line both closes the previous section and
        /// lands in the section it opens; for example ".debug_frame contents:" clears diStart, sets
        /// dfStart and goes into the frame lines. If several flags are on, info wins over frame and
        /// frame over line. Without a .debug_frame header, every line after .debug_info stays in
        /// the info lines, and lines after .debug_str are dropped.
        /// </summary>
        protected void SplitDebugInfo(
            List<string> dumpOutput,
            out List<string> debugInfoLines,
            out List<string> debugFrameLines,
            out List<string> debugLineLines)
        {
            debugInfoLines = new List<string>();
            debugFrameLines = new List<string>();
            debugLineLines = new List<string>();

            Regex debugInfoStart = new Regex(@"^\.debug_info contents:$");
            Regex debugInfoEnd = new Regex(@"^\.debug_frame contents:$");
            Regex debugFrameStart = new Regex(@"^\.debug_frame contents:$");
            Regex debugFrameEnd = new Regex(@"^\.debug_line contents:$");
            Regex debugLineStart = new Regex(@"\.debug_line contents:$");
            Regex debugLineEnd = new Regex(@"^\.debug_str contents:$");

            bool diStart = false;
            bool dfStart = false;
            bool dlStart = false;

            foreach (string line in dumpOutput)
            {
                if (debugInfoStart.IsMatch(line))
                {
                    diStart = true;
                }
                else if (debugFrameStart.IsMatch(line))
                {
                    dfStart = true;
                }
                else if (debugLineStart.IsMatch(line))
                {
                    dlStart = true;
                }
                if (debugInfoEnd.IsMatch(line))
                {
                    diStart = false;
                }
                else if (debugFrameEnd.IsMatch(line))
                {
                    dfStart = false;
                }
                else if (debugLineEnd.IsMatch(line))
                {
                    dlStart = false;
                }

                if (diStart)
                {
                    debugInfoLines.Add(line);
                }
                else if (dfStart)
                {
                    debugFrameLines.Add(line);
                }
                else if (dlStart)
                {
                    debugLineLines.Add(line);
                }
            }
        }

        /// <summary>
        /// Returns null when the tool exits with a non-zero code. ParseDebugInfo must run before
        /// ParseDebugLine, which needs its compile units, and before the getters, whose
        /// dictionaries it fills.
        /// </summary>
        public DebugInfo RetrieveDebugInfo(string elfPath)
        {
            string dwarfdumpPath = Util.GetDwarfdumpPath();
            List<string> output = null;
            // The ELF path is quoted so that paths with spaces reach the tool as a single
            // argument.
            string arg = $"{Util.QuotePath(elfPath)} -all";
            int ret = Util.StartProcessAndGetStdout(dwarfdumpPath, arg, out output);
            
            if (ret != 0)
            {
                return null;
            }

            List<string> debugInfoLines = null;
            List<string> debugFrameLines = null;
            List<string> debugLineLines = null;
            SplitDebugInfo(output, out debugInfoLines, out debugFrameLines, out debugLineLines);

            DebugInfoTable debugInfoTable = ParseDebugInfo(debugInfoLines);
            DebugFrameTable debugFrameTable = ParseDebugFrame(debugFrameLines);
            DebugLineTable debugLineTable = ParseDebugLine(debugInfoTable, debugLineLines);

            return new DebugInfo(debugInfoTable,
                                 debugFrameTable,
                                 debugLineTable,
                                 GetDieAddressTable(),
                                 GetFunctionAddressTable(),
                                 GetInlineFunctionAddressTable());
        }
    }
}
