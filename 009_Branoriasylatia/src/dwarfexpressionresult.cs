/*
 * Represents one stack entry of an expression run: a plain value, an address, or an optimized-out
 * placeholder, plus optional piece information. The constructor stores its number in Value or
 * Address depending on the type. EvaluateExpression turns the entry into a little-endian byte
 * list, with null bytes where the contents are unknown.
 */
using System;
using System.Collections.Generic;

namespace Branoria.sylatia
{
    public class DwarfExpressionResult
    {
        public DwarfExpressionResultType Type { get; set; }
        public uint Size { get; set; }

        public long Value { get; set; }

        public long Address { get; set; }

        public bool IsPieced { get; set; }

        public uint PieceSize { get; set; }

        public DwarfExpressionResult(DwarfExpressionResultType type, uint size, long valueOrAddress)
        {
            Type = type;
            Size = size;
            // OptimizedOut stores neither field, so Value and Address both stay 0.
            switch (Type)
            {
                case DwarfExpressionResultType.Value:
                    Value = valueOrAddress;
                    break;
                case DwarfExpressionResultType.Address:
                    Address = valueOrAddress;
                    break;
            }

            IsPieced = false;
        }

        public List<byte?> EvaluateExpression(Variable var, DebugInfoDIE varDie)
        {
            var list = new List<byte?>();
            switch (Type)
            {
                case DwarfExpressionResultType.Value:
                    // Emits Size bytes, lowest first: Value 0x1234 with Size 2 gives 0x34, 0x12.
                    for (var i = 0; i < Size; i++)
                    {
                        var res = (byte)((Value >> (i * 8)) & 0xff);
                        list.Add(res);
                    }

                    break;
                case DwarfExpressionResultType.Address:
                    var offset = 0u;
                    // For an unpieced address the member offset of varDie is added; a pieced
                    // address is used as it is.
                    if (!IsPieced)
                    {
                        offset = varDie.MemberOffset;
                    }
                    // Always emits PointerSize bytes, whatever Size holds.
                    for (var i = 0; i < Constants.PointerSize; i++)
                    {
                        var res = (byte)(((Address + offset) >> (i * 8)) & 0xff);
                        list.Add(res);
                    }

                    break;
                case DwarfExpressionResultType.OptimizedOut:
                    for (var i = 0; i < Size; i++)
                    {
                        byte? b = null;
                        list.Add(b);
                    }
                    break;
            }
            return list;
        }
    }
}
