/*
 * Decodes the V1 main-loop area into 16-byte MainLoopData records. GetNumData derives the record
 * count from the SRAM ring-buffer addresses in a DataPacket and caps it at what one packet holds.
 * Load then reads that many records. After an overflow, Load first finds the record alignment with
 * GetStartPosition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Branoria.Util;

namespace Branoria.RapidScope.FpgaCom
{
    public class NormalMainLoopDataLoader : IMainLoopDataLoader
    {
        /// <summary>
        /// Indexes into the args of Load; only OverflowFlag is read here.
        /// </summary>
        public enum Parameter
        {
            OverflowFlag = 0,
            Size = 1
        }

        public void Load(List<byte> data, ref MainLoopData st, params uint[] args)
        {
            throw new NotSupportedException();
        }

        public virtual void Load(List<byte> data, ref MainLoopData[] structs, uint numData, params uint[] args)
        {
            // args[0] must be present; DataPacketLoader passes BufferOverflow there.
            var isOverflow = args[(int)Parameter.OverflowFlag] != 0;
            var startPosition = 0;
            if (isOverflow)
            {
                try
                {
                    startPosition = GetStartPosition(data, (int)(numData * MainLoopData.Size), (int)MainLoopData.Size, MainLoopData.StartMark);
                    // Drops the records that are cut off before the start. For start 5, (5+15)/16
                    // = 1 record is removed; a start of 0 gives 0, so nothing is removed.
                    numData -= (uint)((startPosition + MainLoopData.Size - 1) / MainLoopData.Size);
                }
                catch (FpgaDataBrokenException)
                {
                    // If no alignment is found, no records are decoded.
                    numData = 0;
                }
            }

            for (var i = 0; i < numData; ++i)
            {
                // Each record starts with the mark byte, then TimeCount little-endian at +1..+4,
                // Ch at +5, size at +6, offset at +7, and Data little-endian at +8..+11.
                var index = (int)(startPosition + i * MainLoopData.Size);
                structs[i].TimeCount = UInt32.Parse(data[4 + index].ToString("X2") + data[3 + index].ToString("X2") + data[2 + index].ToString("X2") + data[1 + index].ToString("X2")
                                    , System.Globalization.NumberStyles.HexNumber);
                structs[i].Ch = UInt16.Parse(data[5 + index].ToString("X2"), System.Globalization.NumberStyles.HexNumber);
                var size = data[6 + index];
                var offset = data[7 + index];
                structs[i].Data = UInt32.Parse(data[11 + index].ToString("X2") + data[10 + index].ToString("X2") + data[9 + index].ToString("X2") + data[8 + index].ToString("X2"),
                                    System.Globalization.NumberStyles.HexNumber);
                // Drops offset bytes, then keeps size bytes. Raw bytes 0x11 0x22 0x33 0x44 give
                // 0x44332211, and offset 1 with size 1 leaves 0x22; any other size keeps the
                // shifted value whole.
                structs[i].Data >>= offset * 8;
                if (size == 1)
                {
                    structs[i].Data &= 0xFF;
                }
                else if (size == 2)
                {
                    structs[i].Data &= 0xFFFF;
                }
            }
        }

        /// <summary>
        /// Returns the first offset 0..15 at which every 16th byte of the first numData bytes
        /// equals 0x55; an empty range matches at 0.
        /// </summary>
        protected virtual int GetStartPosition(List<byte> data, int numData , int structSize, int startMark)
        {
            var dataRange = data.GetRange(0, numData);
            for (var i = 0; i < MainLoopData.Size; ++i)
            {
                if (dataRange.Where((d, index) => ((index - i) % MainLoopData.Size) == 0).All(d => d == MainLoopData.StartMark))
                {
                    return i;
                }
            }
            throw new FpgaDataBrokenException(string.Format("Main Loop Data Error. Missing Main Loop Data start position.: {0}"
                , data.Select(d => string.Format("0x{0:x}", d)).Aggregate((d, nextD) => d + " " + nextD)));
        }

        /// <summary>
        /// Counts bytes from the read point to the end address, wrapping past SramCapa: SramCapa
        /// 0x3FF, read point 0x3F0 and end 0x20 give (1024 - 1008 + 32) / 16 = 3 records.
        /// </summary>
        public UInt32 GetNumData(ref DataPacket packet)
        {
            UInt32 numLoopData;
            if (packet.AddrEnd < packet.AddrReadPoint)
            {
                numLoopData = (packet.SramCapa + 1 - packet.AddrReadPoint + packet.AddrEnd) / MainLoopData.Size;
            }
            else
            {
                numLoopData = (packet.AddrEnd - packet.AddrReadPoint) / MainLoopData.Size;
            }

            // Caps the count at 464 / 16 = 29 records, the size of one packet's data area.
            if (DataPacket.BufferSize < (numLoopData * MainLoopData.Size))
            {
                numLoopData = (UInt32)DataPacket.BufferSize / MainLoopData.Size;
            }

            return numLoopData;
        }
    }
}
