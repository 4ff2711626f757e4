/*
 * Builds lookup views over parsed debug information and answers debugger queries from them. The
 * constructor stores the caller's tables and runs ComplementDebugInfo once. That pass links DIE
 * type and abstract-origin references and drops GC-target rows from each file's line table. It
 * then inserts pseudo rows at inlined call lines that have none, names line rows and frame
 * entries, and copies names and types from abstract origins onto inlined instances. Public methods
 * then map a program counter, a file and line, or a function name to line rows, function DIEs,
 * frames and variable DIEs. Several views are computed on first request and kept in fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.IO;

namespace Branoria.sylatia
{
    /// <summary>
    /// The analyzer edits the DIEs and line rows reachable from the DebugInfo it is given, and
    /// keeps the three address dictionaries by reference, so the caller and the analyzer see the
    /// same objects.
    /// </summary>
    public class DebugInfoAnalyzer
    {
        private DebugInfo _debugInfo;
        /// <summary>
        /// These five fields hold deferred LINQ queries created on first use; enumerating one
        /// re-runs its filter over the flattened DIE list.
        /// </summary>
        private IEnumerable<DebugInfoDIE> _compileUnits;
        private IEnumerable<DebugInfoDIE> _flattenDies;
        private IEnumerable<DebugInfoDIE> _funcDies;
        private IEnumerable<DebugInfoDIE> _allVariableDies;
        private IEnumerable<DebugInfoDIE> _globalVariableDies;
        /// <summary>
        /// Per-file results of GetBreakableDebugLines and GetNonBreakableDebugLines, filled on the
        /// first request for a file id and returned unchanged afterwards.
        /// </summary>
        private Dictionary<ulong, IEnumerable<DebugLineElement>> _breakableLineTable;
        private Dictionary<ulong, IEnumerable<DebugLineElement>> _nonBreakableLineTable;
        /// <summary>
        /// Per-address cache for GetDebugLineElements(uint); each stored value is a deferred query
        /// over the breakable address table.
        /// </summary>
        private Dictionary<uint, IEnumerable<DebugLineElement>> _debugLineElementsPerAddress;
        /// <summary>
        /// Per-function cache for GetDebugLineElements(string): function name, then address, then
        /// the rows at that address.
        /// </summary>
        private Dictionary<string, Dictionary<uint, IEnumerable<DebugLineElement>>> _debugLineElementsPerFunc;
        /// <summary>
        /// Null until GetAllBreakableAddress or GetNonBreakableAddress first runs; once built,
        /// later changes to the line tables are not reflected.
        /// </summary>
        private Dictionary<uint, IEnumerable<DebugLineElement>> _breakableAddressTableAll;
        private Dictionary<uint, IEnumerable<DebugLineElement>> _nonBreakableAddressTableAll;
        /// <summary>
        /// Consulted first when resolving a DIE's TypeAddress; a linear search of the flattened
        /// DIEs is the fallback.
        /// </summary>
        private Dictionary<uint, DebugInfoDIE> _dieAddressTable;
        private Dictionary<uint, string> _functionAddressTable;
        /// <summary>
        /// Read by GetFuncName only when inline functions are not excluded, and before
        /// _functionAddressTable.
        /// </summary>
        private Dictionary<uint, string> _inlineFunctionAddressTable;
        /// <summary>
        /// Filled during ComplementDebugInfo for prologue_end rows inside inlined functions;
        /// GetFuncName checks it before any other source, even when inline functions are excluded.
        /// </summary>
        private Dictionary<uint, string> _specialAddressReplaceTable;

        public DebugInfoAnalyzer(DebugInfo info,
                                 Dictionary<uint, DebugInfoDIE> dieAddressTable,
                                 Dictionary<uint, string> functionAddressTable,
                                 Dictionary<uint, string> inlineFunctionAddressTable)
        {
            // The four caches start empty, while the two address tables stay null so their getters
            // know to build them.
            _breakableLineTable = new Dictionary<ulong, IEnumerable<DebugLineElement>>();
            _nonBreakableLineTable = new Dictionary<ulong, IEnumerable<DebugLineElement>>();
            _debugLineElementsPerAddress = new Dictionary<uint, IEnumerable<DebugLineElement>>();
            _debugLineElementsPerFunc = new Dictionary<string, Dictionary<uint, IEnumerable<DebugLineElement>>>();

            _dieAddressTable = dieAddressTable;
            _functionAddressTable = functionAddressTable;
            _inlineFunctionAddressTable = inlineFunctionAddressTable;
            _specialAddressReplaceTable = new Dictionary<uint, string>();

            _debugInfo = info;
            // ComplementDebugInfo runs last because it reads the address tables through
            // GetFuncName and GetFuncInfoDie.
            ComplementDebugInfo();
        }

        /// <summary>
        /// The stages depend on their order. DIE links come first because GetFuncInfoDie reads
        /// AbstractOriginDIE. GC-target rows go before pseudo rows are placed, so the search for a
        /// preceding row never picks a removed one. Naming follows insertion, so pseudo rows get
        /// names. The prologue_end pass reads the previous row's FuncName, so it comes after
        /// naming.
        /// </summary>
        protected void ComplementDebugInfo()
        {
            // This first call caches the flattened, address-sorted DIE list that every later stage
            // and query reuses.
            IEnumerable<DebugInfoDIE> dies = FlattenDies();

            // アドレス読み替え用の建値
            Dictionary<ulong/*fileId*/, Dictionary<uint/*callLine*/, List<uint>/*addr*/>> inliningLineToAddressMap = new Dictionary<ulong, Dictionary<uint, List<uint>>>();

            // DIEの更新処理
            foreach (var die in dies)
            {
                // A TypeAddress of zero means no type reference. Otherwise First throws if no
                // flattened DIE has that address, which stops construction.
                if (die.TypeAddress != 0x00)
                {
                    if (_dieAddressTable.ContainsKey(die.TypeAddress))
                    {
                        die.TypeDIE = _dieAddressTable[die.TypeAddress];
                    }
                    else
                    {
                        die.TypeDIE = dies.First(d => d.Address == die.TypeAddress);
                    }
                }

                if (die.AbstractOrigin != 0x00)
                {
                    // Resolved only from the flattened list; First throws when the referenced
                    // address is absent.
                    die.AbstractOriginDIE = dies.First(d => d.Address == die.AbstractOrigin);
                }

                if (die.Tag == DIETag.pointer_type)
                {
                    // Pointer types take the fixed pointer size whatever size the DIE recorded.
                    die.Size = Constants.PointerSize;
                }

                // インライン関数へのアドレス変換用
                if (die.IsInlinedFunction && die.CallFile != null)
                {
                    ulong callFileId = die.CallFileId;
                    uint callLine = die.CallLine;
                    // The instance's earliest range by LowPc gives its start; an instance with no
                    // ranges contributes nothing.
                    DebugInfoLocationRange firstRange = die.Location.LocationRangeList.OrderBy(range => range.LowPc).FirstOrDefault();
                    if (firstRange != null)
                    {
                        // Branchインライン化前のbranchスタブ先頭アドレス
                        uint pseudoDebugLineAddress = firstRange.LowPc;

                        if (!inliningLineToAddressMap.ContainsKey(callFileId))
                        {
                            inliningLineToAddressMap[callFileId] = new Dictionary<uint, List<uint>>();
                        }
                        if (!inliningLineToAddressMap[callFileId].ContainsKey(callLine))
                        {
                            inliningLineToAddressMap[callFileId][callLine] = new List<uint>();
                        }

                        inliningLineToAddressMap[callFileId][callLine].Add(pseudoDebugLineAddress);        // file_noとlineから引くためのテーブル作成
                    }
                }
            }


            // DebugInfo.DebugLineTableの更新・補完
            Dictionary<ulong, DebugLine> gcTargetDebugLines = new Dictionary<ulong, DebugLine>();
            // The first pass only unlinks GC-target rows from their neighbours and collects them
            // by file id; a row with neither neighbour is collected without relinking.
            foreach (var record in _debugInfo.DebugLineTable)
            {
                foreach (var debugLine in record.Value)
                {
                    if (debugLine.IsGcTarget)
                    {
                        // line_table全体から、GCによるアドレス最適化の対象となったアドレスを削除
                        if ((debugLine.PrevLine == null) && (debugLine.NextLine != null))
                        {
                            // Firstだった要素を削除
                            debugLine.NextLine.PrevLine = null;
                        }
                        else if ((debugLine.PrevLine != null) && (debugLine.NextLine == null))
                        {
                            // Lastだった要素を削除
                            debugLine.PrevLine.NextLine = null;
                        }
                        else if ((debugLine.PrevLine != null) && (debugLine.NextLine != null))
                        {
                            // 中間要素を削除
                            debugLine.PrevLine.NextLine = debugLine.NextLine;
                            debugLine.NextLine.PrevLine = debugLine.PrevLine;
                        }
                        if (!gcTargetDebugLines.ContainsKey(record.Key))
                        {
                            gcTargetDebugLines[record.Key] = new DebugLine();
                        }
                        // gc対象アドレスを別領域にいったん退避
                        gcTargetDebugLines[record.Key].Add(debugLine);
                    }

                     
                }
            }

            // 相互に参照領域持ってるもんだからUpdate 二回に分ける 
            foreach (var gcTargetDebugLinesCollection in gcTargetDebugLines)
            {
                // Removal happens in this second pass so that no file's row collection is changed
                // while the loop above is still enumerating it.
                foreach (var gcTargetDebugLine in gcTargetDebugLinesCollection.Value)
                {
                    _debugInfo.DebugLineTable[gcTargetDebugLinesCollection.Key].Remove(gcTargetDebugLine);
                }
            }

            // アドレス読み替え用にpseudoアドレスを補完
            foreach (var fileId in inliningLineToAddressMap.Keys)
            {
                // Call sites in files without a line table are skipped.
                if (_debugInfo.DebugLineTable.ContainsKey(fileId))
                {
                    foreach (var callLine in inliningLineToAddressMap[fileId].Keys)
                    {
                        // A pseudo row is added only when the file has no row at all for the call
                        // line.
                        IEnumerable<DebugLineElement> fileLineInfo = _debugInfo.DebugLineTable[fileId].Where(line => line.Line == callLine);
                        if ((fileLineInfo == null) || (fileLineInfo.Count() == 0))
                        {
                            // インライン展開先の（＝存在するはずのアドレス）を発見。そのアドレス取得
                            uint pseudoDebugLineAddress = inliningLineToAddressMap[fileId][callLine].OrderBy(addr => addr).First();
                            // 前のアドレスを取得
                            DebugLineElement prevline = _debugInfo.DebugLineTable[fileId].Where(line => line.Address < pseudoDebugLineAddress).OrderBy(line => line.Address).LastOrDefault();
                            if (prevline != null)
                            {
                                // そのアドレスの次のを取得
                                DebugLineElement nextline = prevline.NextLine;
                                // The new row goes directly after the predecessor in list order;
                                // when the predecessor is the final entry, nothing is inserted.
                                int startline_index = _debugInfo.DebugLineTable[fileId].IndexOf(prevline) + 1;
                                if (_debugInfo.DebugLineTable[fileId].Count > startline_index)
                                {
                                    // excludeInline makes this find the out-of-line function whose
                                    // range covers the stub address.
                                    DebugInfoDIE inlinedFunctionInfoDie = GetFuncInfoDie(pseudoDebugLineAddress, true);

                                    // インライン展開先の関数アドレス
                                    // 置かれたスタブの先頭 > 関数先頭  ではスタブで上書きしちゃった方が良い。
                                    //        < または　== なら書き込まない。
                                    if (inlinedFunctionInfoDie != null)
                                    {
                                        uint func_start_addr = inlinedFunctionInfoDie.Location.LocationRangeList.First().LowPc;
                                        // When the stub start is not past the start of that
                                        // function's first range, this call line is skipped and
                                        // the loop moves to the next one.
                                        if (pseudoDebugLineAddress <= func_start_addr) continue;
                                    }

                                    // 前と次の間に、インライン展開先アドレスとデバッグ情報を作成
                                    DebugLineElement pseudoDebugLineElement = new DebugLineElement()
                                    {
                                        AbsolutePath = prevline.AbsolutePath,
                                        Address = pseudoDebugLineAddress - 2,  //問題が生じないギリギリのアドレスを登録。問題があれば、PCToBreakableAddressで処理するべき。
                                        Column = 0,
                                        Flag = DebugLineFlag.is_stmt,
                                        Line = callLine,
                                        PrevLine = prevline,
                                        NextLine = nextline,
                                        RelativePath = prevline.RelativePath,
                                    };

                                    // pseudoアドレスを、前の記述と、次の記述の間に挿入
                                    nextline.PrevLine = pseudoDebugLineElement;
                                    // List position rather than address order decides where the
                                    // row sits, which is why the insertion index comes from the
                                    // predecessor.
                                    _debugInfo.DebugLineTable[fileId].Insert(startline_index, pseudoDebugLineElement);
                                }
                            }
                        }
                    }
                }
            }

            // debug_line更新
            foreach (var lines in _debugInfo.DebugLineTable.Values)
            {
                // debuglineから、funcを振る
                foreach (var element in lines)
                {
                    // Ordinary rows are named from their own address through GetFuncName, with
                    // inline tables allowed.
                    if ((element.Flag & DebugLineFlag.end_sequence) == 0)
                    {
                        element.FuncName = GetFuncName(element.Address);
                    }
                    else
                    {
                        // The query is restricted to functions that have a range list because the
                        // lambda below dereferences it.
                        IEnumerable<DebugInfoDIE> query = FuncDies().Where(func => func.Location.LocationRangeList != null);
                        // End-of-sequence rows are matched by a range whose HighPc equals the row
                        // address. For example, a row at 0x1080 takes the name of a function with
                        // range 0x1000–0x1080. First throws when no range ends there.
                        DebugInfoDIE funcInfo = query.First(func => func.Location.LocationRangeList.Any(range => range.HighPc == element.Address));
                        element.FuncName = funcInfo.Name;
                    }
                }
            }

            // インライン関数内のprologue_endには、直前の行の情報をセットする
            foreach (var lines in _debugInfo.DebugLineTable.Values)
            {
                foreach (var element in lines)
                {
                    // A prologue_end row inside any inlined instance copies the preceding row's
                    // file, column, line and function name.
                    if ((element.Flag & DebugLineFlag.prologue_end) != 0)
                    {
                        if (FuncDies().Where(f => f.Location.IsInRange(element.Address)).FirstOrDefault(f => f.IsInlinedFunction) != null)
                        {
                            DebugLineElement prevElement = element.PrevLine;
                            if (prevElement != null)
                            {
                                element.AbsolutePath = prevElement.AbsolutePath;
                                element.Column = prevElement.Column;
                                element.FuncName = prevElement.FuncName;        // 関数名は異なる可能性あり
                                element.Line = prevElement.Line;
                                element.RelativePath = prevElement.RelativePath;

                                // 関数先頭アドレスを登録。関数名取得で優先的に使用する
                                _specialAddressReplaceTable[element.Address] = element.FuncName;
                            }
                        }
                    }
                }
            }


            // DebugInfo.FrameのFuncName更新
            foreach (var debugFrame in _debugInfo.DebugFrameTable)
            {
                // Frames are named with inline tables skipped, so a frame's start resolves to an
                // out-of-line function unless the special table holds that address.
                debugFrame.FuncName = GetFuncName(debugFrame.LowPc, true);
            }

            // DebugInfo（DIE）の更新
            foreach (var inlineFuncDie in FuncDies().Where(f => f.IsInlineFunctionDefinition))
            {
                // Matching relies on AbstractOriginDIE having been set in the first loop.
                IEnumerable<DebugInfoDIE> instances = FuncDies().Where(f => f.AbstractOriginDIE == inlineFuncDie);
                inlineFuncDie.Location.LocationRangeList = new DebugInfoLocationRangeList();
                foreach (var instance in instances)
                {
                    inlineFuncDie.Location.LocationRangeList.AddRange(instance.Location.LocationRangeList);
                }
            }

            // Only inlined_subroutine and formal_parameter DIEs are filled from their origin;
            // parameters also take the origin's type. Other inlined tags are left unchanged.
            foreach (DebugInfoDIE inlineDie in FlattenDies().Where(die => die.IsInlinedFunction))
            {
                DebugInfoDIE refering = inlineDie.AbstractOriginDIE;
                if (inlineDie.Tag == DIETag.inlined_subroutine)
                {
                    inlineDie.Name = refering.Name;
                    inlineDie.AbsolutePath = refering.AbsolutePath;
                    inlineDie.RelativePath = refering.RelativePath;
                    inlineDie.FileId = refering.FileId;
                }
                else if (inlineDie.Tag == DIETag.formal_parameter)
                {
                    inlineDie.Name = refering.Name;
                    inlineDie.AbsolutePath = refering.AbsolutePath;
                    inlineDie.RelativePath = refering.RelativePath;
                    inlineDie.FileId = refering.FileId;
                    inlineDie.TypeAddress = refering.TypeAddress;
                    inlineDie.TypeName = refering.TypeName;
                    inlineDie.TypeDIE = refering.TypeDIE;
                }
            }
        }

        /// <summary>
        /// The breakable table is checked before the non-breakable one, and null means the address
        /// has no row in either. Both tables are built on their first use here.
        /// </summary>
        public IEnumerable<DebugLineElement> PcToDeubgLines(uint pc)
        {
            if (GetAllBreakableAddress().ContainsKey(pc))
            {
                return GetAllBreakableAddress()[pc];
            }
            else if (GetNonBreakableAddress().ContainsKey(pc))
            {
                return GetNonBreakableAddress()[pc];
            }
            else
            {
                return null;
            }
        }

        // GCによるアドレス最適化で、消えてるアドレスの場合の代替数値アドレスの取得。
        // できるだけ近い領域のアドレスを代理で取得するコード。
        public IEnumerable<DebugLineElement> FindNearestDebugLines(uint pc)
        {
            // Walks the ascending keys and stops at the first key above pc, then steps back one.
            // With keys 0x100, 0x120 and 0x140 and pc 0x125, the loop stops at 0x140 and returns
            // the rows at 0x120. For pc 0x0F0 the index becomes -1, so null comes back.
            IOrderedEnumerable<KeyValuePair<uint, IEnumerable<DebugLineElement>>> addresses = GetAllBreakableAddress().OrderBy(kvp => kvp.Key);
            int i = 0;
            for (i = 0; i < addresses.Count(); i++)
            {
                if (pc < addresses.ElementAt(i).Key)
                {
                    i--;
                    break;
                }
            }
            // When no key exceeds pc the loop ends with i equal to the count, so an address at or
            // beyond the greatest key also yields null.
            if (i < 0 || i == addresses.Count() || i == (addresses.Count() - 1))
            {
                // 範囲外または末尾。NULLで返す
                return null;
            }
            else
            {
                // それ以外。もっとも近い場所の値を返す
                return addresses.ElementAt(i).Value;
            }
        }


        /// <summary>
        /// ブレークポイント不可能なデバッグ情報を取得する。
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <param name="lineNum">行番号</param>
        /// <returns>ブレークポイント不可能なデバッグ情報</returns>
        public IEnumerable<DebugLineElement> FileLineToNonBreakableDebugLines(string fileName, uint lineNum)
        {
            // A zero or unknown file id falls back to comparing bare file names case-insensitively
            // across every file's rows. For example, "C:\src\main.c" matches a request for
            // "MAIN.C".
            ulong fileId = Util.GetFileId(fileName);

            if (!fileId.Equals(0) && _debugInfo.DebugLineTable.ContainsKey(fileId))
            {
                // Non-breakable rows are those whose is_stmt flag is clear.
                return _debugInfo.DebugLineTable[fileId].Where(
                    line => line.Line == lineNum).Where(
                    line => (line.Flag & DebugLineFlag.is_stmt) == 0);
            }
            else
            {
                IEnumerable<DebugLineElement> debugLines = _debugInfo.DebugLineTable.Values.SelectMany(
                    lines => lines.Where(
                        line => Path.GetFileName(line.AbsolutePath).ToLower() == Path.GetFileName(fileName).ToLower()));

                if (debugLines != null)
                {
                    return debugLines.Where(
                        line => line.Line == lineNum).Where(
                        line => (line.Flag & DebugLineFlag.is_stmt) == 0);
                }
            }

            return null;
        }

        /// <summary>
        /// ブレークポイント可能なデバッグ情報を取得する。
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <param name="lineNum">行番号</param>
        /// <returns>ブレークポイント可能なデバッグ情報</returns>
        public IEnumerable<DebugLineElement> FileLineToBreakableDebugLines(string fileName, uint lineNum)
        {
            // Lookup follows the same two routes as the non-breakable variant, but keeps only rows
            // with is_stmt set and end_sequence clear.
            ulong fileId = Util.GetFileId(fileName);

            if (!fileId.Equals(0) && _debugInfo.DebugLineTable.ContainsKey(fileId))
            {
                return _debugInfo.DebugLineTable[fileId].Where(
                    line => line.Line == lineNum).Where(
                    line => (line.Flag & DebugLineFlag.is_stmt) != 0).Where(
                    line => (line.Flag & DebugLineFlag.end_sequence) == 0);
            }
            else
            {
                IEnumerable<DebugLineElement> debugLines = _debugInfo.DebugLineTable.Values.SelectMany(
                     lines => lines.Where(
                         line => Path.GetFileName(line.AbsolutePath).ToLower() == Path.GetFileName(fileName).ToLower()));

                if (debugLines != null)
                {
                    return debugLines.Where(
                        line => line.Line == lineNum).Where(
                        line => (line.Flag & DebugLineFlag.is_stmt) != 0).Where(
                        line => (line.Flag & DebugLineFlag.end_sequence) == 0);
                }
            }

            return null;
        }

        public IEnumerable<DebugInfoDIE> FileToFuncDies(ulong fileId)
        {
            // Both subprogram and inlined_subroutine DIEs whose FileId equals the argument are
            // returned.
            return FuncDies().Where(f => f.FileId == fileId);
        }

        public DebugFrameElement GetDebugFrame(uint pc, string funcName)
        {
            // The frame must carry this function name and have LowPc <= pc < HighPc.
            // SingleOrDefault returns null for no match and throws if two frames match.
            return _debugInfo.DebugFrameTable.Where(debugFrame => debugFrame.FuncName == funcName).Where(debugFrame => (debugFrame.LowPc <= pc) && (pc < debugFrame.HighPc)).SingleOrDefault();
        }

        public IEnumerable<DebugInfoDIE> GetAllVariableDies()
        {
            if (_allVariableDies == null)
            {
                // Variables are collected at every nesting depth, and artificial ones are
                // excluded.
                _allVariableDies = FlattenDies().Where(die => (die.Tag == DIETag.variable) && !die.Artificial);
            }
            return _allVariableDies;
        }

        public IEnumerable<DebugInfoDIE> GetConstantDies()
        {
            // Enumerators are the children of enumeration_type DIEs that sit directly under a
            // compile unit.
            return GetCompileUnit().SelectMany(cu => cu.DIES).Where(die => die.Tag == DIETag.enumeration_type).SelectMany(eType => eType.DIES);
        }

        public IEnumerable<DebugInfoDIE> GetGlobalVariableDies()
        {
            if (_globalVariableDies == null)
            {
                // Only direct children of compile units that have a location list count as
                // globals; DebugInfoDieComparer decides which duplicates are removed.
                _globalVariableDies = GetCompileUnit().SelectMany(cu => cu.DIES).Where(die => (die.Tag == DIETag.variable) && !die.Artificial && (die.Location.LocationRangeList != null)).Distinct(new DebugInfoDieComparer());
            }
            return _globalVariableDies;
        }

        public IEnumerable<DebugInfoDIE> GetParameterDies(uint pc, string funcName)
        {
            // GetFuncInfoDie returns null when no function covers pc, and an empty sequence is
            // returned then.
            return GetFuncInfoDie(pc, funcName)?.DIES.Where(die => die.Tag == DIETag.formal_parameter) ?? Enumerable.Empty<DebugInfoDIE>();
        }

        public IEnumerable<DebugInfoDIE> GetLocalVariableDies(uint pc, string funcName)
        {
            DebugInfoDIE funcInfo = GetFuncInfoDie(pc, funcName);
            if (funcInfo == null) { return Enumerable.Empty<DebugInfoDIE>(); }
            // This part holds the variables declared directly in the function.
            IEnumerable<DebugInfoDIE> variableDIEs = funcInfo.DIES.Where(die => (die.Tag == DIETag.variable) && !die.Artificial);

            // lexical_block（括弧内）の変数もピックアップし、関数直下の変数と合わせて返す
            //
            //　variable
            //　lexical_block.children.variable
            //
            // lexical_blockはNameを持たないのが特徴
            return funcInfo.DIES.Where(die => die.Tag == DIETag.lexical_block).SelectMany(die => die.DIES).Where(die => (die.Tag == DIETag.variable) && !die.Artificial).Concat(variableDIEs).Where(die => die.Name != null);
        }

        public DebugInfoDIE GetVariableDie(uint pc, string name)
        {
            // The function name is resolved with inline tables allowed, so inside an inlined
            // instance the inlined function's variables are searched.
            string funcName = GetFuncName(pc);

            DebugInfoDIE varDie = null;

            // Lookup order is parameters, locals, globals, then enumeration constants; the first
            // name match at the earliest stage wins.
            varDie = GetParameterDies(pc, funcName).FirstOrDefault(die => die.Name == name);
            if (varDie == null)
            {
                varDie = GetLocalVariableDies(pc, funcName).FirstOrDefault(die => die.Name == name);
            }
            if (varDie == null)
            {
                varDie = GetGlobalVariableDies().FirstOrDefault(die => die.Name == name);
            }
            if (varDie == null)
            {
                // 列挙定数用
                varDie = GetConstantDies().FirstOrDefault(die => die.Name == name);
            }

            return varDie;
        }

        public DebugInfoDIE GetFuncInfoDie(uint pc, bool excludeInline = false)
        {
            // The name comes from GetFuncName, so the special replacement table and address tables
            // take part before the range check.
            string funcName = GetFuncName(pc, excludeInline);
            return GetFuncInfoDie(pc, funcName, excludeInline);
        }

        public DebugInfoDIE GetFuncInfoDie(uint pc, string funcName, bool excludeInline = false)
        {
            // Candidates are DIEs named funcName plus inlined instances whose origin has that
            // name. Since instances also take their origin's name, a DIE may appear twice, which
            // does not change the result.
            IEnumerable<DebugInfoDIE> funcInfoDies = FuncDies().Where(func => func.Name == funcName).Concat(FuncDies().Where(func => func.IsInlinedFunction && (func.AbstractOriginDIE.Name == funcName)));
            if (excludeInline)
            {
                funcInfoDies = funcInfoDies.Where(func => !func.IsInlinedFunction && !func.IsInlineFunctionDefinition);
            }

            foreach (var funcInfoDie in funcInfoDies)
            {
                if (funcInfoDie.Location.IsInRange(pc))
                {
                    // Abstract inline definitions are passed over even when in range, because
                    // their ranges are only the union of their instances'. The first concrete
                    // in-range candidate is returned.
                    if (!funcInfoDie.IsInlineFunctionDefinition)
                    {
                        return funcInfoDie;
                    }
                }
            }

            return null;
        }

        public DebugInfoDIE GetEntryPointFuncInfoDie()
        {
            // The first function DIE named Constants.EntoryPointFuncName is returned, or null when
            // none has that name.
            return FuncDies().Where(func => func.Name == Constants.EntoryPointFuncName).FirstOrDefault();
        }

        public bool IsDebuggableAddress(uint address)
        {
            // Unlike IsDebuggableFuncAddress, this skips DIEs without a range list and tests the
            // list directly.
            return FuncDies().Any(f => (f.Location.LocationRangeList != null) && f.Location.LocationRangeList.IsInRange(address));
        }

        public IEnumerable<DebugLineElement> GetBreakableDebugLines(ulong fileId)
        {
            // An unknown file id gives an empty array here, whereas GetNonBreakableDebugLines
            // returns null.
            if (!_debugInfo.DebugLineTable.ContainsKey(fileId)) {
                return new DebugLineElement[]{ };
            }

            if (_breakableLineTable.ContainsKey(fileId))
            {
                return _breakableLineTable[fileId];
            }

            // Only functions with at least one range take part in choosing the end of the file's
            // code.
            IEnumerable<DebugInfoDIE> funcDies = FileToFuncDies(fileId).Where(f => (f.Location.LocationRangeList != null) && (f.Location.LocationRangeList.Count != 0));
            if ((funcDies == null) || funcDies.Count() == 0)
            {
                return new DebugLineElement[] { };
            }

            DebugInfoDIE lastFuncDie = funcDies.OrderBy(f => f.Location.LocationRangeList.Max(range => range.LowPc)).Last();

            List<DebugLineElement> breakableDebugLines = new List<DebugLineElement>();

            foreach (var debugLine in _debugInfo.DebugLineTable[fileId])
            {
                // Breakable rows have is_stmt set and end_sequence clear; the sentinel added below
                // is the only end_sequence row in the result.
                if (((debugLine.Flag & DebugLineFlag.is_stmt) != 0) && ((debugLine.Flag & DebugLineFlag.end_sequence) == 0))
                {
                    breakableDebugLines.Add(debugLine);
                }
            }

            // The sentinel borrows its paths from the file's first row.
            DebugLineElement firstDebugLine = _debugInfo.DebugLineTable[fileId].First();
            DebugLineElement debugLineEnd = new DebugLineElement();
            debugLineEnd.Address = lastFuncDie.Location.LocationRangeList.Max(range => range.HighPc);
            debugLineEnd.RelativePath = firstDebugLine.RelativePath;
            debugLineEnd.AbsolutePath = firstDebugLine.AbsolutePath;
            debugLineEnd.Line = 0;
            debugLineEnd.Flag = DebugLineFlag.end_sequence;
            debugLineEnd.FuncName = lastFuncDie.Name;

            breakableDebugLines.Add(debugLineEnd);

            // The list is cached per file, so later calls return this same list object.
            _breakableLineTable[fileId] = breakableDebugLines;

            return breakableDebugLines;
        }

        public IEnumerable<DebugLineElement> GetNonBreakableDebugLines(ulong fileId)
        {
            if (!_debugInfo.DebugLineTable.ContainsKey(fileId))
            {
                return null;
            }

            if (_nonBreakableLineTable.ContainsKey(fileId))
            {
                return _nonBreakableLineTable[fileId];
            }

            // The list is materialized, so the cache holds a snapshot of rows taken at this call.
            List<DebugLineElement> nonBreakableDebugLines = _debugInfo.DebugLineTable[fileId].Where(lineInfo => (lineInfo.Flag & DebugLineFlag.is_stmt) == 0).ToList();

            _nonBreakableLineTable[fileId] = nonBreakableDebugLines;

            return nonBreakableDebugLines;
        }

        public Dictionary<uint, IEnumerable<DebugLineElement>> GetNonBreakableAddress()
        {
            if (_nonBreakableAddressTableAll == null)
            {
                // Building this also fills the per-file non-breakable cache for every file id.
                IEnumerable<DebugLineElement> allLineElements = _debugInfo.DebugLineTable.Keys.SelectMany(fileId => GetNonBreakableDebugLines(fileId));

                _nonBreakableAddressTableAll = new Dictionary<uint, IEnumerable<DebugLineElement>>();
                foreach (var element in allLineElements)
                {
                    // Rows from different files that share an address collect under one key.
                    if (!_nonBreakableAddressTableAll.ContainsKey(element.Address))
                    {
                        _nonBreakableAddressTableAll[element.Address] = new List<DebugLineElement>();
                    }
                    ((List<DebugLineElement>)_nonBreakableAddressTableAll[element.Address]).Add(element);
                }
            }

            return _nonBreakableAddressTableAll;
        }

        public Dictionary<uint, IEnumerable<DebugLineElement>> GetAllBreakableAddress()
        {
            if (_breakableAddressTableAll == null)
            {
                // The end_sequence filter drops each file's synthetic sentinel, so only real
                // statement rows are indexed. For example, two files with rows at 0x1000 give one
                // key holding two rows.
                IEnumerable<DebugLineElement> allLineElements = _debugInfo.DebugLineTable.Keys.SelectMany(fileId => GetBreakableDebugLines(fileId)).Where(line => line != null).Where(line => (line.Flag & DebugLineFlag.end_sequence) == 0);

                _breakableAddressTableAll = new Dictionary<uint, IEnumerable<DebugLineElement>>();
                foreach (var element in allLineElements)
                {
                    if (!_breakableAddressTableAll.ContainsKey(element.Address))
                    {
                        _breakableAddressTableAll[element.Address] = new List<DebugLineElement>();
                    }
                    ((List<DebugLineElement>)_breakableAddressTableAll[element.Address]).Add(element);
                }
            }

            return _breakableAddressTableAll;
        }

        public IEnumerable<DebugLineElement> GetDebugLineElements(uint address)
        {
            if (_debugLineElementsPerAddress.ContainsKey(address))
            {
                return _debugLineElementsPerAddress[address];
            }

            // The stored query is re-evaluated over the already built address table on each
            // enumeration; an address with no rows caches an empty sequence.
            IEnumerable<DebugLineElement> lines = GetAllBreakableAddress().Values.SelectMany(addressLines => addressLines).Where(line => line.Address == address);

            // 次回用に保存
            _debugLineElementsPerAddress[address] = lines;

            return lines;
        }

        public Dictionary<uint, IEnumerable<DebugLineElement>> GetDebugLineElements(string funcName)
        {
            // A null name returns null without caching.
            if (funcName == null) { return null; }
            if (_debugLineElementsPerFunc.ContainsKey(funcName))
            {
                return _debugLineElementsPerFunc[funcName];
            }

            // Rows are selected by the FuncName assigned during ComplementDebugInfo, then grouped
            // by address.
            IEnumerable<DebugLineElement> lines = GetAllBreakableAddress().Values.SelectMany(addressLines => addressLines).Where(line => line.FuncName == funcName);

            _debugLineElementsPerFunc[funcName] = new Dictionary<uint, IEnumerable<DebugLineElement>>();
            foreach (var debugLine in lines)
            {
                if (!_debugLineElementsPerFunc[funcName].ContainsKey(debugLine.Address))
                {
                    _debugLineElementsPerFunc[funcName][debugLine.Address] = new List<DebugLineElement>();
                }
                ((List<DebugLineElement>)_debugLineElementsPerFunc[funcName][debugLine.Address]).Add(debugLine);
            }

            return _debugLineElementsPerFunc[funcName];
        }

        public string GetFuncName(uint address, bool excludeInline = false)
        {
            // The special table wins over both address tables even when inline functions are
            // excluded.
            if (_specialAddressReplaceTable.ContainsKey(address))
            {
                return _specialAddressReplaceTable[address];
            }

            if (excludeInline)
            {
                if (_functionAddressTable.ContainsKey(address))
                {
                    return _functionAddressTable[address];
                }
            }
            else
            {
                // With inline functions allowed, an address present in both tables resolves to the
                // inline name.
                if (_inlineFunctionAddressTable.ContainsKey(address))
                {
                    return _inlineFunctionAddressTable[address];
                }
                else if (_functionAddressTable.ContainsKey(address))
                {
                    return _functionAddressTable[address];
                }
            }

            // The fallback considers every function DIE whose location covers the address.
            IEnumerable<DebugInfoDIE> lastFuncInfoDies = FuncDies().Where(func => func.Location.IsInRange(address));

            if (excludeInline)
            {
                lastFuncInfoDies = lastFuncInfoDies.Where(func => !func.IsInlinedFunction && !func.IsInlineFunctionDefinition);
            }

            if ((lastFuncInfoDies != null) && (0 < lastFuncInfoDies.Count()))
            {
                // The covering DIE with the highest NestLevel supplies the name. Among equal
                // levels the first in flattened address order wins, because OrderByDescending
                // keeps input order for ties.
                return lastFuncInfoDies.OrderByDescending(die => die.NestLevel).First().Name;
            }

            return null;
        }

        public bool IsDebuggableFuncAddress(uint address)
        {
            return FuncDies().Any(func => func.Location.IsInRange(address));
        }

        private IEnumerable<DebugInfoDIE> FlattenDies()
        {
            // The helper lambda is assigned to a variable declared as null first so that its body
            // can call itself. For each DIE it returns all descendants before the direct children,
            // keeping only those that are not GC targets. A GC-target DIE is dropped, but its
            // non-GC descendants are still included.
            if (_flattenDies == null) {
                //再帰処理用
                Func<DebugInfoDIE, IEnumerable<DebugInfoDIE>> FlattenDiesAux = null;

                // 関数の再帰呼び出し必要があるため事前宣言必要
                FlattenDiesAux = ((debugInfoDie) => debugInfoDie.DIES.SelectMany((die) => FlattenDiesAux(die), (die, child) => child).Concat(debugInfoDie.DIES.Select(d => d)).Where(d => d.IsGcTarget == false));

                List<DebugInfoDIE> flattenDies = new List<DebugInfoDIE>();
                foreach (var die in _debugInfo.DebugInfoTable)
                {
                    // Top-level DIEs of DebugInfoTable are added without the GC-target check that
                    // children get.
                    flattenDies.Add(die);
                    flattenDies.AddRange(FlattenDiesAux(die));
                }

                // The stored value is a deferred sort over this list, so each enumeration re-sorts
                // by Address.
                _flattenDies = flattenDies.OrderBy(die => die.Address);
            }
            return _flattenDies;
        }

        private IEnumerable<DebugInfoDIE> FuncDies()
        {
            if (_funcDies == null)
            {
                // Function DIEs are subprogram and inlined_subroutine entries, which includes
                // abstract inline definitions and their instances.
                _funcDies = FlattenDies().Where(die => (die.Tag == DIETag.subprogram) || (die.Tag == DIETag.inlined_subroutine));
            }
            return _funcDies;
        }

        private IEnumerable<DebugInfoDIE> GetCompileUnit()
        {
            if (_compileUnits == null)
            {
                // Compile units are looked up in the flattened list.
                _compileUnits = FlattenDies().Where(d => d.Tag == DIETag.compile_unit);
            }
            return _compileUnits;

        }
    }
}
