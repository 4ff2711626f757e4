/*
 * Decodes the 18-byte V2 interrupt response: a little-endian ID at 0..1, then a little-endian
 * 64-bit value at 2..9. The array overload decodes slices 18 bytes apart.
 */
using System;
using System.Collections.Generic;

namespace Branoria.RapidScope.FpgaCom
{
    public class NormalInterruptDataV2Loader : IInterruptResponseDataV2Loader
    {
        public void Load(List<byte> data, ref InterruptResponseDataV2 st, params uint[] args)
        {
            st.ResponseId = (UInt16)((data[1] << 8) + data[0]);
            st.Data = 0x0000000000000000;
            for (var i = 0; i < 8; ++i)
            {
                // The shifted bytes never overlap, so the addition works like a bitwise OR.
                st.Data += (ulong)data[2 + i] << 8 * i;
            }
        }

        public void Load(List<byte> data, ref InterruptResponseDataV2[] st, uint numStructs, params uint[] args)
        {
            for (var i = 0; i < numStructs; ++i)
            {
                Load(data.GetRange(i * InterruptResponseDataV2.RequireedSize, InterruptResponseDataV2.RequireedSize), ref st[i]);
            }
        }
    }
}
