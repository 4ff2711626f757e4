/*
 * Models parsed debug entries: location ranges that give a value's place for a PC span, location
 * lists that pick the range for an address, DIEs that carry compile-unit, subprogram, type,
 * constant and inline attributes, and a flat table of DIEs. A DIE's children sit in DIES, and
 * Parent points back up. AbstractOriginDIE and TypeDIE hold object references next to the 32-bit
 * AbstractOrigin and TypeAddress values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Branoria.sylatia
{
    // DWARF規格のlocation entry
    public class DebugInfoLocationRange
    {
        public UInt32 LowPc { get; set; }
        public UInt32 HighPc { get; set; }
        public DwarfExpression DwarfExpression { get; set; }
        public Int64 Constant { get; set; }
        public bool IsChangable { get; set; }

        /// <summary>
        /// Copies all five fields and duplicates the DwarfExpression through its own Duplicate, so
        /// DwarfExpression must be non-null.
        /// </summary>
        public DebugInfoLocationRange Duplicate()
        {
            return new DebugInfoLocationRange()
            {
                LowPc = this.LowPc,
                HighPc = this.HighPc,
                DwarfExpression = this.DwarfExpression.Duplicate(),
                Constant = this.Constant,
                IsChangable = this.IsChangable
            };
        }
    }

    // DWARF規格のlocation listに相当
    public class DebugInfoLocationRangeList : List<DebugInfoLocationRange>
    {
        public DebugInfoLocationRange GetCorrespondingLocationRange(UInt32 address)
        {
            // Ranges at least 2 wide match LowPc through HighPc - 2 inclusive, and narrower ones
            // match only LowPc itself. Among matches the widest wins, ties keep list order, and no
            // match gives null. For LowPc 0x100 and HighPc 0x110, addresses 0x100 to 0x10E match
            // but 0x10F does not. A range from 0x200 to 0x201 matches only 0x200.
            return this.Where(range => range.HighPc - range.LowPc >= 2 ? (range.LowPc <= address && address <= (range.HighPc - 2)) : range.LowPc == address).
                OrderByDescending(range => range.HighPc - range.LowPc).
                FirstOrDefault();
        }
        public bool IsInRange(UInt32 address)
        {
            return GetCorrespondingLocationRange(address) != null;
        }
    }

    // DWARF規格のlocation listに相当（Constant, IntegerValueの時はLocationRangesにはならない）
    public class DebugInfoLocation
    {
        public DebugInfoLocationRangeList LocationRangeList;

        public DebugInfoLocationRange GetCorrespondingLocationRange(UInt32 address)
        {
            // With no range list, every lookup yields null and IsInRange is false.
            if (LocationRangeList == null) { return null; }
            return LocationRangeList.GetCorrespondingLocationRange(address);
        }

        public bool IsInRange(UInt32 address)
        {
            return GetCorrespondingLocationRange(address) != null;
        }
    }

    // DIE
    public class DebugInfoDIE
    {
        /// <summary>
        /// DIES and Location start non-null, so children can be added and location lookups made
        /// without null checks. ConstValue stays null until a constant is recorded.
        /// </summary>
        public DebugInfoDIE()
        {
            DIES = new List<DebugInfoDIE>();
            Location = new DebugInfoLocation();
            ConstValue = null;
            Artificial = false;
            IsGcTarget = false;
        }
        // common attributes
        public UInt32 Address { get; set; }
        public int NestLevel { get; set; }
        // inline attributes
        public bool IsInlineFunctionDefinition { get; set; }
        public bool IsInlinedFunction { get; set; }
        public UInt32 AbstractOrigin { get; set; }
        public DebugInfoDIE AbstractOriginDIE { get; set; }
        public string CallFile { get; set; }
        public UInt64 CallFileId { get; set; }
        public UInt32 CallLine { get; set; }

        public bool Artificial { get; set; }

        // attributes for CompileUnit
        public UInt32 Version { get; set; }
        public UInt32 AddrSize { get; set; }
        public string Producer { get; set; }
        public string Language { get; set; }
        public string CompDir { get; set; }

        // attributes for SubProgram
        public DIETag Tag { get; set; }
        public string Name { get; set; }
        public UInt32 StatementList { get; set; }
        public string AbsolutePath { get; set; }
        public string RelativePath { get; set; }
        public UInt64 FileId { get; set; }
        public UInt32 Line { get; set; }
        public DebugInfoLocation Location { get; set; }

        // inline without abstract instance
        public UInt32 MemberOffset { get; set; }

        // TypeDef
        public string TypeName { get; set; }
        public UInt32 TypeAddress { get; set; }
        public DebugInfoDIE TypeDIE { get; set; }

        // Array
        public UInt32 Size { get; set; }

        // Constant
        public int Value { get; set; }
        /// <summary>
        /// Being nullable, this lets a constant of zero be told apart from no constant at all.
        /// Value is a separate, non-nullable int.
        /// </summary>
        public Int64? ConstValue { get; set; }

        // Subrange
        public UInt32 Count { get; set; }

        // Base Type
        public TypeEncoding Encoding { get; set; }
        public ExRegister FrameBase { get; set; }

        // DIEs
        public List<DebugInfoDIE> DIES { get; set; }
        public DebugInfoDIE Parent { get; set; }

        // inlined subroutine
        public ExRegister CallSiteTarget { get; set; }

        public bool IsGcTarget { get; set; }
    }

    // DIEが持つDIE群.実際にはTreeを作っても扱いにくいだけなので，リニアに扱う(デバッグ情報順に線形に並んでいるからデバッグ情報準拠で見える)
    public class DebugInfoTable : List<DebugInfoDIE>
    {
    }
}
