/*
 * Decodes the 19-byte V1 interrupt response: a little-endian ID at 0..1, the error flag at 2, and
 * two little-endian 64-bit values at 3..10 and 11..18.
 */
using System;
using System.Collections.Generic;

namespace Branoria.RapidScope.FpgaCom
{
    public class NormalInterruptDataLoader : IInterruptResponseDataLoader
    {
        public void Load(List<byte> data, ref InterruptResponseData st, params uint[] args)
        {
            st.ResponseId = (UInt16)((data[1] << 8) + data[0]);
            st.ErrorFlag = data[2];
            st.Data = LoadUInt64(data, 3);
            st.Data2 = LoadUInt64(data, 11);
        }

        /// <summary>
        /// Builds the low and high 32-bit halves from four bytes each, so 01 00 00 00 02 00 00 00
        /// gives 0x0000000200000001. Data must hold start + 8 bytes.
        /// </summary>
        protected UInt64 LoadUInt64(List<byte> data, int start)
        {
            var MsbUint32 = (UInt32)0;
            var LsbUint32 = (UInt32)0;
            for (var i = 0; i < 4; ++i)
            {
                LsbUint32 = LsbUint32 | ((UInt32)data[start + i] << 8 * i);
            }
            for (var i = 0; i < 4; ++i)
            {
                MsbUint32 = MsbUint32 | ((UInt32)data[start + 4 + i] << 8 * i);
            }

            var res = ((UInt64)MsbUint32 << 32) | LsbUint32;
            return res;
        }

        public void Load(List<byte> data, ref InterruptResponseData[] st, uint numStructs, params uint[] args)
        {
            for (var i = 0; i < numStructs; ++i)
            {
                // Records sit back to back, 19 bytes apart.
                Load(data.GetRange(i * InterruptResponseData.Size, InterruptResponseData.Size), ref st[i]);
            }
        }
    }
}
