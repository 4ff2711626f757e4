/*
 * Handles DW_OP_piece: it tags the top entry with a piece size, so the stack can later be read as
 * a sequence of pieces in push order. When there is no untagged entry to tag, it pushes an
 * OptimizedOut entry of that size instead, which holds a piece with no location.
 */
using System;
using System.Text.RegularExpressions;

namespace Branoria.sylatia
{
    class DW_OP_piece : DwarfOperationBase
    {
        private Regex _operationRegex = new Regex(@"DW_OP_piece\s+(0x[A-Fa-f0-9]+)");

        protected override Regex GetRegex()
        {
            return _operationRegex;
        }

        public override void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie)
        {
            var pieceSize = Convert.ToUInt32(BackReference[1], 16);
            DwarfExpressionResult expr;
            // An empty stack means no location came before this piece.
            if (stack.Count > 0)
            {
                expr = stack.Pop();
                if (!expr.IsPieced)
                {
                    expr.IsPieced = true;
                    expr.PieceSize = pieceSize;
                    stack.Push(expr);
                }
                else
                {
                    // The top entry already belongs to an earlier piece, so it goes back unchanged
                    // and a new OptimizedOut entry fills this piece. For example, reg R1, piece
                    // 0x2, piece 0x2 leaves R1 tagged with 2 beneath a 2-byte OptimizedOut entry.
                    stack.Push(expr);
                    var piecedExpr = new DwarfExpressionResult(DwarfExpressionResultType.OptimizedOut, pieceSize, 0);
                    stack.Push(piecedExpr);
                }
            }
            else
            {
                expr = new DwarfExpressionResult(DwarfExpressionResultType.OptimizedOut, pieceSize, 0);
                stack.Push(expr);
            }
        }
    }
}
