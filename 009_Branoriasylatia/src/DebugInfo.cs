/*
 * Bundles the info, frame and line tables into one object and answers address, line, frame,
 * variable and function queries about them. Each public query is a one-line pass-through to a
 * DebugInfoAnalyzer made in the constructor from this object and three address-keyed lookup
 * tables, so results, null handling and ordering all come from the analyzer. Only
 * GetBreakableLines does work of its own: it turns a file path into a file id before the call.
 */
using System;
using System.Collections.Generic;

namespace Branoria.sylatia
{
    // デバッグ情報処理だけのクラス
    public class DebugInfo
    {
        /// <summary>
        /// Created once in the constructor and used by every query. It is protected, so subclasses
        /// share the same analyzer.
        /// </summary>
        protected DebugInfoAnalyzer _analyzer = null;

        public DebugInfo(DebugInfoTable info, DebugFrameTable frame, DebugLineTable line,
            Dictionary<UInt32, DebugInfoDIE> dieAddressTable,
            Dictionary<UInt32, string> functionAddressTable,
            Dictionary<UInt32, string> inlineFunctionAddressTable)
        {
            // The three tables are set before the analyzer is built, so they are already readable
            // through this instance when it is passed in.
            DebugInfoTable = info;
            DebugFrameTable = frame;
            DebugLineTable = line;
            _analyzer = new DebugInfoAnalyzer(this, dieAddressTable, functionAddressTable, inlineFunctionAddressTable);
        }

        /// <summary>
        /// The setters are private and only the constructor assigns them, so the analyzer and
        /// callers see the same table instances for the object's lifetime.
        /// </summary>
        public DebugLineTable DebugLineTable { get; private set; }
        public DebugInfoTable DebugInfoTable { get; private set; }
        public DebugFrameTable DebugFrameTable { get; private set; }

        public IEnumerable<DebugLineElement> PcToDeubgLines(uint pc)
        {
            return _analyzer.PcToDeubgLines(pc);
        }

        public IEnumerable<DebugLineElement> FindNearestDebugLines(UInt32 pc)
        {
            return _analyzer.FindNearestDebugLines(pc);
        }

        public IEnumerable<DebugLineElement> FileLineToNonBreakableDebugLines(string fileName, UInt32 lineNum)
        {
            return _analyzer.FileLineToNonBreakableDebugLines(fileName, lineNum);
        }

        public IEnumerable<DebugLineElement> FileLineToBreakableDebugLines(string fileName, UInt32 lineNum)
        {
            return _analyzer.FileLineToBreakableDebugLines(fileName, lineNum);
        }

        public DebugFrameElement GetDebugFrame(uint pc, string funcName)
        {
            return _analyzer.GetDebugFrame(pc, funcName);
        }

        public IEnumerable<DebugInfoDIE> GetParameterDies(uint pc, string funcName)
        {
            return _analyzer.GetParameterDies(pc, funcName);
        }

        public IEnumerable<DebugInfoDIE> GetLocalVariableDies(uint pc, string funcName)
        {
            return _analyzer.GetLocalVariableDies(pc, funcName);
        }

        public IEnumerable<DebugInfoDIE> GetGlobalVariableDies()
        {
            return _analyzer.GetGlobalVariableDies();
        }
        public IEnumerable<DebugInfoDIE> GetAllVariableDies()
        {
            return _analyzer.GetAllVariableDies();
        }

        public DebugInfoDIE GetVariableDie(uint pc, string name)
        {
            return _analyzer.GetVariableDie(pc, name);
        }

        /// <summary>
        /// excludeInline defaults to false. Both overloads pass it through unchanged, and the
        /// second one also passes the function name.
        /// </summary>
        public DebugInfoDIE GetFuncInfoDie(UInt32 pc, bool excludeInline = false)
        {
            return _analyzer.GetFuncInfoDie(pc, excludeInline);
        }

        public DebugInfoDIE GetFuncInfoDie(UInt32 pc, string funcName, bool excludeInline = false)
        {
            return _analyzer.GetFuncInfoDie(pc, funcName, excludeInline);
        }

        public DebugInfoDIE GetEntoryPointFuncInfoDie()
        {
            return _analyzer.GetEntryPointFuncInfoDie();
        }

        public bool IsDebuggableAddress(UInt32 address)
        {
            return _analyzer.IsDebuggableAddress(address);
        }

        /// <summary>
        /// Converts the path with Util.GetFileId and queries by that id, so two paths that map to
        /// the same id yield the same lines.
        /// </summary>
        public IEnumerable<DebugLineElement> GetBreakableLines(string filePath)
        {
            return _analyzer.GetBreakableDebugLines(Util.GetFileId(filePath));
        }

        public Dictionary<UInt32, IEnumerable<DebugLineElement>> GetAllBreakableAddress()
        {
            return _analyzer.GetAllBreakableAddress();
        }

        public IEnumerable<DebugLineElement> GetDebugLineElements(uint address)
        {
            return _analyzer.GetDebugLineElements(address);
        }

        /// <summary>
        /// Unlike the address overload, this function-name overload returns line elements grouped
        /// under 32-bit keys rather than as a flat sequence.
        /// </summary>
        public Dictionary<UInt32, IEnumerable<DebugLineElement>> GetDebugLineElements(string funcName)
        {
            return _analyzer.GetDebugLineElements(funcName);
        }

        public string GetFuncName(uint address, bool excludeInline=false)
        {
            return _analyzer.GetFuncName(address, excludeInline);
        }

        public bool IsDebuggableFuncAddress(UInt32 address)
        {
            return _analyzer.IsDebuggableFuncAddress(address);
        }
    }
}
