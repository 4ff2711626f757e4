/*
 * Turns one page's worth of a memory sequence template into a concrete SequenceList plus the bytes
 * to send, then decodes the device's reply with the same template. Prepare walks the template,
 * filling writeBuffer with address bytes and with data bytes from the data stream, and counts in
 * SizeRead the bytes the reply will hold. ParseResponse rewinds the data stream and walks the
 * template again to pick out read bytes and check status bytes. Each instance holds one page's
 * state, and Prepare must run before ParseResponse.
 */
using System.IO;
using System.Collections.Generic;
using Branoria.MtLoader.DebugAdapter;

namespace Branoria.MtLoader.Memory
{
    class ProtocolSequencer
    {
        const int bufferSize = 512;

        public int Address { get; private set; }

        public byte[] WriteBuffer { get { return writeBuffer.ToArray(); } }
        MemoryStream writeBuffer;

        MemoryStream data;

        public int SizeToRead { get; private set; }

        public int SizeRead { get; private set; }
        /// <summary>
        /// Counts only bytes that carry memory data, while SizeRead also counts status bytes from
        /// Error steps.
        /// </summary>
        int sizeReadData;

        public int SizeToWrite { get; private set; }


        // ひとまとめに初期化するための private コンストラクタ
        ProtocolSequencer(int address, byte[] data, int offset, int sizeToWrite, int sizeToRead)
        {
            Address = address;
            SizeToRead = sizeToRead;
            SizeToWrite = sizeToWrite;
            writeBuffer = new MemoryStream();
            // The data stream is a window of sizeToWrite bytes starting at offset; in read mode it
            // is empty.
            this.data = new MemoryStream(data, offset, sizeToWrite);
        }

        public ProtocolSequencer(int address, byte[] data, int offset, int sizeToWrite) :
            this(address, data, offset, sizeToWrite, bufferSize)
        { }

        public ProtocolSequencer(int address, int sizeToRead) :
            this(address, new byte[0], 0, 0, sizeToRead)
        { }

        public ProtocolSequencer() :
            this(0, new byte[0], 0, 0, bufferSize)
        { }



        /// <summary> 独自形式のシーケンスを汎用の SequenceList に変換する。 </summary>
        public SequenceList Prepare(List<MemorySequence> sequences, bool invertMask)
        {
            SequenceList sequence = PrepareInternal(sequences, invertMask);
            // EndSequence is added only here, after the whole template is expanded, so the
            // recursive calls for loop bodies do not close their lists.
            sequence.EndSequence();
            return sequence;
        }

        SequenceList PrepareInternal(List<MemorySequence> sequences, bool invertMask)
        {
            SequenceList sequence = new SequenceList();
            byte[] buffer = new byte[0x100];

            for (int i = 0; i < sequences.Count; i++)
            {
                MemorySequence seq = sequences[i];
                switch (seq.Type)
                {
                    case CommandSequence.BufferTo:
                        writeBuffer.WriteByte((byte)data.ReadByte());
                        sequence.AddSequence(seq.Type, seq.Command, seq.Data, seq.Mask);
                        break;

                    case CommandSequence.BufferToWithOffset:
                        // Reads Offset+1 bytes, then seeks so the stream advances by Step in
                        // total, and sends the byte at Offset. With Offset 1 and Step 2 over 10 20
                        // 30 40, it sends 20 and the next step starts at 30. The device sees a
                        // plain BufferTo.
                        int sz = data.Read(buffer, 0, seq.Offset + 1);
                        data.Seek(seq.Step - sz, SeekOrigin.Current);
                        writeBuffer.WriteByte(buffer[seq.Offset]);
                        sequence.AddSequence(CommandSequence.BufferTo, seq.Command, seq.Data, seq.Mask);
                        break;

                    case CommandSequence.Error:
                        // A status byte comes back like data, so it counts toward SizeRead but not
                        // toward the data count that ends loops.
                        SizeRead++;
                        sequence.AddSequence(CommandSequence.ToBuffer, seq.Command, seq.Data, seq.Mask);
                        break;

                    case CommandSequence.ToBuffer:
                        SizeRead++;
                        sizeReadData++;
                        sequence.AddSequence(CommandSequence.ToBuffer, seq.Command, seq.Data, seq.Mask);
                        break;

                    case CommandSequence.Loop:
                        int count = seq.LoopCount;
                        SequenceList loopSeq = null;
                        // The body is expanded once per pass, so writeBuffer and the counters
                        // advance on every pass, stopping early once enough data is read or all
                        // data is written. Only the last expansion's commands are emitted, once,
                        // under a header holding the actual count. For example, a 64-byte read
                        // with one ToBuffer in a 256-pass loop stops after pass 64 and gives a
                        // count of 64.
                        for (int loop = 0; loop < seq.LoopCount; loop++)
                        {
                            loopSeq = PrepareInternal(sequences.GetRange(i + 1, seq.SequenceInLoop), invertMask);
                            if (sizeReadData >= SizeToRead || (SizeToWrite > 0 && data.Position >= SizeToWrite))
                            {
                                count = loop + 1;
                                break;
                            }
                        }
                        // A count of 0 leaves loopSeq null, so neither a header nor a body is
                        // emitted.
                        if (loopSeq != null)
                        {
                            sequence.AddLoopSequence(count, seq.SequenceInLoop);
                            sequence.Concatenate(loopSeq);
                        }
                        i += seq.SequenceInLoop;
                        break;

                    case CommandSequence.AddressTo:
                        // Sends byte number Offset of the address, so Offset 1 of 0x1234 gives
                        // 0x12. It then moves the address on by Step for later AddressTo steps.
                        writeBuffer.WriteByte((byte)(Address >> (seq.Offset * 8)));
                        Address += seq.Step;
                        sequence.AddSequence(CommandSequence.BufferTo, seq.Command);
                        break;

                    case CommandSequence.Polling:
                        // With invertMask the mask is complemented, so 0x80 becomes ~0x80.
                        sequence.AddSequence(seq.Type, seq.Command, seq.Data, invertMask ? ~seq.Mask : seq.Mask);
                        break;

                    default:
                        sequence.AddSequence(seq.Type, seq.Command, seq.Data, seq.Mask);
                        break;
                }
            }
            return sequence;
        }



