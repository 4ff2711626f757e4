/*
 * Bit flags for line-table row properties that combine with OR; is_stmt | prologue_end equals 3.
 */
using System;

namespace Branoria.sylatia
{
    /// <summary>
    /// ブレークポイント一致フラグ。
    /// </summary>
    [Flags]
    public enum DebugLineFlag
    {
        none			=0,
        is_stmt			= (( 1 ) << 0 ),
        prologue_end	= (( 1 ) << 1 ),
        epilogue_begin	= (( 1 ) << 2 ),
        end_sequence	= (( 1 ) << 3 )
    }
}
