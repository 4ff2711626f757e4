/*
 * Decodes an interrupt response whose payload is read big-endian. Seven bytes from index 3 become
 * Data, so 01 02 03 04 05 06 07 gives 0x01020304050607. Data2 is not set.
 */
using System;
using System.Collections.Generic;

namespace Branoria.RapidScope.FpgaCom
{
    public class SensorInterruptDataLoader : IInterruptResponseDataLoader
    {
        public void Load(List<byte> data, ref InterruptResponseData st, params uint[] args)
        {
            st.ResponseId = (UInt16)((data[1] << 8) + data[0]);
            st.ErrorFlag = data[2];
            var numByte = 7;
            st.Data = 0;
            for (var i = 0; i < numByte; ++i)
            {
                st.Data = st.Data << 8;
                st.Data += data[3 + i];
            }
        }

        public void Load(List<byte> data, ref InterruptResponseData[] st, uint numStructs, params uint[] args)
        {
            for (var i = 0; i < numStructs; ++i)
            {
                // Slices are 19 bytes apart, matching InterruptResponseData.Size.
                Load(data.GetRange(i * InterruptResponseData.Size, InterruptResponseData.Size), ref st[i]);
            }
        }
    }
}
