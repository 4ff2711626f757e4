/*
 * Parses raw 510-byte packets into DataPacket or DataPacketV2. Each loader reads the fixed header
 * fields and passes the interrupt-response bytes to an injected interrupt loader. It then checks
 * the 0x02 start and 0x1A end markers, and if either is wrong it logs the packet and throws
 * FpgaDataBrokenException. DataPacketLoader and DataPacketV2Loader next ask an injected main-loop
 * loader for a record count and decode that many records from the data area.
 * DataPacketLoaderLogger logs every packet in full instead. The array overloads split a buffer
 * into consecutive 510-byte packets and parse each in turn.
 */
using System;
using System.Collections.Generic;
using Branoria.Util;

namespace Branoria.RapidScope.FpgaCom
{
    /// <summary>
    /// Either injected loader may be null, and the matching part of the packet is then left
    /// untouched.
    /// </summary>
    public class DataPacketLoader : IStructLoader<DataPacket>
    {
        private IInterruptResponseDataLoader _interruptResponseLoader;
        private IMainLoopDataLoader _mainLoopDataLoader;

        public DataPacketLoader(IInterruptResponseDataLoader interruptResponseLoader, IMainLoopDataLoader mainLoopDataLoader)
        {
            _interruptResponseLoader = interruptResponseLoader;
            _mainLoopDataLoader = mainLoopDataLoader;
        }

