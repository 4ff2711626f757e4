/*
 * Base class for a debugger's view of one program variable. It ties a variable DIE and its type
 * DIE to the location range valid at the current program counter, resolves an address in target
 * memory, and formats name, type, value and children as key="value" records. Top-level variables
 * evaluate their own location expression, while members and elements inherit their parent's range
 * and add an offset to the parent's address. Subclasses override GetTypeSize, CreateChildren,
 * GetValue, SetValue and GetValueString. Children are built on the first GetChildrenInformation
 * call and cached in Children.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    public class Variable
    {
        public string Name;
        public CallFrame CallFrame;
        /// <summary>
        /// The frame base register of the nearest enclosing DIE that declares one; it is set only
        /// for variables with a parent.
        /// </summary>
        public ExRegister FrameBase;
        public string Expression;
        /// <summary>
        /// Starts as the number of type DIE children and is replaced by the real child count once
        /// the children are built.
        /// </summary>
        public int NumChild; 
        public string Type;
        public TypeEncoding Encoding;
        public int HasMore;
        public DebugInfoLocationRange Range;
        public uint Pc;
        /// <summary>
        /// The target address, or the evaluated location value when the location is not an address
        /// expression; UInt32.MaxValue means unknown.
        /// </summary>
        public uint Addr;
        public uint Size;
        /// <summary>
        /// The index from the first "[n]" in the expression, if there is one.
        /// </summary>
        public uint? OffsetIndex;
        /// <summary>
        /// The child cache; it stays null until GetChildrenInformation first builds it.
        /// </summary>
        public IEnumerable<Variable> Children;
        public Variable Parent;
        public DebugInfoDIE VarDie;
        public DebugInfoDIE TypeDie;
        /// <summary>
        /// OutOfRange means no location range covers Pc, and the value displays as optimized out.
        /// </summary>
        public RangeType RangeType;
        /// <summary>
        /// Static, so it is shared by every instance and subclass; changing it affects all values
        /// formatted afterwards.
        /// </summary>
        public static DisplayFormat DisplayFormat { get; set; }
        public int ThreadId = Constants.DefaultThreadId;

        /// <summary>
        /// Captures the digits of the first bracketed index, so "arr[12]" gives 12.
        /// </summary>
        public Regex OffsetIndexRegex = new Regex(@"\[(\d+)\]");

        /// <summary>
        /// Addr starts at UInt32.MaxValue. GetTypeSize is called virtually here, so a subclass
        /// override takes effect before that subclass's constructor body runs.
        /// </summary>
        public Variable(uint pc, DebugInfoDIE varDie, DebugInfoDIE typeDie, string name, string expression, CallFrame frame, Variable parent, uint offset)
        {
            Pc = pc;
            Expression = expression;
            Parent = parent;
            Name = name;
            CallFrame = frame;
            VarDie = varDie;
            TypeDie = typeDie;
            ThreadId = Constants.DefaultThreadId;
            HasMore = 0;
            Addr = UInt32.MaxValue;
            
            // The type name comes from the variable's own type DIE name, then varDie.TypeName,
            // then the passed type DIE's name. A non-null typeDie therefore requires a non-null
            // varDie.
            if(TypeDie != null) {
                NumChild = TypeDie.DIES.Count;
                if (varDie.TypeDIE != null) {
                    if (varDie.TypeDIE.Name != null) {
                        Type = varDie.TypeDIE.Name;
                    }
                    else {
                        Type = varDie.TypeName;
                    }
                }
                else {
                    Type = TypeDie.Name;
                }
                // Encoding and Size drive every later number format and memory read width.
                Encoding = TypeDie.Encoding;
                Size = GetTypeSize();
            }

            // A top-level variable looks for the location range covering Pc; no list, or no
            // matching range, marks it out of range and leaves Addr unknown.
            if ((Parent == null) && (VarDie != null)) {
                if (VarDie.Location.LocationRangeList == null || VarDie.Location.LocationRangeList.Count <= 0) {
                    RangeType = RangeType.OutOfRange;
                }
                else {
                    var range = VarDie.Location.GetCorrespondingLocationRange(Pc);
                    if (range == null) {
                        RangeType = RangeType.OutOfRange;
                    }
                    else {
                        Range = range;
                        RangeType = RangeType.WithinRange;
                        // The offset is added only to a known address, so location 0x0100 with
                        // offset 4 gives 0x0104.
                        Addr = (uint)Range.DwarfExpression.EvaluateExpression(this, varDie);
                        if (Addr != UInt32.MaxValue) {
                            Addr += offset;
                        }
                        // An address above Constants.AddressMaxValue throws ArgumentException and
                        // abandons construction.
                        if (Constants.AddressMaxValue < Addr) {
                            throw new ArgumentException(String.Format("Address is invalid: 0x{0:X04}", Addr));
                        }
                    }
                }
            }
            else if ((varDie != null) && (varDie.Location.LocationRangeList == null)) {
                // A child whose DIE has no location list sits at the parent's address plus its
                // member offset and shares the parent's range. If the parent's address is unknown,
                // the child's stays unknown.
                if (Parent.Addr != UInt32.MaxValue) {
                    Addr = Parent.Addr + offset;
                    if (Constants.AddressMaxValue < Addr) {
                        throw new ArgumentException(String.Format("Address is invalid: 0x{0:X04}", Addr));
                    }
                }
                Range = Parent.Range;
                RangeType = Parent.RangeType;
                var pdie = Parent.VarDie.Parent;
                // Walks up from the parent DIE's own parent to the first ancestor with a frame
                // base, stopping at the root. Parent.VarDie and its Parent must be non-null.
                for (; pdie.FrameBase == ExRegister.None && pdie.Parent != null; pdie = pdie.Parent); 
                FrameBase = pdie.FrameBase;
            }
            else if (varDie != null) {
                // The same placement applies to a child whose DIE does carry a location list; that
                // list is not consulted here.
                if (Parent.Addr != UInt32.MaxValue) {
                    Addr = Parent.Addr + offset;
                    if (Constants.AddressMaxValue < Addr) {
                        throw new ArgumentException(String.Format("Address is invalid: 0x{0:X04}", Addr));
                    }
                }
                Range = Parent.Range;
                RangeType = Parent.RangeType;
                var pdie = Parent.VarDie.Parent;
                for (; pdie.FrameBase == ExRegister.None && pdie.Parent != null; pdie = pdie.Parent);
                FrameBase = pdie.FrameBase;
            }

            // An index such as "[3]" in the expression is kept in OffsetIndex as 3.
            if (expression != null) {
                var match = OffsetIndexRegex.Match(expression);
                if (match.Success) {
                    OffsetIndex = Convert.ToUInt32(match.Groups[1].Value);
                }
            }
        }

        /// <summary>
        /// The size of the type DIE; subclasses override this where that size does not apply.
        /// </summary>
        protected virtual uint GetTypeSize()
        {
            return TypeDie.Size;
        }

        /// <summary>
        /// Follows TypeDIE links through enumerations, qualifiers, typedefs, members, variables and
        /// parameters until it reaches a DIE with no type link or a DIE with another tag. A
        /// variable typed as a typedef of const int resolves to the int base type, and it stops at
        /// a pointer or array type.
        /// </summary>
        public static DebugInfoDIE FindBaseTypeDie(DebugInfoDIE varDie)
        {
            if(varDie.TypeDIE == null) {
                return varDie;
            }
            else {
                switch(varDie.Tag) {
                    case DIETag.enumeration_type:
                    case DIETag.const_type:
                    case DIETag.typedef:
                    case DIETag.member:
                    case DIETag.variable:
                    case DIETag.formal_parameter:
                    case DIETag.volatile_type:
                        return FindBaseTypeDie(varDie.TypeDIE);
                    default:
                        return varDie;
                }
            }
        }

        /// <summary>
        /// Builds one child per type member, named "parent.member" and placed at the member's
        /// offset. Unnamed members without a type are skipped, and unnamed struct or union members
        /// are named by SetAnonymousChildInfo before use.
        /// </summary>
        public virtual List<Variable> CreateChildren()
        {
            int anonymousStructCount = 0;
            int anonymousUnionCount = 0;
            List<Variable> children = new List<Variable>();
            foreach(DebugInfoDIE childDie in TypeDie.DIES) {
                if (childDie.Name == null) {
                    if (childDie.TypeDIE == null) {
                        continue;
                    }
                    SetAnonymousChildInfo(childDie, ref anonymousStructCount, ref anonymousUnionCount);
                }
                Variable childVariable = VariableCreater.CreateVariable(Pc, childDie, String.Format("{0}.{1}", Name, childDie.Name), childDie.Name, CallFrame, this, childDie.MemberOffset);
                children.Add(childVariable);
            }

            return children;
        }

        /// <summary>
        /// Evaluates the value string, so building this record reads target memory.
        /// </summary>
        public virtual string GetCreationInformation()
        {
            var value = GetValueString();
            return String.Format("name=\"{0}\",numchild=\"{1}\",value=\"{2}\",type=\"{3}\",thread-id=\"{4}\",has_more=\"{5}\"", 
                Name, NumChild, value, Type, ThreadId, HasMore);
        }

        public virtual string GetInformation()
        {
            StringBuilder infoBuilder = new StringBuilder();
            var value = GetValueString();
            infoBuilder.AppendFormat("name=\"{0}\",exp=\"{1}\",numchild=\"{2}\",value=\"{3}\",type=\"{4}\",thread-id=\"{5}\"", 
                Name, Expression, NumChild, value, Type, ThreadId);
            return infoBuilder.ToString();
        }
        
        /// <summary>
        /// Builds and caches the children on first use, then replaces NumChild with the real count.
        /// It lists children from index from up to NumChild. Two children give
        /// numchild="2",children=[child={...},child={...}],has_more="0".
        /// </summary>
        public virtual string GetChildrenInformation(int from, int to)
        {
            StringBuilder childrenBuilder = new StringBuilder();

            if (NumChild != 0 && Children == null) {
                Children = CreateChildren();
                NumChild = Children.Count();
            }

            childrenBuilder.AppendFormat("numchild=\"{0}\",children=[", NumChild);
            
            for(int i = from; i < NumChild; i++) {
                var childVariable = Children.ElementAt(i);
                childrenBuilder.AppendFormat("child={{{0}}},", childVariable.GetInformation());
            }
            
            if(0 < NumChild) {
                // Drops the comma after the last child.
                childrenBuilder.Remove(childrenBuilder.Length - 1, 1);
            }

            childrenBuilder.Append("],has_more=\"0\"");

            return childrenBuilder.ToString();
        }

        public virtual string GetStackInformation(bool showValues)
        {
            var stackInfo = new StringBuilder();
            if (showValues) {
                stackInfo.AppendFormat("{{name=\"{0}\",value=\"{1}\"}}", Name, GetValueString());
            }
            else {
                stackInfo.AppendFormat("{{name=\"{0}\"}}", Name);
            }
            return stackInfo.ToString();
        }

        public virtual long GetValue()
        {
            return GetValue(Addr, Size);
        }

        /// <summary>
        /// Reads size bytes little-endian, so bytes 0xFF then 0x00 give 255. An address of
        /// UInt32.MaxValue yields 0 without reading. Convert.ToUInt16 throws OverflowException for
        /// an address above 65535.
        /// </summary>
        public virtual long GetValue(uint address, uint size)
        {
            long result = 0;
            if (UInt32.MaxValue != address) {
                byte[] value = new byte[size];
                MtsimWrapper.MtsimGetMemoryValue(Convert.ToUInt16(address), (int)size, value);

                for (int i = 0; i < size; i++) {
                    result += (value[i] << (i * 8));
                }
            }
            return result;
        }

        /// <summary>
        /// Writes only when the variable is in range and its address is known. Memory locations are
        /// written byte by byte, little-endian, so 0x1234 with Size 2 writes 0x34 at Addr and 0x12
        /// at Addr+1. Register locations write one byte or a 16-bit extended register, depending on
        /// the target register size.
        /// </summary>
        public virtual void SetValue(long value)
        {
            if ((RangeType == RangeType.WithinRange) && (Addr != UInt32.MaxValue)) {
                if(Range.DwarfExpression.IsAddressExpression()) {
                    for(int i = 0; i < Size; i++) {
                        var b = Convert.ToByte(0xFF & (value >> (i * 8)));
                        MtsimWrapper.MtsimSetMemoryValue(Convert.ToUInt32(Addr + i), b);
                    }
                }
                else {
                    if(Range.DwarfExpression.GetTargetRegisterSize() == 1) {
                        MtsimWrapper.MtsimSetRegister(Range.DwarfExpression.GetTargetRegisterNum(), (byte)value);
                    }
                    else {
                        MtsimWrapper.MtsimSetExRegister(Range.DwarfExpression.GetTargetExRegisterNum(), (ushort)value);
                    }
                }
            }
        }

        /// <summary>
        /// Aggregates show the synthetic-pointer marker for a pieced location, optimized out for an
        /// unknown address, or the address in hex. Scalars read memory for an address expression
        /// and otherwise use Addr as the value itself.
        /// </summary>
        public virtual string GetValueString()
        {
            string result = null;
            switch(RangeType) {
                case RangeType.OutOfRange:
                    result = Constants.OptimizedOut;
                    break;
                case RangeType.WithinRange:
                    if (0 < NumChild) {
                        if (Range.DwarfExpression.IsPiecedExpression(this, VarDie)) {
                            result = Constants.SyntheticPointer;
                        }
                        else if (Addr == UInt32.MaxValue) {
                            result = Constants.OptimizedOut;
                        }
                        else {
                            // The inner format builds the specifier, "0x{0:x4}" for Size 2, so
                            // Addr 0x200 prints as "0x0200".
                            result = String.Format(String.Format("0x{{0:x{0}}}", Size * 2), Addr);
                        }
                    }
                    else {
                        long numberValue = 0;
                        if (Range.DwarfExpression.IsAddressExpression()) {
                            numberValue = GetValue();
                        }
                        else {
                            numberValue = Addr;
                        }
                        // A value equal to UInt32.MaxValue is shown as optimized out, whatever its
                        // origin.
                        if (numberValue == UInt32.MaxValue) {
                            result = Constants.OptimizedOut;
                        }
                        else {
                            result = FormatValueString(numberValue, DisplayFormat);
                        }
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Both gives hex followed by decimal, so a signed char holding 0xFF prints as "0xff (-1)".
        /// An unlisted format returns null.
        /// </summary>
        protected string FormatValueString(long value, DisplayFormat displayFormat)
        {
            string result = null;
            switch (displayFormat) {
                case DisplayFormat.Normal:
                    result = GetNumberValue(value);
                    break;
                case DisplayFormat.Hex:
                    result = GetHexValue(value);
                    break;
                case DisplayFormat.Both:
                    StringBuilder sb = new StringBuilder();
                    sb.Append(GetHexValue(value));
                    sb.Append(" (");
                    sb.Append(GetNumberValue(value));
                    sb.Append(")");
                    result = sb.ToString();
                    break;
            }
            return result;
        }

        /// <summary>
        /// Reinterprets the low bits according to the encoding and size, so 0xFFFF as a 2-byte
        /// signed value gives "-1". Unlisted encodings or sizes yield "0".
        /// </summary>
        protected string GetNumberValue(long value)
        {
            long result = 0;

            switch (Encoding) {
                case TypeEncoding.signed_char:
                    result = (sbyte)value;
                    break;
                case TypeEncoding.unsigned_char:
                    result = (byte)value;
                    break;
                case TypeEncoding.signed_short:
                case TypeEncoding.signed:
                    if (Size == 2) {
                        result = (Int16)value;
                    }
                    else if (Size == 4) {
                        result = (Int32)value;
                    }
                    break;
                case TypeEncoding.unsigned_short:
                case TypeEncoding.unsigned:
                    if (Size == 2) {
                        result = (UInt16)value;
                    }
                    else if (Size == 4) {
                        result =  (uint)value;
                    }
                    break;
                case TypeEncoding.boolean:
                    result = (byte)value;
                    break;
            }
            return result.ToString();
        }

        /// <summary>
        /// The digit count follows the size: 2 for chars, 4 for 2-byte values, 8 for 4-byte values.
        /// Booleans print as words, and unlisted encodings or sizes give null.
        /// </summary>
        protected string GetHexValue(long value)
        {
            string result = null;

            switch (Encoding) {
                case TypeEncoding.signed_char:
                    result = String.Format("0x{0:x2}", (sbyte)value);
                    break;
                case TypeEncoding.unsigned_char:
                    result = String.Format("0x{0:x2}", (byte)value);
                    break;
                case TypeEncoding.signed_short:
                case TypeEncoding.signed:
                    if (Size == 2) {
                        result = String.Format("0x{0:x4}", (Int16)value);
                    }
                    else if (Size == 4) {
                        result = String.Format("0x{0:x8}", (Int32)value);
                    }
                    break;
                case TypeEncoding.unsigned_short:
                case TypeEncoding.unsigned:
                    if (Size == 2) {
                        result = String.Format("0x{0:x4}", (UInt16)value);
                    }
                    else if (Size == 4) {
                        result = String.Format("0x{0:x8}", (UInt32)value);
                    }
                    break;
                case TypeEncoding.boolean:
                    if (0 == value) { 
                        result = "false";
                    }
                    else { 
                        result = "true";
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Parses user text into this variable's type, and a "0x" prefix switches to base 16.
        /// "0xff" into an unsigned char gives 255, while "200" into a signed char throws
        /// OverflowException. Booleans accept decimal only, and unlisted encodings return 0.
        /// </summary>
        public long ConvertToMyType(string value)
        {
            int numberBase = 10;
            if (value.StartsWith("0x")) {
                numberBase = 16;
            }

            long result =0;
            switch (Encoding) {
                case TypeEncoding.signed_char:
                    result = Convert.ToSByte(value, numberBase);
                    break;
                case TypeEncoding.unsigned_char:
                    result = Convert.ToByte(value, numberBase);
                    break;
                case TypeEncoding.signed_short:
                case TypeEncoding.signed:
                    if (Size == 2) {
                        result = Convert.ToInt16(value, numberBase);
                    }
                    else if (Size == 4) {
                        result = Convert.ToInt32(value, numberBase);
                    }
                    break;
                case TypeEncoding.unsigned_short:
                case TypeEncoding.unsigned:
                    if (Size == 2) {
                        result = Convert.ToUInt16(value, numberBase);
                    }
                    else if (Size == 4) {
                        result = Convert.ToUInt32(value, numberBase);
                    }
                    break;
                case TypeEncoding.boolean:
                    result = Convert.ToInt32(value);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Names unnamed struct and union members in order, keeping a separate count for each kind.
        /// The first gets the plain constant name, later ones add " #2", " #3" and so on; other
        /// unnamed members keep a null name. The name is written onto the DIE itself, so a later
        /// expansion of the same type sees it as named and does not renumber it.
        /// </summary>
        protected void SetAnonymousChildInfo(DebugInfoDIE childDie, ref int anonymousStructCount, ref int anonymousUnionCount)
        {
            if (childDie.TypeDIE.Tag == DIETag.structure_type) {
                anonymousStructCount++;
                if (anonymousStructCount == 1) {
                    childDie.Name = Constants.AnonymousStructName;
                }
                else {
                    childDie.Name = String.Format("{0} #{1}", Constants.AnonymousStructName, anonymousStructCount);
                }
            }
            else if (childDie.TypeDIE.Tag == DIETag.union_type) {
                anonymousUnionCount++;
                if (anonymousUnionCount == 1) {
                    childDie.Name = Constants.AnonymousUnionName;
                }
                else {
                    childDie.Name = String.Format("{0} #{1}", Constants.AnonymousUnionName, anonymousUnionCount);
                }
            }
        }
    }
}