        /// <summary> デバイスからの読み込みデータを実データに変換する。 </summary>
        public byte[] ParseResponse(List<MemorySequence> sequences, byte[] responseBuffer)
        {
            // Prepare consumed the data stream, so it is rewound here to track how much data the
            // template covers.
            data.Seek(0, SeekOrigin.Begin);
            using (MemoryStream readBuffer = new MemoryStream())
            {
                ParseResponse(sequences, new MemoryStream(responseBuffer), readBuffer);
                return readBuffer.ToArray();
            }
        }

        void ParseResponse(List<MemorySequence> sequences, MemoryStream response, MemoryStream readBuffer)
        {
            int address = 0;
            int addressHigh = 0;

            for (int i = 0; i < sequences.Count; i++)
            {
                switch (sequences[i].Type)
                {
                    case CommandSequence.BufferTo:  // もっとも簡易的な方法でシーケンス数をカウントしているので　BufferToWithOffsetも同様に処理する
                    case CommandSequence.BufferToWithOffset:
                        data.Seek(1, SeekOrigin.Current);
                        break;

                    case CommandSequence.ToBuffer:
                        readBuffer.WriteByte((byte)response.ReadByte());
                        break;

                    case CommandSequence.Write:
                        switch (sequences[i].Command)
                        {
                            case DebugIfCommand.AddressLow:
                                // Values written with AddressLow and AddressHigh are remembered
                                // only to place error messages.
                                address = sequences[i].Data;
                                break;
                            case DebugIfCommand.AddressHigh:
                                addressHigh = sequences[i].Data;
                                break;
                        }
                        break;

                    case CommandSequence.Error:
                        int b = response.ReadByte();
                        // The reply byte is masked and compared with Data. A mismatch throws
                        // IOException naming the address high*256+low; for example, high 0x12 and
                        // low 0x34 give 0x1234.
                        if ((b & sequences[i].Mask) != sequences[i].Data)
                        {
                            int ad = address + addressHigh * 256;
                            string message = string.Format("APB or Memory I/F error at 0x{0:X04}.\nMasked read value = 0x{1:X02} & 0x{2:X02}, Expected value=0x{3:X02}", ad, b, sequences[i].Mask, sequences[i].Data);
                            throw new IOException(message);
                        }
                        break;

                    case CommandSequence.Loop:
                        int count = sequences[i].LoopCount;
                        for (int loop = 0; loop < count; loop++)
                        {
                            ParseResponse(sequences.GetRange(i + 1, sequences[i].SequenceInLoop), response, readBuffer);
                            // Stops once enough data is collected, the reply is used up, or, in
                            // write mode, the data stream is exhausted.
                            if (readBuffer.Length >= SizeToRead || response.Position >= response.Length || (data.Length > 0 && data.Position >= data.Length))
                            {
                                break;
                            }
                        }
                        i += sequences[i].SequenceInLoop;
                        break;
                }
            }
        }
    }
}
