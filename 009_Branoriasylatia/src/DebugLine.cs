/*
 * Represents line-table rows, each tying an address to a file, line, column, flag and function
 * name. PrevLine and NextLine link neighbouring rows, and rows are grouped into per-line lists
 * kept in a dictionary.
 */
using System;
using System.Collections.Generic;

namespace Branoria.sylatia
{
    // DWARF規格のline table
    public class DebugLineElement
    {
        /// <summary>
        /// IsGcTarget starts false, as it does for DIEs.
        /// </summary>
        public DebugLineElement()
        {
            IsGcTarget = false;
        }
        public UInt32 Address { get; set; }
        public UInt32 Line { get; set; }
        public UInt32 Column { get; set; }
        public string RelativePath { get; set; }
        public string AbsolutePath{ get; set; }
        public DebugLineFlag Flag { get; set; }
        public string FuncName { get; set; }
        public DebugLineElement PrevLine { get; set; }
        public DebugLineElement NextLine { get; set; }
        public bool IsGcTarget { get; set; }
    }
    // 一つのline numberに対応する(コードが複数行に跨ると複数行の情報になる）
    public class DebugLine : List<DebugLineElement>
    {
    }
    // アドレスに対応するラインテーブルのリスト
    public class DebugLineTable : Dictionary<UInt64, DebugLine>
    {
    }
}