        /// <summary>
        /// Expects at least 510 bytes with the packet at index 0. Every field is read before the
        /// marker check so that the error log can show them all.
        /// </summary>
        public void Load(List<byte> data, ref DataPacket packet, params uint[] args)
        {
            packet.SOF = data[0];
            packet.EOF = data[509];
            // Two-byte fields are little-endian, so bytes 0x10 0x02 at offsets 1..2 give 0x0210.
            packet.Length = (UInt16)((data[2] << 8) + data[1]);
            packet.ResetFlag = data[3];

            if (_interruptResponseLoader != null)
            {
                // The slice holds only the 19 interrupt bytes, so the interrupt loader indexes
                // them from 0.
                _interruptResponseLoader.Load(data.GetRange(4, InterruptResponseData.Size), ref packet.InterruptResponse, 1); // ここで直接使ってるのはアレだ･･･
            }
            // The interrupt block ends at 22, so the main-loop response fields resume at offset
            // 23.
            packet.ResponseId = (UInt16)((data[24] << 8) + data[23]);
            packet.ErrorFlag = data[25];
            packet.BufferEmpty = data[26];
            packet.BufferOverflow = data[27];
            // Joining the bytes as hex text from the highest offset down gives a little-endian
            // read: bytes 0x10 0x00 0x00 0x00 at 28..31 become "00000010", which is 16.
            packet.SramCapa = UInt32.Parse(data[31].ToString("X2") + data[30].ToString("X2") + data[29].ToString("X2") + data[28].ToString("X2"), System.Globalization.NumberStyles.HexNumber);
            packet.AddrStart = UInt32.Parse(data[35].ToString("X2") + data[34].ToString("X2") + data[33].ToString("X2") + data[32].ToString("X2"), System.Globalization.NumberStyles.HexNumber);
            packet.AddrEnd = UInt32.Parse(data[39].ToString("X2") + data[38].ToString("X2") + data[37].ToString("X2") + data[36].ToString("X2"), System.Globalization.NumberStyles.HexNumber);
            packet.AddrReadPoint = UInt32.Parse(data[43].ToString("X2") + data[42].ToString("X2") + data[41].ToString("X2") + data[40].ToString("X2"), System.Globalization.NumberStyles.HexNumber);

            // Copies the 464-byte data area at offsets 44..507 so that the main-loop loader can
            // index it from 0.
            List<byte> MainLoopDataBuffer = new List<byte>(data.GetRange(44, DataPacket.BufferSize));


            // SOF must be 0x02 and EOF 0x1A; anything else stops parsing before any main-loop
            // record is decoded.
            if ((packet.SOF != 0x02) || (packet.EOF != 0x1A))
            {
                Logger.InfoFormat("Received Data Broken Error. Data Receive Stopped.");
                Logger.InfoFormat("  SOF:0x{0:X2}, Length:0x{1:X2}, ResetFlag:0x{2:X2}, ErrorFlag:0x{3:X2}"
                    , packet.SOF, packet.Length, packet.ResetFlag, packet.ErrorFlag);
                Logger.InfoFormat("  Buffer.RequestId:0x{0:X2}, Buffer.ErroFlag:0x{1:X2} ,Buffer.Data:0x{2:X2}"
                    , packet.InterruptResponse.ResponseId, packet.InterruptResponse.ErrorFlag, packet.InterruptResponse.Data);
                Logger.InfoFormat("  RequestId:0x{0:X2}, BufferEmpty:0x{1:X2}, BufferOverFlow:0x{2:X2}"
                    , packet.ResponseId, packet.BufferEmpty, packet.BufferOverflow);
                Logger.InfoFormat("  SramCapa:0x{0:X2}, AddrStart:0x{1:X2}, AddrEnd:0x{2:X2}, ReadPoint:0x{3:X2}, EOF:0x{4:X2}"
                    , packet.SramCapa, packet.AddrStart, packet.AddrEnd, packet.AddrReadPoint, packet.EOF);
                var stringBuilder = new System.Text.StringBuilder();
                // Dumps the data area at eight bytes per log line, each line prefixed with the
                // index of its first byte.
                for (int i = 0; i < MainLoopDataBuffer.Count; i++)
                {
                    if (i % 8 == 0)
                    {
                        stringBuilder.AppendFormat("Data[{0,3}-]: ", i);
                    }
                    // The format uses only argument 1, the byte; i is passed but not printed.
                    stringBuilder.AppendFormat("0x{1:X2}, ", i, MainLoopDataBuffer[i]);

                    if (i % 8 == 7)
                    {
                        Logger.InfoFormat("  {0}", stringBuilder.ToString());
                        stringBuilder = new System.Text.StringBuilder();
                    }
                }
                // Flushes a partly filled last line; with 464 bytes this line is empty, since 464
                // is a multiple of 8.
                Logger.InfoFormat("  {0}", stringBuilder.ToString());

                throw new FpgaDataBrokenException(string.Format("Data Packet Error: SOF: 0x{0:x2} EOF: 0x{1:x2}", packet.SOF, packet.EOF));
            }

            if (_mainLoopDataLoader != null)
            {
                // The count is derived from the SRAM addresses parsed above, so those fields must
                // be set first.
                var numMainLoopData = _mainLoopDataLoader.GetNumData(ref packet);
                var mainLoopDataArray = new MainLoopData[numMainLoopData];
                if (0 < numMainLoopData)
                {
                    // BufferOverflow goes in as args[0], which NormalMainLoopDataLoader reads as
                    // its overflow flag.
                    _mainLoopDataLoader.Load(MainLoopDataBuffer, ref mainLoopDataArray, numMainLoopData, packet.BufferOverflow);
                    packet.MainLoopDataList = new List<MainLoopData>(mainLoopDataArray);
                }
                else
                {
                    // A zero count gives an empty list rather than null.
                    packet.MainLoopDataList = new List<MainLoopData>() { };
                }
            }
        }

        /// <summary>
        /// Packet i is taken from offset 510 * i, so data must hold at least numPackets * 510 bytes
        /// or GetRange throws; args are not passed on.
        /// </summary>
        public void Load(List<byte> data, ref DataPacket[] packets, uint numPackets, params uint[] args)
        {
            for (var i = 0; i < numPackets; ++i)
            {
                // Passing ref packets[i] writes each parsed packet straight into the caller's
                // array element.
                Load(data.GetRange(DataPacket.RequireedSize * i, DataPacket.RequireedSize), ref packets[i]);
            }
        }
    }



