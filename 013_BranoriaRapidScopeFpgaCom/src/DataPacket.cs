/*
 * Define the fixed 510-byte packet layouts, V1 and V2, that the packet loaders fill. The trailing
 * comments give each field's byte offset, and BufferSize is the main-loop data area between the
 * header and the end marker.
 */
using System;
using System.Collections.Generic;

namespace Branoria.RapidScope.FpgaCom
{
    public struct DataPacket
    {
        public byte SOF;            //0
        public ushort Length;       //1
        public byte ResetFlag;      //3
        /// <summary>
        /// Takes up the 19 bytes at offsets 4..22, which is InterruptResponseData.Size.
        /// </summary>
        public InterruptResponseData InterruptResponse;  //4
        public ushort ResponseId;   //23
        public byte ErrorFlag;      //25
        public byte BufferEmpty;    //26
        public byte BufferOverflow; //27
        public UInt32 SramCapa;     //28
        public UInt32 AddrStart;    //32
        public UInt32 AddrEnd;      //36
        public UInt32 AddrReadPoint;//40
        /// <summary>
        /// DataPacketLoader fills this only when it has a main-loop loader; otherwise the field
        /// keeps its previous value.
        /// </summary>
        public List<MainLoopData> MainLoopDataList; //44
        public byte EOF;            //509
        public static readonly int RequiredBufferSize = 512;
        public static readonly int RequireedSize = 510;
        /// <summary>
        /// 510 - 46 = 464 bytes at offsets 44..507, so the area stops before the EOF byte at 509.
        /// </summary>
        public static readonly int BufferSize = RequireedSize - 46;
    }

    public struct DataPacketV2
    {
        public byte SOF;            //0
        public ushort Length;       //1
        public byte ResetFlag;      //3
        public ushort InterruptResponseId;  //4
        public ushort InterruptErrorPc;     //6
        public byte InterruptErrorFlag;     //8
        public ushort MainLoopResponseId;   //9
        public ushort MainLoopErrorPc;      //11
        public byte MainLoopErrorFlag;      //13
        public InterruptResponseDataV2 InterruptResponse;  //14
        public ushort SramResponseId;   //32
        public byte BufferEmpty;    //34
        public byte BufferOverflow; //35
        public UInt32 SramCapa;     //36
        public UInt32 AddrStart;    //40
        public UInt32 AddrEnd;      //44
        public UInt32 AddrReadPoint;//48
        public List<MainLoopDataV2> MainLoopDataList; //52
        public byte EOF;            //508
        public static readonly int RequiredBufferSize = 512;
        public static readonly int RequireedSize = 510;
        /// <summary>
        /// 510 - 54 = 456 bytes at offsets 52..507, just before the EOF byte at 508.
        /// </summary>
        public static readonly int BufferSize = RequireedSize - 54;
    }
}
