/*
 * Decode interrupt responses whose payload is either length-prefixed (V1) or a fixed eight bytes
 * (V2), both little-endian after a two-byte little-endian ID. The V1 loader reads the error flag
 * at 2 and a length byte at 3, then reads that many bytes from index 4, at most 8. The V2 loader
 * reads bytes 2..9 with no flag or length.
 */
using System;
using System.Collections.Generic;
namespace Branoria.RapidScope.FpgaCom
{
    public class SonarI2cInterruptDataLoader : IInterruptResponseDataLoader
    {
        public void Load(List<byte> data, ref InterruptResponseData st, params uint[] args)
        {
            st.ResponseId = (UInt16)((data[1] << 8) + data[0]);
            st.ErrorFlag = data[2];
            // Length 3 with bytes 0x10 0x20 0x30 gives 0x302010. Length 0 leaves Data at 0, and
            // any length above 8 reads only 8 bytes.
            var length = Math.Min((byte)8, data[3]);
            st.Data = 0x0000000000000000;
            for (var i = 0; i < length; ++i)
            {
                st.Data += (ulong)data[4 + i] << 8 * i;
            }
        }

        public void Load(List<byte> data, ref InterruptResponseData[] st, uint numStructs, params uint[] args)
        {
            for (var i = 0; i < numStructs; ++i)
            {
                Load(data.GetRange(i * InterruptResponseData.Size, InterruptResponseData.Size), ref st[i]);
            }
        }
    }

    public class SonarI2cInterruptDataV2Loader : IInterruptResponseDataV2Loader
    {
        public void Load(List<byte> data, ref InterruptResponseDataV2 st, params uint[] args)
        {
            st.ResponseId = (UInt16)((data[1] << 8) + data[0]);
            st.Data = 0x0000000000000000;
            for (var i = 0; i < 8; ++i)
            {
                st.Data += (ulong)data[2 + i] << 8 * i;
            }
        }

        public void Load(List<byte> data, ref InterruptResponseDataV2[] st, uint numStructs, params uint[] args)
        {
            for (var i = 0; i < numStructs; ++i)
            {
                // Slices are 18 bytes apart, which is InterruptResponseDataV2.RequireedSize.
                Load(data.GetRange(i * InterruptResponseDataV2.RequireedSize, InterruptResponseDataV2.RequireedSize), ref st[i]);
            }
        }
    }
}
