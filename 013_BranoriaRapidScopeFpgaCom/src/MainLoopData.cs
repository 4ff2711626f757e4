/*
 * Define a decoded main-loop sample, holding a time count, channel and data, in V1 and V2 forms.
 * ToString prints the time as ten zero-padded digits and the data as at least four hex digits.
 */
using System;

namespace Branoria.RapidScope.FpgaCom
{
    public struct MainLoopData
    {
        public UInt32 TimeCount;
        public UInt16 Ch;
        public UInt32 Data;

        /// <summary>
        /// Bytes per record in the V1 data area, so 464 / 16 = 29 records fit in one packet.
        /// </summary>
        public static readonly UInt32 Size = 16;
        public static readonly byte StartMark = 0x55; // 5555 || 5556;

        public override string ToString()
        {
            return string.Format("Time:{0:D10}, Ch:{1}, Data:0x{2:X4}", TimeCount, Ch, Data);
        }
    }

    public struct MainLoopDataV2
    {
        public UInt32 TimeCount;
        public UInt16 Ch;
        public UInt32 Data;

        public static readonly UInt32 Size = 12;
        public static readonly byte StartMark = 0x55; // 5555 || 5556;

        public override string ToString()
        {
            return string.Format("Time:{0:D10}, Ch:{1}, Data:0x{2:X4}", TimeCount, Ch, Data);
        }
    }
}
