/*
 * Models a pointer together with the object it points to. The constructor builds the target
 * variable PointDst from the pointed-to type and gives it a copy of the pointer's location range,
 * marked as an address expression. It sets the target's Addr to the pointer value, read from
 * memory or computed by the location expression. Structures, arrays and unions expose the target's
 * own children; any other target becomes the single child, shown with a leading "*".
 */
using System;
using System.Text;
using System.Collections.Generic;


namespace Branoria.sylatia
{
    public class PointerVariable : Variable
    {
        /// <summary>
        /// The target variable; its Addr holds the pointer value, not the pointer's own address.
        /// </summary>
        public Variable PointDst;

        public PointerVariable(uint pc, DebugInfoDIE varDie, DebugInfoDIE typeDie, string name, string expression, CallFrame frame, Variable parent, uint memberOffset) : base(pc, varDie, typeDie, name, expression, frame, parent, memberOffset)
        {
            Type = varDie.TypeName;
            Encoding = TypeEncoding.unsigned_short;
            // A pointer with no target type gets a type DIE of size 2 whose own type is a base
            // type named "void", so a target variable can still be built.
            if (TypeDie.TypeDIE == null) {
                DebugInfoDIE die = new DebugInfoDIE();
                die.TypeDIE = new DebugInfoDIE();
                die.TypeDIE.Tag = DIETag.base_type;
                die.TypeDIE.Name = "void";
                die.Encoding = TypeEncoding.None;
                die.Size = 2;
                TypeDie.TypeDIE = die;
            }
            PointDst = VariableCreater.CreateVariable(pc, TypeDie.TypeDIE, Name, VarDie.Name, CallFrame, this, 0);
            PointDst.RangeType = RangeType;
            if (Range != null) {
                // Only the copy is marked as an address expression, so the target is read from
                // memory at PointDst.Addr while the pointer's own Range is left unchanged.
                PointDst.Range = Range.Duplicate();
                PointDst.Range.DwarfExpression.SetIsAddressExpression(true);
            }
            else {
                PointDst.Range = null;
            }
            // Without a usable range, neither the pointer nor its target has an address.
            if ((Range == null) || (RangeType != RangeType.WithinRange)) {
                Addr = UInt32.MaxValue;
                PointDst.Addr = UInt32.MaxValue;
            }
            else {
                if(Range.DwarfExpression.IsAddressExpression()) {
                    // The pointer value is assembled little-endian, shifting byte j left by 8*j,
                    // so bytes 0x34 then 0x12 give 0x1234.
                    long pointerDst = 0;
                    var value = new byte[Constants.PointerSize];
                    // Convert.ToUInt16 throws OverflowException for an Addr above 65535.
                    MtsimWrapper.MtsimGetMemoryValue(Convert.ToUInt16(Addr), (int)Constants.PointerSize, value);
                    for (int j = 0; j < Constants.PointerSize; j++) {
                        pointerDst += (value[j] << (j * 8));
                    }

                    PointDst.Addr = (uint)pointerDst;
                    // A target address above Constants.AddressMaxValue throws ArgumentException,
                    // which aborts construction.
                    if (Constants.AddressMaxValue < PointDst.Addr) {
                        throw new ArgumentException(String.Format("Pointer destination address is invalid: 0x{0:X04}", PointDst.Addr));
                    }
                }
                else {
                    // When the location is not an address expression, the expression yields the
                    // pointer value itself. The pointer then has no memory address, and the result
                    // becomes the target's address.
                    Addr = UInt32.MaxValue;
                    PointDst.Addr = (uint)Range.DwarfExpression.EvaluateExpression(this, VarDie);
                    if (Constants.AddressMaxValue < PointDst.Addr) {
                        throw new ArgumentException(String.Format("Pointer destination address is invalid: 0x{0:X04}", PointDst.Addr));
                    }
                }
            }

            // Aggregate targets pass their children through, so expanding a pointer to a struct
            // shows its members directly.
            if ((PointDst.TypeDie.Tag == DIETag.structure_type) ||  (PointDst.TypeDie.Tag == DIETag.array_type) || (PointDst.TypeDie.Tag == DIETag.union_type)) {
                NumChild = PointDst.NumChild;
            }
            else {
                PointDst.Expression = "*" + PointDst.Expression;
                NumChild = 1;
            }
        }

        public override List<Variable> CreateChildren()
        {
            List<Variable> children = null;
            if ((PointDst.TypeDie.Tag == DIETag.structure_type) ||  (PointDst.TypeDie.Tag == DIETag.array_type) || (PointDst.TypeDie.Tag == DIETag.union_type)) {
                children = PointDst.CreateChildren();
            }
            else {
                children = new List<Variable>();
                children.Add(PointDst);
            }
            return children;
        }

        /// <summary>
        /// The size is the pointer width, whatever the type DIE says; the base constructor picks
        /// this up through its virtual call.
        /// </summary>
        protected override uint GetTypeSize()
        {
            return Constants.PointerSize;
        }

        public override string GetValueString()
        {
            string result = null;
            switch (RangeType) {
                case RangeType.OutOfRange:
                    result = Constants.OptimizedOut;
                    break;
                case RangeType.WithinRange:
                    // A pointer whose location is not in memory shows the synthetic-pointer marker
                    // instead of a value.
                    if (Range.DwarfExpression.IsAddressExpression()) {
                        var value = GetValue();
                        result = GetHexValue(value);
                    }
                    else {
                        result = Constants.SyntheticPointer;
                    }
                    break;
            }
            return result;
        }
    }
}
