/*
 * Command-line entry point. It loads a program image, optionally encrypts and packs it for a
 * bootloader, optionally writes it to a file, then downloads it to target memory through a debug
 * adapter and reads it back to verify. Run fills Settings.Current first, and every later step
 * reads that shared instance; ParameterizedDownloader also stores the active memory block into it.
 * The adapter field is assigned by the using statement in Run, and memoryIf is assigned by
 * whichever downloader runs. The sequence, write and verify helpers therefore work only after the
 * adapter is open. Any exception reaching Main is printed and sets exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Branoria.MtLoader.Memory;
using Branoria.MtLoader.ProgramLoader;
using Branoria.MtLoader.DebugAdapter;
using Branoria.MtLoader.Application;


namespace Branoria.MtLoader
{
    class Program
    {
        /// <summary>
        /// Only the exception message is printed, not its type or stack trace.
        /// </summary>
        static void Main(string[] args)
        {
            var self = new Program();
            try
            {
                self.Run(args);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Opened and disposed by the using block in Run; not usable outside it.
        /// </summary>
        private IDebugAdapter adapter;
        /// <summary>
        /// Chosen per download path (parameterized memory or I2C EEPROM) and used by the write,
        /// read and verify helpers.
        /// </summary>
        private IMemory memoryIf;

        void Run(string[] args)
        {
            Settings.Current = new Settings();
            Settings.Current.Parse(args);
            var path = Settings.Current.Path;
            // A missing or empty path prints usage and returns without setting a failure exit
            // code.
            if (!System.IO.File.Exists(path))
            {
                if (!String.IsNullOrEmpty(path))
                {
                    Console.WriteLine("{0} is not found.", path);
                }
                ShowUsage();
                return;
            }
            ShowInformation();

            // TickCount is in milliseconds, which is why the elapsed time is divided by 1000.0 at
            // the end.
            var startTime = System.Environment.TickCount;

            var programBlocks = LoadProgramData(path);
            // The header starts with the loaded block count and initial vector 0.
            var header = new ProgramHeader(programBlocks.Count, 0);

            // Encryption applies only with the bootloader. Random.Next(1, 65536) gives 1..65535,
            // so the vector fits the 16-bit header field and is never 0. Encrypt leaves each
            // block's Sum as computed from the unencrypted bytes.
            if (Settings.Current.UseBootloader && Settings.Current.Encrypt)
            {
                header.InitialVector = new Random().Next(1, 65536);
                programBlocks.ForEach(x => x.Encrypt(header.InitialVector, Settings.Current.EncryptionKey));
            }

            if (Settings.Current.UseBootloader)
            {
                // Packing replaces the list with one block at address 0 holding the header, the
                // block headers and the data.
                programBlocks = PackProgramData(header, programBlocks);
            }

            // The file is written before the adapter connection is attempted, so it is produced
            // even if the connection fails.
            if (!string.IsNullOrEmpty(Settings.Current.OutputPath))
            {
                OutputToFile(Settings.Current.OutputPath, header, programBlocks);
            }

            using (adapter = new Branoria.MtLoader.DebugAdapter.MtProxy())
            {
                if (!adapter.Open())
                {
                    throw new IOException("Can't connect to debug adapter.");
                }
                InitialSequence();

                // If the settings define memory blocks, they drive a parameterized download;
                // otherwise the fixed I2C EEPROM layout is used.
                if (Settings.Current.MemoryProtocol.MemoryBlocks.Count > 0)
                {
                    ParameterizedDownloader(header, programBlocks);
                }
                else
                {
                    I2cDownloader(header, programBlocks);
                }
            }

            Console.WriteLine("Elapssed time: {0} [s]", (System.Environment.TickCount - startTime) / 1000.0);
        }

        /// <summary>
        /// ELF is tried first. Any exception from the ELF loader, including a malformed ELF, falls
        /// back to loading the file as a raw binary.
        /// </summary>
        private List<ProgramData> LoadProgramData(string path)
        {
            try
            {
                var elfLoader = new ElfLoader();
                return elfLoader.Load(path);
            }
            catch
            {
                // Elf Load failed
            }
            var rawLoader = new RawBinaryLoader();
            return rawLoader.Load(path);
        }

        /// <summary>
        /// For each configured memory block, this runs the block's initial sequence, writes the
        /// part of every program block that overlaps it, optionally reads back, then runs the final
        /// sequence. Example: block at 0x1000, size 0x800, AddressToWrite 0; data at 0x0F00, length
        /// 0x400. The first 0x100 bytes are skipped and 0x300 bytes are written at device address
        /// 0.
        /// </summary>
        private void ParameterizedDownloader(ProgramHeader header, List<ProgramData> programBlocks)
        {
            memoryIf = new ParameterizedMemory()
            {
                Adapter = adapter
            };

            foreach (var memoryBlock in Settings.Current.MemoryProtocol.MemoryBlocks)
            {
                // Stored in the shared settings before any sequence or write for this block runs.
                Settings.Current.CurrentMemoryBlock = memoryBlock;
                if (memoryBlock.InitialSequence != null)
                {
                    ExecuteSimpleSequence(memoryBlock.InitialSequence);
                }

                foreach (var data in programBlocks)
                {
                    var wordSize = Settings.Current.WordSize;
                    // Half-open ranges: a program block that ends exactly where the memory block
                    // starts, or starts where it ends, is skipped.
                    if (data.Address + data.DataSize <= memoryBlock.Address
                        || memoryBlock.Address + memoryBlock.Size <= data.Address)
                    {
                        // Ignore program data not in the range of the memory block.
                        continue;
                    }

                    // Misalignment only produces a warning; the data is still written.
                    if ((data.Address % wordSize) != 0)
                    {
                        Console.WriteLine("Warning: Program data is not aligned in {0} bytes.", wordSize);
                    }

                    var dataToWrite = data.Data;
                    var addressToWrite = data.Address;
                    if (addressToWrite < memoryBlock.Address) // trim head if necessary.
                    {
                        dataToWrite = dataToWrite.Skip(memoryBlock.Address - addressToWrite).ToArray();
                        addressToWrite = memoryBlock.Address;
                    }
                    if (addressToWrite + dataToWrite.Length > memoryBlock.Address + memoryBlock.Size) // trim tail if necessary.
                    {
                        dataToWrite = dataToWrite.Take(memoryBlock.Address + memoryBlock.Size - addressToWrite).ToArray();
                    }

                    // Converts the image address to a device address by rebasing from the block's
                    // Address to its AddressToWrite.
                    memoryIf.Write(addressToWrite + memoryBlock.AddressToWrite - memoryBlock.Address, dataToWrite);

                    if (!Settings.Current.NoVerify)
                    {
                        // The read-back address uses the separate AddressToRead base, so reads and
                        // writes may use different address windows.
                        var addressToRead = addressToWrite + memoryBlock.AddressToRead - memoryBlock.Address;
                        var readData = memoryIf.Read(addressToRead, dataToWrite.Length);
                        Verify(readData, dataToWrite);
                    }
                }
                if(memoryBlock.FinalSequence != null)
                {
                    ExecuteSimpleSequence(memoryBlock.FinalSequence);
                }
            }
        }

        /// <summary>
        /// Without memory blocks, the packed image is limited to the default size. With memory
        /// blocks, the limit is the span from the lowest block start to the highest block end.
        /// Example: blocks at 0x0000 size 0x4000 and 0x8000 size 0x2000 give 0xA000.
        /// </summary>
        private List<ProgramData> PackProgramData(ProgramHeader header, List<ProgramData> programBlocks)
        {
            if (Settings.Current.MemoryProtocol.MemoryBlocks.Count == 0)
            {
                return ProgramData.PackProgramDataForBootloader(header, programBlocks);
            }
            var minAddr = int.MaxValue;
            var maxAddr = int.MinValue;
            foreach (var memoryBlock in Settings.Current.MemoryProtocol.MemoryBlocks)
            {
                minAddr = Math.Min(minAddr, memoryBlock.Address);
                maxAddr = Math.Max(maxAddr, memoryBlock.Address + memoryBlock.Size);
            }
            // An inverted span can only come from block sizes that move the end before the start.
            if (minAddr > maxAddr)
            {
                throw new ApplicationException("Settings file is broken.");
            }
            return ProgramData.PackProgramDataForBootloader(header, programBlocks, maxAddr - minAddr);
        }

        /// <summary>
        /// The sequencer turns the sequence list into adapter commands and a write buffer, and
        /// reports how many response bytes to expect. The response is then parsed against the same
        /// sequence list.
        /// </summary>
        void ExecuteSimpleSequence(List<MemorySequence> sequences)
        {
            var protocol = Settings.Current.MemoryProtocol;

            var sequencer = new ProtocolSequencer();
            var sequenceList = sequencer.Prepare(sequences, Settings.Current.InvertMask);

            var responseData = new byte[sequencer.SizeRead];
            // A false return from the adapter aborts the download with an IOException.
            if (!adapter.Sequence(1, sequenceList, sequencer.WriteBuffer, responseData))
            {
                throw new System.IO.IOException("Target error!");
            }

            sequencer.ParseResponse(sequences, responseData);
        }

        /// <summary>
        /// Writes the whole header-plus-blocks layout, then verifies it unless verification is
        /// disabled.
        /// </summary>
        private void I2cDownloader(ProgramHeader header, List<ProgramData> programBlocks)
        {
            memoryIf = new TinyI2C_EEPROM()
            {
                Adapter = adapter
            };

            WriteProgramData(header, programBlocks);

            if (!Settings.Current.NoVerify)
            {
                VerifyProgramData(header, programBlocks);
            }
        }

        private void ShowUsage()
        {
            var name = Assembly.GetEntryAssembly().GetName();
            Console.WriteLine(name.Name + " Version " + name.Version);
            Console.WriteLine();
            Console.WriteLine("Usage: mtloader [Options] input");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  --settings=filename     Setting filename");
            Console.WriteLine("  --debug-clock=frequency Debug clock (e.g. 500kHz)");
            Console.WriteLine("  --no-verify             Program only");
            Console.WriteLine("  --peripheral-address=address");
            Console.WriteLine("                          Peripheral address");
            Console.WriteLine("  --device-address=address");
            Console.WriteLine("                          Device address");
            Console.WriteLine("  --page-size=size        Page size of memory");
            Console.WriteLine("  --word-address-width=width");
            Console.WriteLine("                          Bit width of word address");
            Console.WriteLine("  --init=address1:data1[,address2:data2,...]");
            Console.WriteLine("                          Specific initial sequences. [address1] = data1.");
            Console.WriteLine("  --mtproxy-address=address");
            Console.WriteLine("                          IP address of MtProxy server (default 127.0.0.1)");
            Console.WriteLine("  --mtproxy-port=port     Port number of MtProxy server (default 22222)");
            Console.WriteLine("");
            Console.WriteLine("input: Input file (*.elf)");
        }

        private void ShowInformation()
        {
            var name = Assembly.GetEntryAssembly().GetName();
            Console.WriteLine(name.Name + " Version " + name.Version);
            Console.WriteLine("Target: " + Settings.Current.MemoryProtocol.Name);
            Console.WriteLine("");
        }

        private void InitialSequence()
        {
            var debugIfClock = Settings.Current.DebugIfClock;
            // A non-positive clock leaves the adapter's clock setting unchanged.
            if (debugIfClock > 0)
            {
                adapter.SetDebugClock(debugIfClock);
            }

            adapter.HostWrite(DebugIfCommand.Status, 0x2);

            // Each entry writes a 16-bit address as high then low byte, followed by the value
            // truncated to a byte. Example: key 0x1234 sends 0x12, then 0x34.
            foreach (var i in Settings.Current.InitialSequence)
            {
                adapter.HostWrite(DebugIfCommand.AddressHigh, (byte)(i.Key >> 8));
                adapter.HostWrite(DebugIfCommand.AddressLow, (byte)(i.Key));
                adapter.HostWrite(DebugIfCommand.TargetMemory, (byte)i.Value);
            }
        }

        /// <summary>
        /// Layout: 8-byte program header at 0, then 6-byte block headers, then the data of each
        /// block back to back. Example: two blocks of 100 and 50 bytes put the headers at 8 and 14
        /// and the data at 20 and 120.
        /// </summary>
        private void WriteProgramData(ProgramHeader header, List<ProgramData> programBlocks)
        {
            var addrOfData = ProgramHeader.HeaderSize + ProgramData.HeaderSize * programBlocks.Count;
            for (var k = 0; k < programBlocks.Count; k++)
            {
                var programBlock = programBlocks[k];
                // Copy block header and data
                memoryIf.Write(ProgramHeader.HeaderSize + ProgramData.HeaderSize * k, programBlock.Header);
                memoryIf.Write(addrOfData, programBlock.Data);

                addrOfData += programBlock.DataSize;
            }

            // Copy program header
            memoryIf.Write(0, header.Buffer);
        }

        /// <summary>
        /// Reads back using the same layout WriteProgramData uses, comparing the program header,
        /// each block header and each block's data.
        /// </summary>
        private void VerifyProgramData(ProgramHeader header, List<ProgramData> programBlocks)
        {
            var readHeader = new ProgramHeader(memoryIf.Read(0, ProgramHeader.HeaderSize));
            Verify(header.Buffer, readHeader.Buffer);

            var addrOfData = ProgramHeader.HeaderSize + ProgramData.HeaderSize * programBlocks.Count;
            for (var k = 0; k < programBlocks.Count; k++)
            {
                var programBlock = programBlocks[k];
                var readBlock = new ProgramData(memoryIf.Read(ProgramHeader.HeaderSize + ProgramData.HeaderSize * k,
                    ProgramData.HeaderSize));

                Verify(programBlock.Buffer, readBlock.Buffer);

                var readSegment = memoryIf.Read(addrOfData, programBlock.DataSize);

                Verify(readSegment, programBlock.Data);

                addrOfData += programBlock.DataSize;
            }
        }

        /// <summary>
        /// Only the first expected.Length bytes are compared; longer data passes, and shorter data
        /// fails.
        /// </summary>
        private void Verify(byte[] data, byte[] expected)
        {
            if (data.Length < expected.Length)
            {
                throw new ApplicationException("Verify error");
            }
            for (var n = 0; n < expected.Length; n++)
            {
                if (data[n] != expected[n])
                {
                    throw new ApplicationException("Verify error");
                }
            }
        }

        /// <summary>
        /// Each block's data is written at the file offset equal to its address. A packed image is
        /// a single block at 0, so it is written as one contiguous run.
        /// </summary>
        private void OutputToFile(string path, ProgramHeader header, List<ProgramData> programBlocks)
        {
            using (var fs = File.Create(path))
            {
                foreach (var data in programBlocks)
                {
                    fs.Seek(data.Address, SeekOrigin.Begin);
                    fs.Write(data.Data, 0, data.DataSize);
                }
            }
        }
    }
}
