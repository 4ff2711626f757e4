/*
 * Reads an ELF file and turns its loadable contents into ProgramData blocks keyed by load address.
 * ElfHeaderBase decodes 16-, 32- and 64-bit fields from a byte buffer in the file's byte order.
 * ElfFileHeader derives that byte order and the 32/64-bit class from its identification bytes, and
 * the program and section header views copy both from it. ElfLoader reads a 64-byte file header,
 * then walks the program header table when it has entries and the section header table otherwise.
 * A short read, a seek that lands elsewhere, or a missing ELF signature throws.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Branoria.MtLoader.ProgramLoader
{
    /// <summary>
    /// BigEndian and Elf32 are virtual so that ElfFileHeader can compute them from its own bytes,
    /// while the other headers store values copied from the file header.
    /// </summary>
    abstract class ElfHeaderBase
    {
        public byte[] Buffer { get; protected set; }
        public virtual bool BigEndian { get; set; }
        public virtual bool Elf32 { get; set; }

        /// <summary>
        /// Little-endian example: bytes 0x34 0x12 give 0x1234.
        /// </summary>
        public int Read16(int offset)
        {
            if (!BigEndian)
            {
                return (Buffer[offset + 1] << 8) | Buffer[offset];
            }
            return (Buffer[offset] << 8) | Buffer[offset + 1];
        }

        /// <summary>
        /// The result is a signed int, so a value with the top bit set comes out negative, e.g.
        /// bytes giving 0x80000000 yield int.MinValue.
        /// </summary>
        public int Read32(int offset)
        {
            if (!BigEndian)
            {
                return
                    Buffer[offset]
                        | (Buffer[offset + 1] << 8)
                        | (Buffer[offset + 2] << 16)
                        | (Buffer[offset + 3] << 24);
            }
            return
                (Buffer[offset] << 24)
                    | (Buffer[offset + 1] << 16)
                    | (Buffer[offset + 2] << 8)
                    | Buffer[offset + 3];
        }

        public long Read64(int offset)
        {
            if (!BigEndian)
            {
                // Read32 returns a signed int. Masking with 0xFFFFFFFF promotes it to long without
                // sign extension, so the upper four bytes come only from bytes 4..7.
                return (Read32(offset) & 0xFFFFFFFF)
                    | ((long)Buffer[offset + 4] << 32)
                    | ((long)Buffer[offset + 5] << 40)
                    | ((long)Buffer[offset + 6] << 48)
                    | ((long)Buffer[offset + 7] << 56);
            }
            // The low four bytes are cast to uint so that the shift by 24 cannot produce a
            // negative int that would sign-extend into the upper half.
            return ((long)Buffer[offset] << 56)
                | ((long)Buffer[offset + 1] << 48)
                | ((long)Buffer[offset + 2] << 40)
                | ((long)Buffer[offset + 3] << 32)
                | ((uint)Buffer[offset + 4] << 24)
                | ((uint)Buffer[offset + 5] << 16)
                | ((uint)Buffer[offset + 6] << 8)
                | Buffer[offset + 7];
        }
    }

    /// <summary>
    /// The buffer must hold at least 64 bytes, because the 64-bit field offsets reach bytes 62 and
    /// 63.
    /// </summary>
    class ElfFileHeader : ElfHeaderBase
    {
        public ElfFileHeader(byte[] buffer)
        {
            Buffer = buffer;
        }

        public bool IsElf => ei_mag == 0x464C457F; // 0x7F, 'E', 'L', 'F'
        /// <summary>
        /// Any class byte other than 2 is treated as 32-bit.
        /// </summary>
        public override bool Elf32 => (ei_class != 2);
        /// <summary>
        /// A data byte of 2 means big-endian; any other value means little-endian.
        /// </summary>
        public override bool BigEndian => (ei_data == 0x02);

        /// <summary>
        /// Always read little-endian, independent of BigEndian, so the comparison against the fixed
        /// constant works for either byte order.
        /// </summary>
        public int ei_mag => Buffer[0] | (Buffer[1] << 8) | (Buffer[2] << 16) | (Buffer[3] << 24);
        public int ei_class => Buffer[4];
        public int ei_data => Buffer[5];
        public int ei_version => Buffer[6];

        public int e_type => Read16(16);
        public int e_machine => Read16(18);
        public int e_version => Read32(20);
        /// <summary>
        /// The 32- and 64-bit offsets differ because the address fields widen from 4 to 8 bytes;
        /// e_phoff, for example, sits at 28 versus 32.
        /// </summary>
        public long e_entry => Elf32 ? Read32(24) : Read64(24);
        public long e_phoff => Elf32 ? Read32(28) : Read64(32);
        public long e_shoff => Elf32 ? Read32(32) : Read64(40);

        public int e_flags => Elf32 ? Read32(36) : Read32(48);
        public int e_ehsize => Elf32 ? Read16(40) : Read16(52);
        public int e_phentsize => Elf32 ? Read16(42) : Read16(54);
        public int e_phnum => Elf32 ? Read16(44) : Read16(56);
        public int e_shentsize => Elf32 ? Read16(46) : Read16(58);
        public int e_shnum => Elf32 ? Read16(48) : Read16(60);
        public int e_shstrndx => Elf32 ? Read16(50) : Read16(62);
    }

    /// <summary>
    /// ElfLoader reuses one 64-byte buffer for every entry, and the properties read that buffer on
    /// each access. An instance is therefore valid only until the next entry is read.
    /// </summary>
    class ElfProgramHeader : ElfHeaderBase
    {
        public ElfProgramHeader(byte[] buffer, ElfFileHeader fileHeader)
        {
            Buffer = buffer;
            BigEndian = fileHeader.BigEndian;
            Elf32 = fileHeader.Elf32;
        }

        public int p_type => Read32(0);
        public long p_offset => Elf32 ? Read32(4) : Read64(8);
        public long p_vaddr => Elf32 ? Read32(8) : Read64(16);
        public long p_paddr => Elf32 ? Read32(12) : Read64(24);
        public long p_filesz => Elf32 ? Read32(16) : Read64(32);
        public long p_memsz => Elf32 ? Read32(20) : Read64(40);
        public long p_flags => Elf32 ? Read32(24) : Read64(4);
        public long p_align => Elf32 ? Read32(28) : Read64(48);
    }

    /// <summary>
    /// Shares its buffer the same way ElfProgramHeader does, so its values change when the next
    /// entry is read.
    /// </summary>
    class ElfSectionHeader : ElfHeaderBase
    {
        public ElfSectionHeader(byte[] buffer, ElfFileHeader fileHeader)
        {
            Buffer = buffer;
            BigEndian = fileHeader.BigEndian;
            Elf32 = fileHeader.Elf32;
        }

        /// <summary>
        /// Matches type 1 (SHT_PROGBITS) with the SHF_ALLOC flag 0x2, so sections without file
        /// contents, such as .bss, are excluded.
        /// </summary>
        public bool IsProgramDataSection => (sh_type == 1 && (sh_flags & 0x2) != 0);

        public int sh_name => Read32(0);
        public int sh_type => Read32(4);
        public long sh_flags => Elf32 ? Read32(8) : Read64(8);
        public long sh_addr => Elf32 ? Read32(12) : Read64(16);
        public long sh_offset => Elf32 ? Read32(16) : Read64(24);
        public long sh_size => Elf32 ? Read32(20) : Read64(32);
        public int sh_link => Elf32 ? Read32(24) : Read32(40);
        public int sh_info => Elf32 ? Read32(28) : Read32(44);
        public long sh_addralign => Elf32 ? Read32(32) : Read64(48);
        public long sh_entsize => Elf32 ? Read32(36) : Read64(56);
    }

    class ElfLoader : IProgramLoader
    {
        public List<ProgramData> Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var fileHeader = ReadFileHeader(stream);
                // A file with no program header entries is loaded from its section headers
                // instead.
                if (fileHeader.e_phnum > 0)
                {
                    return ReadProgramDataWithProramHeader(stream, fileHeader);
                }
                else
                {
                    return ReadProgramDataWithSectionHeader(stream, fileHeader);
                }
            }
        }

        private ElfFileHeader ReadFileHeader(Stream stream)
        {
            // Sized for the 64-bit header, so any file shorter than 64 bytes is rejected even if
            // it is 32-bit.
            var buffer = new byte[64];
            if (stream.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new InvalidDataException();
            }
            var fileHeader = new ElfFileHeader(buffer);
            if (!fileHeader.IsElf)
            {
                throw new InvalidDataException();
            }
            return fileHeader;
        }

        /// <summary>
        /// Entry i is read at e_phoff + i * e_phentsize; e.g. e_phoff 52 and entry size 32 put
        /// entry 2 at 116. Entries larger than the 64-byte buffer are rejected.
        /// </summary>
        private List<ProgramData> ReadProgramDataWithProramHeader(Stream stream, ElfFileHeader fileHeader)
        {
            var ofsProgramHeader = fileHeader.e_phoff;
            var headerLength = fileHeader.e_phentsize;
            var buffer = new byte[64];
            if (headerLength > buffer.Length)
            {
                throw new InvalidDataException();
            }

            var programBlocks = new List<ProgramData>();
            for (var i = 0; i < fileHeader.e_phnum; i++)
            {
                // Seek returns the new position, so comparing it with the requested offset catches
                // a seek that did not land there.
                if (stream.Seek(ofsProgramHeader + i * headerLength, SeekOrigin.Begin) != ofsProgramHeader + i * headerLength
                    || stream.Read(buffer, 0, headerLength) != headerLength)
                {
                    throw new IOException();
                }
                var programHeader = new ElfProgramHeader(buffer, fileHeader);
                // Only loadable segments (type 1) are read; those with no file bytes, which only
                // reserve memory, are skipped.
                if (programHeader.p_type == 1 && programHeader.p_filesz > 0)
                {
                    // Only the p_filesz bytes stored in the file are loaded; any p_memsz beyond
                    // that is not represented in the block.
                    var size = (int)programHeader.p_filesz;
                    var data = new byte[size];
                    if (stream.Seek(programHeader.p_offset, SeekOrigin.Begin) != programHeader.p_offset
                        || stream.Read(data, 0, size) != size)
                    {
                        throw new IOException();
                    }
                    // The block is placed at the physical address p_paddr, and the cast to int
                    // drops the upper bits of 64-bit addresses.
                    var program = new ProgramData((int)programHeader.p_paddr, data);
                    programBlocks.Add(program);
                }
            }
            return programBlocks;
        }

        /// <summary>
        /// Same walk over the section header table, using sh_addr as the block address.
        /// </summary>
        private List<ProgramData> ReadProgramDataWithSectionHeader(Stream stream, ElfFileHeader fileHeader)
        {
            var ofsSectionHeader = fileHeader.e_shoff;
            var headerLength = fileHeader.e_shentsize;
            var buffer = new byte[64];
            if (headerLength > buffer.Length)
            {
                throw new InvalidDataException();
            }

            var programBlocks = new List<ProgramData>();
            for (var i = 0; i < fileHeader.e_shnum; i++)
            {
                if (stream.Seek(ofsSectionHeader + i * headerLength, SeekOrigin.Begin) != ofsSectionHeader + i * headerLength
                    || stream.Read(buffer, 0, headerLength) != headerLength)
                {
                    throw new IOException();
                }
                var sectionHeader = new ElfSectionHeader(buffer, fileHeader);
                if (sectionHeader.sh_size > 0 && sectionHeader.IsProgramDataSection)
                {
                    var size = (int)sectionHeader.sh_size;
                    var data = new byte[size];
                    if (stream.Seek(sectionHeader.sh_offset, SeekOrigin.Begin) != sectionHeader.sh_offset
                        || stream.Read(data, 0, size) != size)
                    {
                        throw new IOException();
                    }
                    var program = new ProgramData((int)sectionHeader.sh_addr, data);
                    programBlocks.Add(program);
                }
            }
            return programBlocks;
        }
    }
}