    /// <summary>
    /// Parses a DataPacket in the same way as DataPacketLoader but logs every packet, good or bad,
    /// and does not build MainLoopDataList.
    /// </summary>
    public class DataPacketLoaderLogger : IStructLoader<DataPacket>
    {
        private IInterruptResponseDataLoader _interruptResponseLoader;
        private IMainLoopDataLoader _mainLoopDataLoader;

        public DataPacketLoaderLogger(IInterruptResponseDataLoader interruptResponseLoader, IMainLoopDataLoader mainLoopDataLoader)
        {
            _interruptResponseLoader = interruptResponseLoader;
            _mainLoopDataLoader = mainLoopDataLoader;
        }

        public void Load(List<byte> data, ref DataPacket packet, params uint[] args)
        {
            packet.SOF = data[0];
            packet.EOF = data[509];
            packet.Length = (UInt16)((data[2] << 8) + data[1]);
            packet.ResetFlag = data[3];

            if (_interruptResponseLoader != null)
            {
                _interruptResponseLoader.Load(data.GetRange(4, InterruptResponseData.Size), ref packet.InterruptResponse, 1); // ここで直接使ってるのはアレだ･･･
            }
            packet.ResponseId = (UInt16)((data[24] << 8) + data[23]);
            packet.ErrorFlag = data[25];
            packet.BufferEmpty = data[26];
            packet.BufferOverflow = data[27];
            packet.SramCapa = UInt32.Parse(data[31].ToString("X2") + data[30].ToString("X2") + data[29].ToString("X2") + data[28].ToString("X2"), System.Globalization.NumberStyles.HexNumber);
            packet.AddrStart = UInt32.Parse(data[35].ToString("X2") + data[34].ToString("X2") + data[33].ToString("X2") + data[32].ToString("X2"), System.Globalization.NumberStyles.HexNumber);
            packet.AddrEnd = UInt32.Parse(data[39].ToString("X2") + data[38].ToString("X2") + data[37].ToString("X2") + data[36].ToString("X2"), System.Globalization.NumberStyles.HexNumber);
            packet.AddrReadPoint = UInt32.Parse(data[43].ToString("X2") + data[42].ToString("X2") + data[41].ToString("X2") + data[40].ToString("X2"), System.Globalization.NumberStyles.HexNumber);


            // ログ出力
            Logger.InfoFormat("  SOF:0x{0:X2}, Length:0x{1:X2}, ResetFlag:0x{2:X2}"
                , packet.SOF, packet.Length, packet.ResetFlag);
            Logger.InfoFormat("  Buffer.RequestId:0x{0:X2}, Buffer.ErroFlag:0x{1:X2} ,Buffer.Data:0x{2:X2}"
                , packet.InterruptResponse.ResponseId, packet.InterruptResponse.ErrorFlag, packet.InterruptResponse.Data);
            Logger.InfoFormat("  RequestId:0x{0:X2}, BufferEmpty:0x{1:X2}, BufferOverFlow:0x{2:X2}"
                , packet.ResponseId, packet.BufferEmpty, packet.BufferOverflow);
            Logger.InfoFormat("  SramCapa:0x{0:X2}, AddrStart:0x{1:X2}, AddrEnd:0x{2:X2}, ReadPoint:0x{3:X2}, EOF:0x{4:X2}"
                , packet.SramCapa, packet.AddrStart, packet.AddrEnd, packet.AddrReadPoint, packet.EOF);
            var stringBuilder = new System.Text.StringBuilder();
            // Dumps every byte from offset 44 to the end of the given list, so with a 510-byte
            // slice the last line also shows the bytes at 508 and 509.
            for (int i = 0; i < (data.Count - 44); i++)
            {
                if (i % 8 == 0)
                {
                    stringBuilder.AppendFormat("Data[{0,3}-]: ", i);
                }
                stringBuilder.AppendFormat("0x{1:X2}, ", i, data[i + 44]);

                if (i % 8 == 7)
                {
                    Logger.InfoFormat("  {0}", stringBuilder.ToString());
                    stringBuilder = new System.Text.StringBuilder();
                }
            }
            Logger.InfoFormat("  {0}", stringBuilder.ToString());


            // The marker check comes after the log, so a broken packet is logged in full once
            // before the exception is thrown.
            if ((packet.SOF != 0x02) || (packet.EOF != 0x1A))
            {
                Logger.InfoFormat("Error!! Received Data Broken!!");

                throw new FpgaDataBrokenException(string.Format("Data Packet Error: SOF: 0x{0:x2} EOF: 0x{1:x2}", packet.SOF, packet.EOF));
            }
            // Reached only when both markers match.
            Logger.InfoFormat("Receive Data Success.");
        }

