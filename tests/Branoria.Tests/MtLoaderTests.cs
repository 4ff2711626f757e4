/*
 * Drives the mtloader command-line tool end to end against a running MtProxy and checks both its
 * console output and the images it writes. The Board fixture is built once for the class. It
 * starts MtProxy with a private settings directory on a free port, compiles a small C program with
 * mtcc, and blocks until the proxy accepts TCP connections. Each test then runs mtloader through
 * Load, which appends that port, in a working directory of its own. Expected sizes and image bytes
 * are derived from the compiled ELF through Segments and Packed, so the checks follow whatever
 * mtcc emits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Branoria.Tests
{
    /// <summary>
    /// mtloader run from bin/ against MtProxy on the usbdebug stand-in board, then the rules its
    /// jobs rest on. mtloader refuses to run while anything listens on the debugger's port 11111,
    /// so these tests share a collection with whatever holds that port.
    /// </summary>
    [Collection("Debugger port 11111")]
    public class MtLoaderTests : IClassFixture<MtLoaderTests.Board>
    {
        /// <summary>MtProxy with a settings file of its own on a free port, and a program built by mtcc.</summary>
        public class Board : IDisposable
        {
            /// <summary>
            /// Chosen before the proxy starts and written into its settings; every Load call in
            /// this class points mtloader at it.
            /// </summary>
            public readonly int Port = Run.FreePort();
            public readonly string Elf;
            readonly Process proxy;

            public Board()
            {
                var config = Run.NewDir();
                Run.WriteMtProxySettings(config, Port);
                var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Run.Bin, "MtProxy.exe") + "\"") { UseShellExecute = false };
                // XDG_CONFIG_HOME sends MtProxy to the settings just written. USBDEBUG_BOARD is
                // removed from the inherited environment so a value set for the test runner does
                // not reach the proxy.
                psi.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
                psi.EnvironmentVariables.Remove("USBDEBUG_BOARD");
                proxy = Process.Start(psi);

                var dir = Run.NewDir();
                // A global int initialised to 5 and incremented forever;
                // OutWritesEachBlockAtItsAddress expects it as a second loadable segment holding
                // the bytes 5, 0 at 0x8000.
                File.WriteAllText(Path.Combine(dir, "main.c"), "int counter = 5;\nint main(void)\n{\n    while (1) { counter++; }\n    return 0;\n}\n");
                var cc = Run.Program("mtcc.exe", "-g main.c -o prog", dir);
                // The compiler's output becomes the failure message, so a broken toolchain shows
                // up here rather than as loader errors later.
                Assert.True(cc.ExitCode == 0, cc.ToString());
                Elf = Path.Combine(dir, "prog.elf");

                // Polls every 200 ms for up to 60 s until the proxy accepts a connection. Once the
                // deadline has passed, the exception filter lets the SocketException escape, which
                // fails the fixture and every test in the class.
                for (var end = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
                {
                    try { using (new TcpClient("127.0.0.1", Port)) break; }
                    catch (SocketException) when (DateTime.Now < end) { }
                }
            }

            public void Dispose()
            {
                // The proxy is stopped only here, and only if it has not already exited.
                if (!proxy.HasExited) proxy.Kill();
            }
        }

        readonly Board board;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh working directory
        /// for mtloader's inputs and outputs.
        /// </summary>
        readonly string dir = Run.NewDir();

        public MtLoaderTests(Board board)
        {
            this.board = board;
        }

        /// <summary>
        /// Relative file names in args resolve against dir, which is the process's working
        /// directory.
        /// </summary>
        Run Load(string args) => Run.Program("mtloader.exe", args + " --mtproxy-port=" + board.Port, dir);

        /// <summary>Bytes of the packed program: the headers and the text.</summary>
        int Packed => 14 + Segments()[0].Item2.Length;

        /// <summary>
        /// Needs both a zero exit code and the timing line, matched exactly as mtloader prints it.
        /// </summary>
        static void Ok(Run r) => Assert.True(r.ExitCode == 0 && r.Out.Contains("Elapssed time:"), r.ToString());

        /// <summary>The program's loadable segments (ELF32, little-endian): physical address and bytes.</summary>
        Tuple<int, byte[]>[] Segments()
        {
            var elf = File.ReadAllBytes(board.Elf);
            Func<int, int> word = at => BitConverter.ToInt32(elf, at);
            // Reads ELF32 header fields at their standard offsets: the program header table offset
            // at 28, the entry count at 44, and 32-byte entries. Each entry gives the file offset
            // at +4, the physical address at +12 and the file size at +16.
            return Enumerable.Range(0, BitConverter.ToUInt16(elf, 44)).Select(i => word(28) + i * 32)
                .Select(ph => Tuple.Create(word(ph + 12), elf.Skip(word(ph + 4)).Take(word(ph + 16)).ToArray())).ToArray();
        }

        [Fact]
        public void ElfDownloadsThroughI2cEepromAndVerifies()
        {
            // No settings option, so mtloader takes its default target path; Ok covers both the
            // write and the verify.
            Ok(Load("\"" + board.Elf + "\""));
        }

        [Fact]
        public void SettingsDownloadThroughMemoryBlocks()
        {
            var r = Load("\"" + board.Elf + "\" --settings=target_memory");
            Ok(r);
            Assert.Contains("Target: Target memory", r.Out);
            // Packed is 14 + text length: a 6-byte program header (signature, block count, vector)
            // plus one 8-byte block header (address, size, sum), as
            // UseBootloaderPacksBlocksBehindProgramHeader lays out. Only the text segment counts,
            // since the data segment is not kept.
            Assert.Contains($"Writing... {Packed} / {Packed} bytes", r.Out);
            Assert.Contains($"Reading... {Packed} / {Packed} bytes", r.Out);
        }

        [Fact]
        public void OutWritesEachBlockAtItsAddress()
        {
            // With the bootloader off, the output is a flat image in which each segment's bytes
            // sit at their physical address.
            Ok(Load("\"" + board.Elf + "\" --use_bootloader=0 --out=image.bin"));
            var image = File.ReadAllBytes(Path.Combine(dir, "image.bin"));
            var segments = Segments();
            Assert.Equal(new[] { 0, 0x8000 }, segments.Select(s => s.Item1));
            foreach (var s in segments) Assert.Equal(s.Item2, image.Skip(s.Item1).Take(s.Item2.Length));
            Assert.Equal(new byte[] { 5, 0 }, segments[1].Item2);
            // The flat image ends right after the last segment: 0x8000 + 2 bytes = 0x8002.
            Assert.Equal(0x8002, image.Length);
        }

        [Fact]
        public void UseBootloaderPacksBlocksBehindProgramHeader()
        {
            // --out without a file name writes next to the input, as the ELF path plus ".bin".
            Ok(Load("\"" + board.Elf + "\" --use_bootloader --out"));
            var image = File.ReadAllBytes(board.Elf + ".bin");
            var text = Segments()[0].Item2;
            // Signature "MT", one block kept (the data at 0x8000 lies past the limit), no vector;
            // the block header: address 0, then the size and the sum.
            Assert.Equal(new byte[] { 0x4D, 0x54, 1, 0, 0, 0, 0, 0, 0, 0, (byte)text.Length, 0 }, image.Take(12));
            // The text follows the 14 header bytes unchanged.
            Assert.Equal(text, image.Skip(14));
        }

        [Fact]
        public void EncryptChainsWordsWithKey()
        {
            var plain = new byte[] { 0x34, 0x12, 0x78, 0x56, 0xBC, 0x9A, 0xEE };
            File.WriteAllBytes(Path.Combine(dir, "raw.bin"), plain);
            // raw.bin is not ELF, so it is loaded as raw bytes; the header offsets read below show
            // it is still packed.
            Ok(Load("raw.bin --encrypt --encrypt-key=0x00FF --out=enc.bin"));
            var image = File.ReadAllBytes(Path.Combine(dir, "enc.bin"));
            // The vector comes from header bytes 4–5 and must be nonzero, whereas the unencrypted
            // header above carries 0 there.
            int vector = image[4] | image[5] << 8, key = 0xFF;
            Assert.NotEqual(0, vector);
            // The block's sum is that of the plain text: 0x1234 + 0x5678 + 0x9ABC + 0xEE.
            Assert.Equal(0x0456, image[12] | image[13] << 8);
            var data = image.Skip(14).ToArray();
            Assert.NotEqual(plain, data);
            // Chaining over little-endian 16-bit words: each plain word equals cipher ^ key ^ the
            // previous cipher word, with the header vector used for the first word. So data[0..1]
            // must decode to 0x1234.
            for (var n = 0; n < 6; n += 2)
            {
                int word = data[n] | data[n + 1] << 8;
                Assert.Equal(plain[n] | plain[n + 1] << 8, word ^ key ^ vector);
                vector = word;
            }
            // The seventh byte has no partner, so only the low bytes of the last cipher word and
            // of the key are applied to it.
            Assert.Equal(plain[6], (byte)(data[6] ^ vector ^ key));
        }

        [Fact]
        public void NoVerifyWritesOnly()
        {
            // --no-verify drops the read-back pass, while the write pass still reports the full
            // packed size.
            var r = Load("\"" + board.Elf + "\" --settings=target_memory --no-verify");
            Ok(r);
            Assert.Contains($"Writing... {Packed} / {Packed} bytes", r.Out);
            Assert.DoesNotContain("Reading...", r.Out);
        }

        [Fact]
        public void MissingInputPrintsUsage()
        {
            // The file is missing from the working directory; both the message and the usage text
            // are expected, and the exit code is not checked.
            var r = Load("nothere.elf");
            Assert.Contains("nothere.elf is not found.", r.Out);
            Assert.Contains("Usage: mtloader [Options] input", r.Out);
        }

        [Fact]
        public void WithoutMtProxyReportsConnectionFailed()
        {
            // A fresh free port has nothing listening on it, so the connection fails and mtloader
            // exits with 1.
            var r = Run.Program("mtloader.exe", "\"" + board.Elf + "\" --mtproxy-port=" + Run.FreePort(), dir);
            Assert.True(r.ExitCode == 1 && r.Out.Contains("ConnectionFailed: "), r.ToString());
        }

        [Fact]
        public void RefusesWhileDebuggerHoldsItsPort()
        {
            // Holds the debugger's port on loopback for the whole run; the collection attribute
            // keeps other classes that use this port from running at the same time.
            var debugger = new TcpListener(IPAddress.Loopback, 11111);
            debugger.Start();
            try
            {
                var r = Load("\"" + board.Elf + "\"");
                Assert.True(r.ExitCode == 1 && r.Out.Contains("Debugger is running."), r.ToString());
            }
            finally
            {
                // Stopped in finally so a failed assertion does not leave the port held for later
                // tests.
                debugger.Stop();
            }
        }

        [Fact]
        public void FileThatIsNotElfLoadsRawAtZero()
        {
            // Forty bytes end before the program header count at offset 44, so the file cannot be
            // read as ELF and is taken as raw data.
            var truncated = File.ReadAllBytes(board.Elf).Take(40).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "short.elf"), truncated);
            Ok(Load("short.elf --use_bootloader=0 --out=raw.out --settings=target_memory"));
            // Raw input loaded at address 0 without the bootloader comes back byte for byte.
            Assert.Equal(truncated, File.ReadAllBytes(Path.Combine(dir, "raw.out")));
        }

        [Fact]
        public void PackingTrimsAtLimitAndRecountsSum()
        {
            // 32 KiB of varying bytes, so a wrong trim length would change the sum.
            var raw = Enumerable.Range(0, 0x8000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "big.bin"), raw);
            // Nothing listens on this port: the image is written before mtloader connects.
            Run.Program("mtloader.exe", "big.bin --out=big.out --mtproxy-port=" + Run.FreePort(), dir);
            var image = File.ReadAllBytes(Path.Combine(dir, "big.out"));
            // 0x8000 less the program header and one block header.
            Assert.Equal(0x7FF2, image[10] | image[11] << 8);
            // Capped at 0x8000 in total: 14 header bytes plus 0x7FF2 data bytes.
            Assert.Equal(0x8000, image.Length);
            var sum = 0;
            // The sum is recomputed over the kept bytes only, as little-endian words, and cut to
            // 16 bits below. 0x7FF2 is even, so no odd byte is left over.
            for (var n = 0; n < 0x7FF2; n += 2) sum += raw[n] | raw[n + 1] << 8;
            Assert.Equal(sum & 0xFFFF, image[12] | image[13] << 8);
        }

        [Fact]
        public void I2cPathSplitsPagesAndNeedsDeviceAcknowledge()
        {
            // A page size of 16 must still download and verify.
            Ok(Load("\"" + board.Elf + "\" --page-size=16"));
            // With device address 0x51 the write gets no acknowledge, and mtloader exits with 1
            // and an I2C write error.
            var r = Load("\"" + board.Elf + "\" --device-address=0x51");
            Assert.True(r.ExitCode == 1 && r.Out.Contains("I2C error in writing"), r.ToString());
        }

        /// <summary>
        /// A protocol whose write window comes from expressions over its parameters, with a final
        /// check of the first byte written there; command-line values override the file's.
        /// </summary>
        [Fact]
        public void ProtocolSequencerAndParameters()
        {
            // Shared page body: {0} becomes BufferTo in the write sequence and ToBuffer in the
            // read sequence, and the loop runs $PAGE-SIZE times.
            const string page = "<Loop count=\"$PAGE-SIZE\">"
                + "<Sequence type=\"AddressTo\" command=\"AddressHigh\" value1=\"1\" value2=\"0\" />"
                + "<Sequence type=\"AddressTo\" command=\"AddressLow\" value1=\"0\" value2=\"1\" />"
                + "<Sequence type=\"{0}\" command=\"TargetMemory\" /></Loop>";
            // Expressions trace as AT = 0x4000 + 0x100 = 0x4100, AT_HIGH = 0x4100 / 256 = 0x41,
            // AT_LOW = 0x4100 & 0xFF = 0x00. Both window addresses are $AT, and the final check
            // runs only while CHECK is true.
            File.WriteAllText(Path.Combine(dir, "ram.xml"), "<MemoryProtocol name=\"RAM window\"><Parameters>"
                + "<Parameter name=\"PAGE-SIZE\" type=\"Integer\" value=\"64\" />"
                + "<Parameter name=\"BASE\" type=\"Hex\" value=\"0x4000\" />"
                + "<Parameter name=\"CHECK\" type=\"Boolean\" value=\"1\" /></Parameters><Expressions>"
                + "<Expression name=\"AT\" function=\"add\" op1=\"$BASE\" op2=\"0x100\" />"
                + "<Expression name=\"AT_HIGH\" function=\"div\" op1=\"$AT\" op2=\"256\" />"
                + "<Expression name=\"AT_LOW\" function=\"and\" op1=\"$AT\" op2=\"0xFF\" /></Expressions>"
                + "<MemoryBlocks><MemoryBlock address=\"0\" size=\"0x1000\" addressToWrite=\"$AT\" addressToRead=\"$AT\">"
                + "<WriteSequence>" + string.Format(page, "BufferTo") + "</WriteSequence>"
                + "<ReadSequence>" + string.Format(page, "ToBuffer") + "</ReadSequence>"
                + "<FinalSequence><If condition=\"$CHECK\">"
                + "<Sequence type=\"Write\" command=\"AddressHigh\" value1=\"$AT_HIGH\" />"
                + "<Sequence type=\"Write\" command=\"AddressLow\" value1=\"$AT_LOW\" />"
                + "<Sequence type=\"Error\" command=\"TargetMemory\" value1=\"0x4D\" value2=\"0xFF\" />"
                + "</If></FinalSequence></MemoryBlock></MemoryBlocks></MemoryProtocol>");

            // Packed, the image starts with "M" (0x4D) and is written at 0x4100 in pages of 16.
            var r = Load("\"" + board.Elf + "\" --settings=ram --page-size=16");
            Ok(r);
            Assert.Contains("Target: RAM window", r.Out);
            // --page-size=16 overrides the file's 64, so the first progress line reports 16 bytes.
            Assert.Contains($"Writing... 16 / {Packed} bytes", r.Out);
            Assert.Contains($"Reading... {Packed} / {Packed} bytes", r.Out);

            // Unpacked, the first byte written at 0x5100 is the program's own: the check fails.
            r = Load("\"" + board.Elf + "\" --settings=ram.xml --base=0x5000 --use_bootloader=0");
            // --settings=ram.xml names the same file with its extension. --base=0x5000 moves AT to
            // 0x5100, and --use_bootloader=0 drops the header, so the first byte is no longer
            // 0x4D.
            Assert.True(r.ExitCode == 1 && r.Out.Contains("APB or Memory I/F error at 0x5100."), r.ToString());
        }
    }
}
