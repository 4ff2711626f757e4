/*
 * Evaluation stack for location expressions, plus the step that turns the finished stack into one
 * number for a variable. EvaluateExpression asks GetTargetExpression for the entry that covers the
 * variable, or for a member the pieces from the one holding its offset onward, and packs that
 * entry's bytes into a long. GetTargetTypeSize gives constant and register operations the byte
 * size of the variable's type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branoria.sylatia
{
    public class DwarfOperationStack : Stack<DwarfExpressionResult>
    {
        public long EvaluateExpression(Variable var, DebugInfoDIE varDie)
        {
            var expr = GetTargetExpression(this, var, varDie);
            // An optimized-out result returns the fixed value 0xffffffff without reading any
            // bytes.
            if (expr.Type == DwarfExpressionResultType.OptimizedOut)
            {
                return 0xffffffff;
            }
            long res = 0;
            var list = expr.EvaluateExpression(var, varDie);
            // Packs the bytes lowest first, reversing the split done in DwarfExpressionResult.
            for (var i = 0; i < list.Count; i++)
            {
                byte val = (byte)list[i];
                res += (long)val << (8 * i);
            }

            return res;
        }

        public DwarfExpressionResult GetTargetExpression(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            // A single entry is popped and returned as it is, leaving the stack empty, and no
            // member offset is applied here.
            if (Count == 1)
            {
                return stack.Pop();
            }

            uint targetOffset = 0;
            if (var.Parent != null)
            {
                targetOffset = varDie.MemberOffset;
            }
            // Stack enumeration runs from the top, so the reversed sequence is in push order,
            // which is the order of the pieces.
            var reverse = Enumerable.Reverse(this);
            var offsetTotal = 0u;
            var index = 0;
            // Skips pieces until the one that holds the member offset. A described piece spans
            // PieceSize bytes; an optimized-out one is not marked pieced and spans its Size.
            for (index = 0; index < reverse.Count(); index++)
            {
                var piece = reverse.ElementAt(index);
                var pieceSize = piece.IsPieced ? piece.PieceSize : piece.Size;
                if (targetOffset < offsetTotal + pieceSize)
                {
                    break;
                }

                offsetTotal += pieceSize;

            }
            // A member offset past the last piece leaves index equal to the count, and ElementAt
            // then throws ArgumentOutOfRangeException.
            var expr = reverse.ElementAt(index);
            var sizeTotal = 0u;
            // Only pieced entries count, so OptimizedOut entries from this index on add nothing to
            // the size.
            for (var i = index; i < reverse.Count(); i++)
            {
                if (reverse.ElementAt(i).IsPieced)
                {
                    sizeTotal += reverse.ElementAt(i).PieceSize;
                }
            }

            var type = expr.Type;
            // Data wider than a pointer is treated as a value, and the variable's range expression
            // is marked non-address.
            if (Constants.PointerSize < sizeTotal)
            {
                type = DwarfExpressionResultType.Value;
                var.Range.DwarfExpression.SetIsAddressExpression(false);
            }

            var expr2 = new DwarfExpressionResult(type, sizeTotal, 0);
            for (var byteCount = 0u; byteCount < expr2.Size && index < reverse.Count(); index++)
            {
                var temp = reverse.ElementAt(index);
                if (temp.Type == DwarfExpressionResultType.Address)
                {
                    // Address pieces are read from simulator memory as PieceSize bytes,
                    // little-endian, and OR-ed into that entry's Value.
                    var bytes = new byte[temp.PieceSize];
                    MtsimWrapper.MtsimGetMemoryValue((uint)temp.Address, (int)temp.PieceSize, bytes);
                    for (var i = 0; i < temp.PieceSize; i++)
                    {
                        temp.Value |= (long)bytes[i] << (8 * i);
                    }
                }
                // Each piece lands above the bytes already placed, so two 2-byte pieces holding
                // 0x1234 and 0x5678 give 0x56781234.
                expr2.Value |= temp.Value << (int)byteCount * 8;
                byteCount += temp.PieceSize;
            }
            // A member that starts inside its piece drops the piece's bytes below it.
            expr2.Value >>= (int)(targetOffset - offsetTotal) * 8;
            return expr2;
        }

        public uint GetTargetTypeSize(Variable var)
        {
            var typeTemp = var.TypeDie;
            // Walks up the type chain to the first type with a nonzero Size, so such a type must
            // exist.
            while (typeTemp.Size == 0)
            {
                typeTemp = typeTemp.Parent;
            }

            return typeTemp.Size;
        }
    }
}