        public void Load(List<byte> data, ref DataPacket[] packets, uint numPackets, params uint[] args)
        {
            for (var i = 0; i < numPackets; ++i)
            {
                // Uses the same 510-byte stride as DataPacketLoader.
                Load(data.GetRange(DataPacket.RequireedSize * i, DataPacket.RequireedSize), ref packets[i]);
            }
        }
    }


    /// <summary>
    /// V2 layout: EOF is at offset 508, the header carries separate interrupt and main-loop IDs and
    /// error PCs, and the data area starts at 52.
    /// </summary>
    public class DataPacketV2Loader : IStructLoader<DataPacketV2>
    {
        private IInterruptResponseDataV2Loader _interruptResponseLoader;
        private IMainLoopDataV2Loader _mainLoopDataLoader;

        public DataPacketV2Loader(IInterruptResponseDataV2Loader interruptResponseLoader, IMainLoopDataV2Loader mainLoopDataLoader)
        {
            _interruptResponseLoader = interruptResponseLoader;
            _mainLoopDataLoader = mainLoopDataLoader;
        }

        public void Load(List<byte> data, ref DataPacketV2 packet, params uint[] args)
        {
            packet.SOF = data[0];
            // The V2 end marker is read one byte earlier than in V1.
            packet.EOF = data[508];
            packet.Length = (UInt16)((data[2] << 8) + data[1]);
            packet.ResetFlag = data[3];
            // Each ID and PC is a little-endian pair, so bytes 0x05 0x00 at 4..5 give 5.
            packet.InterruptResponseId = (UInt16)((data[5] << 8) + data[4]);
            packet.InterruptErrorPc = (UInt16)((data[7] << 8) + data[6]);
            packet.InterruptErrorFlag = data[8];
            packet.MainLoopResponseId = (UInt16)((data[10] << 8) + data[9]);
            packet.MainLoopErrorPc = (UInt16)((data[12] << 8) + data[11]);
            packet.MainLoopErrorFlag = data[13];

            if (_interruptResponseLoader != null)
            {
                // The V2 interrupt loader decodes the 18-byte slice that starts at offset 4.
                _interruptResponseLoader.Load(data.GetRange(4, InterruptResponseDataV2.RequireedSize), ref packet.InterruptResponse, 1); // ここで直接使ってるのはアレだ･･･
            }
            // The SRAM status and the four 32-bit addresses follow at 32..51, decoded
            // little-endian in the same way as in the V1 loader.
            packet.SramResponseId = (UInt16)((data[33] << 8) + data[32]);
            packet.BufferEmpty = data[34];
            packet.BufferOverflow = data[35];
            packet.SramCapa = UInt32.Parse(data[39].ToString("X2") + data[38].ToString("X2") + data[37].ToString("X2") + data[36].ToString("X2"), System.Globalization.NumberStyles.HexNumber);
            packet.AddrStart = UInt32.Parse(data[43].ToString("X2") + data[42].ToString("X2") + data[41].ToString("X2") + data[40].ToString("X2"), System.Globalization.NumberStyles.HexNumber);
            packet.AddrEnd = UInt32.Parse(data[47].ToString("X2") + data[46].ToString("X2") + data[45].ToString("X2") + data[44].ToString("X2"), System.Globalization.NumberStyles.HexNumber);
            packet.AddrReadPoint = UInt32.Parse(data[51].ToString("X2") + data[50].ToString("X2") + data[49].ToString("X2") + data[48].ToString("X2"), System.Globalization.NumberStyles.HexNumber);

            // 456 bytes at offsets 52..507.
            List<byte> MainLoopDataBuffer = new List<byte>(data.GetRange(52, DataPacketV2.BufferSize));

            if ((packet.SOF != 0x02) || (packet.EOF != 0x1A))
            {
                Logger.InfoFormat("Received Data Broken Error. Data Receive Sotpped.");
                Logger.InfoFormat("  SOF:0x{0:X2}, Length:0x{1:X2}, ResetFlag:0x{2:X2}", packet.SOF, packet.Length, packet.ResetFlag);
                Logger.InfoFormat("  Buffer.RequestId:0x{0:X2}, Buffer.Data:0x{1:X2}", packet.InterruptResponse.ResponseId, packet.InterruptResponse.Data);
                Logger.InfoFormat("  IntRequestId:0x{0:X2}, IntErrorPc:0x{1:X2}, IntErrorFlag:0x{2:X2}", packet.InterruptResponseId, packet.InterruptErrorPc, packet.InterruptErrorFlag);
                Logger.InfoFormat("  MainRequestId:0x{0:X2}, MainErrorPc:0x{1:X2}, MainErrorFlag:0x{2:X2}", packet.MainLoopResponseId, packet.MainLoopErrorPc, packet.MainLoopErrorFlag);
                Logger.InfoFormat("  SramRequestId:0x{0:X2}, BufferEmpty:0x{1:X2}, BufferOverFlow:0x{2:X2}", packet.SramResponseId, packet.BufferEmpty, packet.BufferOverflow);
                Logger.InfoFormat("  SramCapa:0x{0:X2}, AddrStart:0x{1:X2}, AddrEnd:0x{2:X2}, ReadPoint:0x{3:X2}, EOF:0x{4:X2}"
                    , packet.SramCapa, packet.AddrStart, packet.AddrEnd, packet.AddrReadPoint, packet.EOF);
                var stringBuilder = new System.Text.StringBuilder();
                // The same eight-bytes-per-line dump as in V1, over the 456-byte V2 area.
                for (int i = 0; i < MainLoopDataBuffer.Count; i++)
                {
                    if (i % 8 == 0)
                    {
                        stringBuilder.AppendFormat("Data[{0,3}-]: ", i);
                    }
                    stringBuilder.AppendFormat("0x{1:X2}, ", i, MainLoopDataBuffer[i]);

                    if (i % 8 == 7)
                    {
                        Logger.InfoFormat("  {0}", stringBuilder.ToString());
                        stringBuilder = new System.Text.StringBuilder();
                    }
                }
                Logger.InfoFormat("  {0}", stringBuilder.ToString());

                throw new FpgaDataBrokenException(string.Format("Data Packet Error: SOF: 0x{0:x2} EOF: 0x{1:x2}", packet.SOF, packet.EOF));
            }

            if (_mainLoopDataLoader != null)
            {
                // There is no zero check here: a count of 0 still calls Load with an empty array
                // and produces an empty list.
                var numMainLoopData = _mainLoopDataLoader.GetNumData(ref packet);
                var mainLoopDataArray = new MainLoopDataV2[numMainLoopData];
                _mainLoopDataLoader.Load(MainLoopDataBuffer, ref mainLoopDataArray, numMainLoopData, packet.BufferOverflow);
                packet.MainLoopDataList = new List<MainLoopDataV2>(mainLoopDataArray);
            }
        }

        public void Load(List<byte> data, ref DataPacketV2[] packets, uint numPackets, params uint[] args)
        {
            for (var i = 0; i < numPackets; ++i)
            {
                // The stride is the V1 RequireedSize, which is also 510.
                Load(data.GetRange(DataPacket.RequireedSize * i, DataPacket.RequireedSize), ref packets[i]);
            }
        }
    }
}
