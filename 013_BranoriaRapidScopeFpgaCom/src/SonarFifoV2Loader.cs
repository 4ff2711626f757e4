/*
 * Turns sonar FIFO bytes into MainLoopDataV2 records of four bytes each. GetNumData sizes a batch
 * from a packet's read and end addresses, and the array Load then decodes that many records; the
 * single-record Load does nothing.
 */
using System.Collections.Generic;

namespace Branoria.RapidScope.FpgaCom
{
    public class SonarFifoV2Loader : IMainLoopDataV2Loader, IStructLoader<MainLoopDataV2>
    {
        private readonly int MaxDataPerFrame = 116;
        public void Load(List<byte> data, ref MainLoopDataV2 st, params uint[] args)
        {
        }

        public void Load(List<byte> data, ref MainLoopDataV2[] structs, uint numData, params uint[] args)
        {
            for(int i=0; i < numData; i++)
            {
                byte baseTimeLow = data[2 + i * 4];
                byte baseTimeHigh = data[3 + i * 4];

                // Byte 2 is the high byte here, whereas Data below takes byte 1 as high.
                structs[i].TimeCount = ((uint)baseTimeLow << 8) | baseTimeHigh;
                structs[i].Ch = 1;
                structs[i].Data = (ushort)((data[1 + i * 4] << 8) + data[0+i*4]);
            }
        }
        public uint GetNumData(ref DataPacketV2 packet)
        {
            uint numData;
            if(packet.AddrEnd < packet.AddrReadPoint)
            {
                // Wraparound case: capacity 1024, read point 1000 and end 40 give 64 bytes, so 16
                // records.
                numData = packet.SramCapa - packet.AddrReadPoint + packet.AddrEnd;
                numData /= 4;
            }
            else
            {
                numData = packet.AddrEnd - packet.AddrReadPoint;
                numData /= 4;
            }
            // Caps each batch at 116 records.
            if (numData > MaxDataPerFrame) numData = (uint)MaxDataPerFrame;

            return numData;
        }
    }
}
