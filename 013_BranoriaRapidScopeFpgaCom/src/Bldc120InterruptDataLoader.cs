/*
 * Decodes one interrupt-response frame into InterruptResponseData. FocI2cSettings decides what
 * follows the ID and error flag: an optional ID byte, an optional size byte, up to eight data
 * bytes and an optional byte-sum checksum. The array overload cuts the input into 19-byte slices
 * and decodes each slice in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branoria.RapidScope.FpgaCom
{
    public class FocI2cSettings
    {
        /// <summary>
        /// Byte count used when the frame carries no size byte of its own.
        /// </summary>
        public int LastDataSize { get; set; }
        public bool HasRxID { get; set; }
        public bool HasDataSize { get; set; }
        public bool HasCheckSum { get; set; }
    }

    public class Bldc120InterruptDataLoader : IInterruptResponseDataLoader
    {
        private readonly FocI2cSettings i2cSettings;

        public Bldc120InterruptDataLoader(FocI2cSettings i2cSettings)
        {
            this.i2cSettings = i2cSettings;
        }

        public void Load(List<byte> data, ref InterruptResponseData st, params uint[] args)
        {
            st.ResponseId = (UInt16)((data[1] << 8) + data[0]);
            st.ErrorFlag = data[2];
            // Data begins after the two ID bytes and the error flag, and one byte later when
            // HasRxID is set.
            var startIndex = i2cSettings.HasRxID ? 4 : 3;
            var bytes = new byte[8];
            var dataSize = i2cSettings.LastDataSize;
            if (i2cSettings.HasDataSize)
            {
                dataSize = data[startIndex];
                startIndex++;
            }

            // A size above 8 returns early, with ResponseId and ErrorFlag set but Data left
            // untouched.
            if (bytes.Length < dataSize)
            {
                return;
            }
            data.CopyTo(startIndex, bytes, 0, dataSize);

            // Unused high bytes stay zero, so dataSize 2 with bytes 0x34 0x12 gives 0x1234 on a
            // little-endian host.
            st.Data = BitConverter.ToUInt64(bytes, 0);

            if (i2cSettings.HasCheckSum)
            {
                // With HasRxID, HasDataSize and dataSize 2, startIndex is 5, the checksum is at
                // index 7, and bytes 3..6 are summed modulo 256.
                var checkSum = data[dataSize + startIndex];

                if (checkSum != data.GetRange(3, dataSize + startIndex - 3).Aggregate((d , nextD) => (byte)(d + nextD)))
                {
                    throw new FpgaDataBrokenException( $"Interrupt Response CheckSum Error: Response{data.GetRange(3, dataSize + startIndex - 3).Select(d => d.ToString()).Aggregate((d, nextD) => d + " " + nextD)}, CheckSum{checkSum}");
                }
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
}
