/*
 * Defines the little-endian packed records a bootloader image is built from, and the routine that
 * assembles them. PackedHeader owns a fixed byte buffer with 8- and 16-bit little-endian
 * accessors. ProgramHeader is an 8-byte record holding a signature, a block count and an initial
 * vector. ProgramData is a 6-byte record of address, size and checksum paired with the block's
 * data bytes. PackProgramDataForBootloader trims the blocks to the space left after the headers
 * and concatenates everything into one block at address 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Branoria.MtLoader.ProgramLoader
{
    abstract class PackedHeader
    {
        public byte[] Buffer { get; private set; }

        /// <summary>
        /// Keeps only the low byte of data.
        /// </summary>
        protected void Pack8(int offset, int data)
        {
            Buffer[offset] = (byte)data;
        }

        protected int Unpack8(int offset)
        {
            return Buffer[offset];
        }

        /// <summary>
        /// Low byte first; bits above 16 are lost, so 0x12345 is stored as 0x2345.
        /// </summary>
        protected void Pack16(int offset, int data)
        {
            Buffer[offset] = (byte)data;
            Buffer[offset + 1] = (byte)(data >> 8);
        }

        protected int Unpack16(int offset)
        {
            return (Buffer[offset] | (Buffer[offset + 1] << 8));
        }

        protected PackedHeader(int size)
        {
            Buffer = new byte[size];
        }

        protected PackedHeader(byte[] buffer)
        {
            Buffer = buffer;
        }
    }

    class ProgramHeader : PackedHeader
    {
        public static int DefaultSignature { get { return 21581; } }
        /// <summary>
        /// The three 16-bit fields occupy bytes 0..5; bytes 6 and 7 stay zero.
        /// </summary>
        public static int HeaderSize { get { return 8; } }

        public int Signature
        {
            set { Pack16(0, value); }
            get { return Unpack16(0); }
        }

        public int NumberOfBlocks
        {
            set { Pack16(2, value); }
            get { return Unpack16(2); }
        }

        public int InitialVector
        {
            set { Pack16(4, value); }
            get { return Unpack16(4); }
        }

        public ProgramHeader(int numberOfBlocks, int initialVector) : base(HeaderSize)
        {
            Signature = DefaultSignature;
            NumberOfBlocks = numberOfBlocks;
            InitialVector = initialVector;
        }

        /// <summary>
        /// Wraps bytes read back from memory as they are, without checking the signature.
        /// </summary>
        public ProgramHeader(byte[] buffer) : base(buffer)
        { }
    }

    class ProgramData : PackedHeader
    {
        public static int HeaderSize { get { return 6; } }

        /// <summary>
        /// Stored in 16 bits, so the getter returns the truncated value; an address of 0x10000
        /// reads back as 0.
        /// </summary>
        public int Address
        {
            set { Pack16(0, value); }
            get { return Unpack16(0); }
        }

        /// <summary>
        /// Read back from the 16-bit header field, not from Data.Length.
        /// </summary>
        public int DataSize
        {
            private set { Pack16(2, value); }
            get { return Unpack16(2); }
        }

        public int Sum
        {
            private set { Pack16(4, value); }
            get { return Unpack16(4); }
        }

        public byte[] Header => Buffer;
        /// <summary>
        /// Null when the instance is built from header bytes alone.
        /// </summary>
        public byte[] Data { get; private set; }

        public ProgramData(int address, byte[] data) : base(HeaderSize)
        {
            Address = address;
            Data = data;
            DataSize = data.Length;
            // Computed once here, so later changes to Data (such as Encrypt) leave Sum unchanged.
            Sum = CalculateSum();
        }

        public ProgramData(byte[] header) : base(header)
        {
        }

        /// <summary>
        /// Adds little-endian 16-bit words plus an odd trailing byte on its own. Example: bytes 01
        /// 02 03 give 0x0201 + 0x03 = 0x0204. Only the low 16 bits survive when the sum is stored.
        /// </summary>
        private int CalculateSum()
        {
            var sum = 0;
            // k is the length rounded down to even: a length of 5 gives 4.
            for (int k = Data.Length >> 1 << 1, n = 0; n < k; n += 2)
            {
                int data = Data[n] + (Data[n + 1] << 8);
                sum += data;
            }
            if ((Data.Length & 1) != 0)
            {
                sum += Data[Data.Length - 1];
            }
            return sum;
        }

        /// <summary>
        /// Chains words: each output word is the previous output (starting at the vector) XOR the
        /// plaintext word XOR the key. Example: vector 1, key 0, bytes 02 00 give vector 3 and
        /// output 03 00. An odd last byte is XORed with the low byte of vector ^ key.
        /// </summary>
        public void Encrypt(int vector, int key)
        {
            for (int k = Data.Length >> 1 << 1, n = 0; n < k; n += 2)
            {
                vector ^= (Data[n] + (Data[n + 1] << 8)) ^ key;
                Data[n] = (byte)vector;
                Data[n + 1] = (byte)(vector >> 8);
            }
            if ((Data.Length & 1) != 0)
            {
                Data[Data.Length - 1] ^= (byte)(vector ^ key);
            }
        }

        /// <summary>
        /// Reverses Encrypt: plain word = cipher word ^ key ^ previous cipher word, and the current
        /// cipher word becomes the next vector. Example: 03 00 with vector 1 and key 0 gives 02 00.
        /// </summary>
        public void Decrypt(int vector, int key)
        {
            for (int k = 0; k < Data.Length >> 1 << 1; k += 2)
            {
                int data = Data[k] + (Data[k + 1] << 8);
                var x = data ^ key ^ vector;
                Data[k] = (byte)x;
                Data[k + 1] = (byte)(x >> 8);
                vector = data;
            }
            if ((Data.Length & 1) != 0)
            {
                Data[Data.Length - 1] ^= (byte)(vector ^ key);
            }
            CalculateSum();
        }

        public static List<ProgramData> PackProgramDataForBootloader(ProgramHeader header, List<ProgramData> programBlocks, int maxSize = 0x8000)
        {
            // Space for the headers comes off the limit first: the default 0x8000 with three
            // blocks leaves 0x8000 - 8 - 18 = 0x7FE6.
            maxSize -= header.Buffer.Length + ProgramData.HeaderSize * programBlocks.Count;

            List<ProgramData> blocks = new List<ProgramData>();
            foreach (var programBlock in programBlocks)
            {
                // Processing stops at the first block whose address exceeds the limit, so every
                // block after it is dropped regardless of its own address.
                if (programBlock.Address > maxSize) // out of range
                {
                    // Ignore following programs.
                    break;
                }
                var newBlock = programBlock;
                if (programBlock.Address + programBlock.DataSize > maxSize) // trim overflowed data
                {
                    // Keeps only the bytes below the limit, and the new ProgramData recomputes Sum
                    // over the trimmed data.
                    newBlock = new ProgramData(programBlock.Address, programBlock.Data.Take(maxSize - programBlock.Address).ToArray());
                }
                blocks.Add(newBlock);
            }
            // Updates the caller's header to the kept count before its bytes are copied into the
            // image.
            header.NumberOfBlocks = blocks.Count;

            var newProgramBlocks = new List<ProgramData>();
            using (var ms = new System.IO.MemoryStream())
            {
                // Same order as WriteProgramData: program header, then all block headers, then all
                // data.
                ms.Write(header.Buffer, 0, header.Buffer.Length);
                foreach (var block in blocks)
                {
                    ms.Write(block.Header, 0, block.Header.Length);
                }

                foreach (var block in blocks)
                {
                    ms.Write(block.Data, 0, block.DataSize);
                }

                // The combined image becomes one block at address 0, with its own checksum over
                // the whole byte sequence.
                newProgramBlocks.Add(new ProgramData(0, ms.ToArray()));
            }
            return newProgramBlocks;
        }
    }
}
