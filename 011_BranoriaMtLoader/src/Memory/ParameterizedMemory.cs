/*
 * Reads and writes target memory through the debug adapter, page by page, using the read or write
 * sequence of the memory block currently selected in Settings.Current. For each page a new
 * ProtocolSequencer expands the sequence into a command list and an outgoing byte buffer. The
 * adapter then runs that list, and the sequencer decodes or checks the reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Branoria.MtLoader.DebugAdapter;
using Branoria.MtLoader.Application;

namespace Branoria.MtLoader.Memory
{
    /// <summary> メモリ制御を基板のマニフェストから行うメモリアクセスクラス。 </summary>
    class ParameterizedMemory : IMemory
    {
        /// <summary> DebugIf ドライバ。 </summary>
        public IDebugAdapter Adapter { get; set; }

        public byte[] Read(int address, int size)
        {
            MemoryProtocol protocol = Settings.Current.MemoryProtocol;
            MemoryBlock block = Settings.Current.CurrentMemoryBlock;
            List<MemorySequence> sequenceBuilder = block.ReadSequence;

            // Requests larger than the block are cut to its Size. For example, 200 bytes with
            // PageSize 64 go out as pages of 64, 64, 64 and 8.
            int sizeToRead = Math.Min(size, block.Size);
            MemoryStream bufferAll = new MemoryStream();
            while (bufferAll.Length < sizeToRead)
            {
                int length = Math.Min(protocol.PageSize, sizeToRead - (int)bufferAll.Length);
                ProtocolSequencer sequencer = new ProtocolSequencer(address, length);
                SequenceList seq = sequencer.Prepare(sequenceBuilder, Settings.Current.InvertMask);
                byte[] buffer = new byte[sequencer.SizeRead];
                // The sequencer already holds this page's address, so advancing it here only
                // affects the next page.
                address += length;

                if (!Adapter.Sequence(1, seq, sequencer.WriteBuffer, buffer))
                {
                    throw new IOException("Target Error in reading!");
                }

                byte[] readData = sequencer.ParseResponse(sequenceBuilder, buffer);
                bufferAll.Write(readData, 0, readData.Length);

                System.Console.WriteLine("Reading... {0} / {1} bytes", bufferAll.Length, sizeToRead);
            }

            return bufferAll.ToArray();
        }


        public void Write(int address, byte[] buffer)
        {
            MemoryProtocol protocol = Settings.Current.MemoryProtocol;
            MemoryBlock block = Settings.Current.CurrentMemoryBlock;
            List<MemorySequence> sequenceBuilder = block.WriteSequence;

            int sizeToWrite = Math.Min(buffer.Length, block.Size);
            int offset = 0;
            while (offset < sizeToWrite)
            {
                int length = Math.Min(protocol.PageSize, sizeToWrite - offset);
                // Each page takes length bytes of buffer starting at offset.
                ProtocolSequencer sequencer = new ProtocolSequencer(address, buffer, offset, length);
                SequenceList sequence = sequencer.Prepare(sequenceBuilder, Settings.Current.InvertMask);
                byte[] result = new byte[sequencer.SizeRead];
                address += length;
                offset += length;
                System.Console.WriteLine("Writing... {0} / {1} bytes", offset, sizeToWrite);

                if (!Adapter.Sequence(1, sequence, sequencer.WriteBuffer, result))
                {
                    throw new IOException("Target Error in writing!");
                }

                // The decoded bytes are not used, but parsing still runs the Error checks, which
                // throw IOException on an unexpected status byte.
                sequencer.ParseResponse(sequenceBuilder, result);
            }
        }


    }
}
