/*
 * Decodes a FIFO of 4-byte samples into MainLoopData. Each sample holds two little-endian data
 * bytes, then a time count with its high byte first. The channel is always 1 and args are ignored.
 * GetNumData turns the SRAM address span into a sample count.
 */
using System;
using System.Collections.Generic;

namespace Branoria.RapidScope.FpgaCom
{
    public class SonarFifoLoader : IMainLoopDataLoader
    {
        /// <summary>
        /// 116 samples of 4 bytes fill exactly the 464-byte data area of a DataPacket.
        /// </summary>
        private readonly int MaxDataPerFrame = 116;

        public void Load(List<byte> data, ref MainLoopData st, params uint[] args)
        {
            throw new NotSupportedException();
        }

        public void Load(List<byte> data, ref MainLoopData[] structs, uint numData, params uint[] args)
        {
            for (var i = 0; i < numData; i++)
            {
                var timeMs = data[2 + (i * 4)];
                var timeLow = data[3 + (i * 4)];
                // Bytes 0x01 0x2C at +2..+3 give a TimeCount of 0x012C, which is 300.
                structs[i].TimeCount = (uint)(timeMs << 8) | timeLow;
                structs[i].Ch = 1;
                structs[i].Data = (ushort)((data[1 + (i * 4)] << 8) + data[0 + (i * 4)]);
            }
        }

        public uint GetNumData(ref DataPacket packet)
        {
            uint numLoopData;
            if (packet.AddrEnd < packet.AddrReadPoint)
            {
                // In the wrapped case, unlike the normal loader, the count has no +1 on SramCapa.
                numLoopData = (packet.SramCapa - packet.AddrReadPoint + packet.AddrEnd) / 4;
            }
            else
            {
                // A read point of 100 and an end of 180 give 80 / 4 = 20 samples.
                numLoopData = (packet.AddrEnd - packet.AddrReadPoint) / 4;
            }

            if (MaxDataPerFrame < numLoopData)
            {
                numLoopData = (uint)MaxDataPerFrame;
            }

            return numLoopData;
        }
    }
}
