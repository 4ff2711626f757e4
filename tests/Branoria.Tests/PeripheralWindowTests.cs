/*
 * Tests the peripheral window both as a running program and piece by piece. Three tests compile a
 * small program with mtcc and start sylatia in MI mode in the simulator, with the window switched
 * on, on an X screen of their own. They click and type into the window with xdotool, and they
 * check target memory through MI commands. The fourth test starts PeripheralWindow.exe alone to
 * get its error boxes. The last four tests call the XML loader, the ini file classes and
 * WindowController methods directly, with no screen. Each screen test needs a Screen before its
 * Debugger, because the Debugger compiles into and starts from the screen's directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Branoria.ConfigFile;
using Branoria.ControlWindow;
using Branoria.PeripheralsItem;
using Xunit;

namespace Branoria.Tests
{
    /// <summary>
    /// The peripheral window from bin/, started by sylatia (simulator) on an X screen of its own and
    /// driven with xdotool and xclip; then the rules its jobs rest on.
    /// </summary>
    public class PeripheralWindowTests
    {
        /// <summary>
        /// The worked values in the tests come from this device. PMODE sits at 0x9600 + 2 = 0x9602,
        /// and its description starts with [WL], which the loader turns into WriteOrder.LowerByte.
        /// MODE's ALT entry is marked isDefault and has no value. CH[%s] with dim 2 and increment 1
        /// becomes a single register, as the XML test checks.
        /// </summary>
        const string Xml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<device><width>16</width><peripherals>
  <peripheral><name>GPIO</name><baseAddress>0x9600</baseAddress><addressBlock><offset>0</offset><size>0x10</size></addressBlock>
    <registers>
      <register><name>PDATA</name><description>Port data</description><addressOffset>0</addressOffset><size>8</size><access>read-write</access>
        <fields><field><name>P0</name><bitRange>[0:0]</bitRange></field><field><name>HIGH</name><bitRange>[7:4]</bitRange></field></fields></register>
      <register><name>PMODE</name><description>[WL]Port mode</description><addressOffset>2</addressOffset><size>16</size><access>read-write</access>
        <fields><field><name>MODE</name><bitRange>[1:0]</bitRange><enumeratedValues>
            <enumeratedValue><name>IN</name><description>Input</description><value>0</value></enumeratedValue>
            <enumeratedValue><name>OUT</name><description>Output</description><value>1</value></enumeratedValue>
            <enumeratedValue><name>ALT</name><description>Other</description><isDefault>true</isDefault></enumeratedValue></enumeratedValues></field>
          <field><name>SPEED</name><bitRange>[11:4]</bitRange></field></fields></register>
    </registers></peripheral>
  <peripheral><name>TIMER</name><baseAddress>0x9610</baseAddress><addressBlock><offset>0</offset><size>0x10</size></addressBlock>
    <registers>
      <register><name>CTRL</name><description>Control</description><addressOffset>0</addressOffset><size>8</size><access>read-write</access>
        <fields><field><name>EN</name><bitRange>[0:0]</bitRange></field></fields></register>
      <register><name>CH[%s]</name><dim>2</dim><dimIncrement>1</dimIncrement><addressOffset>4</addressOffset><size>8</size><access>read-only</access>
        <fields><field><name>ON</name><bitRange>[0:0]</bitRange></field></fields></register>
    </registers></peripheral>
</peripherals></device>";

        /// <summary>An Xvfb screen of the test's own, the programs started on it, and the tools that drive them.</summary>
        sealed class Screen : XScreen
        {
            /// <summary>
            /// Both files are written before any program starts. pw.ini points XMLFilePath at
            /// dev.xml by a relative name, and the constructor argument is appended after that, so
            /// each test adds its own [Peripheral] or [Window] sections.
            /// </summary>
            public Screen(string ini) : base(20000, "0.5", 30000)
            {
                File.WriteAllText(Path.Combine(Dir, "dev.xml"), Xml);
                File.WriteAllText(Path.Combine(Dir, "pw.ini"), "[FilePath]\nXMLFilePath=dev.xml\n" + ini);
            }

            /// <summary>
            /// The position is taken relative to the PeripheralWindow window. A count of 2 gives
            /// the double click that the tests use to open a cell for editing.
            /// </summary>
            public void Click(int x, int y, int count = 1) => On("PeripheralWindow", $"mousemove --window %1 {x} {y} click --repeat {count} --delay 100 1 sleep 0.7");

            /// <summary>
            /// Unlike Click, this sends keys to whatever has the focus, so it follows a Click that
            /// put the focus in the right control.
            /// </summary>
            public void Keys(string keys) => Tool("xdotool", "key --delay 50 " + keys + " sleep 0.7");

            /// <summary>Copies the text of the focused text box of the window.</summary>
            public string Copy(int x, int y)
            {
                // The click focuses the box, ctrl+a selects its whole text and ctrl+c puts it on
                // the clipboard, which xclip then prints.
                On("PeripheralWindow", $"mousemove --window %1 {x} {y} click 1 key ctrl+a ctrl+c sleep 0.3");
                return Tool("xclip", "-o -selection clipboard");
            }

            /// <summary>The text of the error message box (copied with Ctrl+C), which is then closed.</summary>
            public string Message()
            {
                // The box is found by its title, clicked so that it has the focus, and its text is
                // copied. Return then closes it, after which the tests expect the program to exit.
                On("Peripheral Window Error", "mousemove --window %1 20 20 click 1 key ctrl+c sleep 0.3");
                string text = Tool("xclip", "-o -selection clipboard");
                Keys("Return");
                return text;
            }

            /// <summary>
            /// Read anew on each use, so it shows what the window wrote when sylatia quit, not what
            /// the constructor wrote.
            /// </summary>
            public string Ini => File.ReadAllText(Path.Combine(Dir, "pw.ini"));
        }

        /// <summary>sylatia in MI mode, in the simulator, with its debug port and the peripheral window.</summary>
        sealed class Debugger
        {
            readonly Process p;
            /// <summary>
            /// Every line read from sylatia goes here, so that a failed assertion shows the whole
            /// MI exchange.
            /// </summary>
            public readonly System.Text.StringBuilder Log = new System.Text.StringBuilder();

            public Debugger(Screen s)
            {
                // A trivial program is enough, because the tests only need something to load and a
                // main to break at; compiling must exit with 0.
                File.WriteAllText(Path.Combine(s.Dir, "t.c"), "int main(void) { return 0; }\n");
                Assert.Equal(0, Run.Program("mtcc.exe", "-g -o t t.c", s.Dir).ExitCode);
                int port = Run.FreePort();
                // The window option and pw.ini are passed here, but the window appears only after
                // a program is loaded, as the first test checks.
                p = s.Start("mono", "--debug \"" + Path.Combine(Run.Bin, "sylatia.exe") + "\" --interpreter=mi --sim-mode=true --data-size=2 " +
                                    $"--debug-port={port} --show-peripheral-window=true --peripheral-window-setting=pw.ini");
            }

            /// <summary>Sends an MI command and returns its result record (or the first line starting with UNTIL).</summary>
            public string Mi(string command, string until = "^")
            {
                // Lines are read until one starts with until. The default "^" stops at a result
                // record such as ^done or ^exit, and the other lines are only logged. Each line
                // must come within 30 s. A null line (output closed) also ends the loop and is
                // returned.
                p.StandardInput.WriteLine(command);
                while (true)
                {
                    var line = p.StandardOutput.ReadLineAsync();
                    Assert.True(line.Wait(30000), "no answer to " + command + "\n" + Log);
                    Log.AppendLine(line.Result);
                    if (line.Result == null || line.Result.StartsWith(until)) return line.Result;
                }
            }

            public void Quit()
            {
                // The answer must be ^exit, and sylatia must then end within 30 s, which also
                // takes the window down with it.
                Assert.Equal("^exit", Mi("-gdb-exit"));
                Assert.True(p.WaitForExit(30000), Log.ToString());
            }
        }

        [Fact]
        public void SylatiaOpensTheWindowAfterLoadingAndClosesItWhenItQuits()
        {
            using (var s = new Screen("[Peripheral]\nSelectedPeripheral=GPIO\n"))
            {
                var d = new Debugger(s);
                Assert.Equal("^done", d.Mi("-file-exec-and-symbols t.elf"));
                Assert.True(s.Shown("PeripheralWindow"));
                d.Quit();
                Assert.True(s.Shown("PeripheralWindow", false));
            }
        }

        [Fact]
        public void WindowListsReadsAndWritesRegistersAndFieldsThroughSylatia()
        {
            using (var s = new Screen("[Peripheral]\nSelectedPeripheral=GPIO\n"))
            {
                var d = new Debugger(s);
                d.Mi("-file-exec-and-symbols t.elf");
                Assert.True(s.Shown("PeripheralWindow"));
                d.Mi("-break-insert main");
                Assert.Contains("reason=\"breakpoint-hit\"", d.Mi("-exec-run", "*stopped"));
                // PDATA becomes 0x05, and PMODE gets its bytes 0x01 and 0x74 low byte first, so it
                // reads 0x7401 once the window reloads.
                foreach (var write in new[] { "0x9600 1 0x05", "0x9602 1 0x01", "0x9603 1 0x74" }) d.Mi("-data-write-memory " + write);
                s.Click(300, 14);                           // Reload
                s.Click(100, 80);                           // PMODE, shown in the description box
                // The description box holds the name, bits 15..0 of the 16-bit register, RW for
                // read-write, the address 0x9600 + 2, and the description with its [WL] marker
                // kept.
                Assert.Equal("PMODE\nBits[15..0] RW (@ 0x9602) [WL]Port mode", s.Copy(200, 440).Replace("\r", ""));

                s.Click(8, 60);                             // expand PDATA: P0, HIGH
                s.Click(208, 80);                           // P0 checked: bit 0 of the 0x05 read flips
                s.Click(250, 100, 2);                       // edit HIGH
                // After the P0 click PDATA is 0x04. Typing a into HIGH sets bits 7..4 to 0xA and
                // keeps the low nibble, giving 0xA4.
                s.Keys("End BackSpace BackSpace BackSpace BackSpace a Return");
                s.Click(250, 120, 2);                       // edit PMODE, [WL]: lower byte first
                // 0x1234 is written low byte first, so 0x34 goes to 0x9602 and 0x12 to 0x9603.
                // Read from 0x9600, the four bytes are a4, then 00 from the untouched 0x9601, then
                // 34 and 12.
                s.Keys("End BackSpace BackSpace BackSpace BackSpace BackSpace BackSpace 0 x 1 2 3 4 Return");
                Assert.Contains("contents=\"a4003412\"", d.Mi("-data-read-memory-bytes 0x9600 4"));

                s.Click(8, 120);                            // expand PMODE: MODE, SPEED
                s.Click(100, 140);
                // MODE is bits 1..0 of 0x1234, which are 0, so the list shows IN. One Down picks
                // OUT = 1, and the register becomes 0x1235, read as the bytes 35 12.
                s.Keys("alt+Down Down Return");             // MODE: IN (0) to OUT (1)
                Assert.Contains("contents=\"3512\"", d.Mi("-data-read-memory-bytes 0x9602 2"));
                d.Quit();
            }
        }

        [Fact]
        public void ChosenPeripheralAndWindowBoundsAreKeptInTheIniFile()
        {
            // The window is not moved here, so the bounds it writes on quitting must equal the
            // ones it was given.
            using (var s = new Screen("[Peripheral]\nSelectedPeripheral=GPIO\n[Window]\nLeft=30\nTop=40\nWidth=420\nHeight=500\n"))
            {
                var d = new Debugger(s);
                d.Mi("-file-exec-and-symbols t.elf");
                Assert.True(s.Shown("PeripheralWindow"));
                s.Click(100, 14);
                s.Keys("Down Return");                      // TIMER
                d.Quit();
                Assert.Contains("SelectedPeripheral=TIMER", s.Ini);
                Assert.Contains("Left=30\nTop=40\nWidth=420\nHeight=500", s.Ini);

                d = new Debugger(s);
                d.Mi("-file-exec-and-symbols t.elf");
                Assert.True(s.Shown("PeripheralWindow"));
                // The second run starts from the ini file that the first run wrote, so TIMER is
                // shown at once, and its first register is CTRL.
                s.Click(100, 60);
                Assert.StartsWith("CTRL", s.Copy(200, 440));
                d.Quit();
            }
        }

        [Fact]
        public void MissingSettingsFileAndMalformedXmlGiveTheirMessages()
        {
            using (var s = new Screen(""))
            {
                // --port=1 is given only so that the window starts at all; it fails on the
                // settings file before any connection is needed.
                var p = s.Start("mono", "\"" + Path.Combine(Run.Bin, "PeripheralWindow.exe") + "\" --port=1 --configPath=\"nothere.ini\"");
                Assert.Contains("The file does not exist in the specified location.\n\nFilePath 'nothere.ini'", s.Message().Replace("\r", ""));
                Assert.True(p.WaitForExit(20000));

                // The XML ends after the opening tags, which is enough for the invalid-format
                // message, and no window must come up after it.
                File.WriteAllText(Path.Combine(s.Dir, "dev.xml"), "<device><width>16</width><peripherals>");
                p = s.Start("mono", "\"" + Path.Combine(Run.Bin, "PeripheralWindow.exe") + "\" --port=1 --configPath=pw.ini");
                Assert.Contains("The format of the XML file is invalid.", s.Message());
                Assert.True(p.WaitForExit(20000));
                Assert.False(s.Shown("PeripheralWindow"));
            }
        }

        /// <summary>
        /// Finds the method by name, private ones included. It rethrows the inner exception of a
        /// TargetInvocationException, so that Assert.Throws sees the type the method itself threw.
        /// </summary>
        static T Call<T>(object target, string name, params object[] args)
        {
            var method = typeof(WindowController).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { return (T)method.Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        [Fact]
        public void XmlGivesPeripheralsRegistersFieldsAndArraysAndItsFormatIsChecked()
        {
            string path = Path.Combine(Run.NewDir(), "dev.xml");
            var loader = new XMLLoader();
            // Each Load overwrites the same file, so every variant below is loaded on its own.
            XMLLoader.DeviceElement Load(string xml) { File.WriteAllText(path, xml); return loader.LoadXML(path); }

            XMLLoader.CheckCMSISFormat(Load(Xml));
            var peripherals = loader.PartingDataXML(Load(Xml)).peripherals;
            Assert.Equal(new[] { "GPIO", "TIMER" }, peripherals.Select(p => p.Name));
            Assert.Equal(0x9610, peripherals[1].BaseAddress);
            var pmode = peripherals[0].registers[1];
            Assert.Equal(new object[] { 2, 16, WriteOrder.LowerByte }, new object[] { pmode.AddressOffset, pmode.Size, pmode.WriteOrder });
            // Sizes come from the bit ranges: [1:0] gives 2 and [11:4] gives 8.
            Assert.Equal(new[] { 2, 8 }, pmode.fields.Select(f => f.Size));
            Assert.Equal(new[] { "IN", "OUT", "ALT" }, pmode.fields[0].enumeratedValues.Select(v => v.Name));
            var ch = peripherals[1].registers[1];
            Assert.Equal(new object[] { "CH", 16 }, new object[] { ch.Name, ch.Size });
            // Each array element's fields are prefixed with its index, and their bits are moved up
            // by 8 bits for each element, so the two 8-bit elements make one 16-bit register.
            Assert.Equal(new[] { "[0]: ON [0:0]", "[1]: ON [8:8]" }, ch.fields.Select(f => f.Name + " " + f.BitRange));

            // A [WL] that does not start the description is rejected by PartingDataXML. The three
            // cases after it are rejected by CheckCMSISFormat: a second addressBlock, a %s name
            // without dim, and a device without width.
            Assert.Throws<FormatException>(() => loader.PartingDataXML(Load(Xml.Replace("[WL]Port mode", "Port [WL]mode"))));
            Assert.Throws<FormatException>(() => XMLLoader.CheckCMSISFormat(Load(Xml.Replace("<addressBlock>", "<addressBlock/><addressBlock>"))));
            Assert.Throws<FormatException>(() => XMLLoader.CheckCMSISFormat(Load(Xml.Replace("<dim>2</dim>", ""))));
            Assert.Throws<FormatException>(() => XMLLoader.CheckCMSISFormat(Load(Xml.Replace("<width>16</width>", ""))));
        }

        [Fact]
        public void FieldBitsAreReadMergedAndCheckedAcrossBytes()
        {
            // No constructor runs, which is enough because the methods called here take everything
            // they need as arguments.
            var c = FormatterServices.GetUninitializedObject(typeof(WindowController));
            var pmode = new List<byte> { 0x01, 0x74 };
            // The bytes come low first, so PMODE is 0x7401. Bits 11..4 are (0x7401 >> 4) & 0xFF =
            // 0x40, and bits 14..12 are 7. A write-only register reads as 0.
            Assert.Equal(0x40u, Call<uint>(c, "GetFieldValue", 4, 11, pmode, "read-write"));
            Assert.Equal(0x7401u, Call<uint>(c, "GetFieldValue", 0, 15, pmode, "read-write"));
            Assert.Equal(0x7u, Call<uint>(c, "GetFieldValue", 12, 14, pmode, "read-write"));
            Assert.Equal(0u, Call<uint>(c, "GetFieldValue", 4, 11, pmode, "write-only"));

            var bits = Call<List<byte>>(c, "MoveBitField", 4, 11, 0, 16, 0xABu);
            // 0xAB moved to bits 11..4 is 0x0AB0. The other bits of 0x7401 are 0x7001, and
            // together they make 0x7AB1, returned low byte first.
            Assert.Equal(new byte[] { 0xB1, 0x7A }, Call<List<byte>>(c, "GetMaskedRegisterList", 4, 11, pmode, bits, 0, 16));
            var cleared = Call<List<byte>>(c, "MoveBitField", 4, 19, 0, 24, 0u);
            // Clearing bits 19..4 of 0xFFFFFF keeps only 0xF0000F, which gives the bytes 0F 00 F0.
            Assert.Equal(new byte[] { 0x0F, 0x00, 0xF0 }, Call<List<byte>>(c, "GetMaskedRegisterList", 4, 19, new List<byte> { 0xFF, 0xFF, 0xFF }, cleared, 0, 24));
            Assert.Equal("0x1234", Call<string>(c, "ConvertRegisterValue2Text", new List<byte> { 0x34, 0x12 }));
            // The 8-bit width gives two hex digits, so 0xA is shown as 0x0A.
            Assert.Equal("0x0A", Call<string>(c, "ConvertFieldValue2Text", 0xAu, 8, "read-write"));

            var field = new ColumnNode("HIGH", 4, "[7:4]", 0x9600, "", "read-write", 0u, "0x0");
            Assert.Equal("A", Call<string>(c, "CheckWritedTextBoxValue", "0xA", field));
            // HIGH is 4 bits wide, and 0x1F needs 5 of them.
            Assert.Throws<OverflowException>(() => Call<string>(c, "CheckWritedTextBoxValue", "0x1F", field));
            var tenBits = new ColumnNode("TEN", 10, "[9:0]", 0x9600, "", "read-write", 0u, "0x000");
            Assert.Equal("3FF", Call<string>(c, "CheckWritedTextBoxValue", "0x3FF", tenBits));
            // Digits typed without 0x are returned as typed, leading zeros included, whereas the
            // 0x prefix is taken off above.
            Assert.Equal("0005", Call<string>(c, "CheckWritedTextBoxValue", "0005", tenBits));
            Assert.ThrowsAny<ArgumentException>(() => Call<string>(c, "CheckWritedTextBoxValue", "", tenBits));
            // With WriteOrder.FieldByteOnly and 8 bits, a single digit is padded to two.
            Assert.Equal("05", Call<string>(c, "CheckWritedTextBoxValue", "5", new ColumnNode("PDATA", 8, "", 0x9600, "", WriteOrder.FieldByteOnly, "read-write", null, "")));

            var texts = new List<string> { "0", "1", "3" };
            var values = new List<uint> { 0, 1, 3 };
            c.GetType().GetMethod("AddIsDefaultValueList").Invoke(c, new object[] { texts, values, "RSV", "Reserved", 2 });
            Assert.Equal(new uint[] { 0, 1, 2, 3 }, values);
            // The isDefault entry gets value 2, placed between 1 and 3 in both lists, and its text
            // is built as value:name=description.
            Assert.Equal("2:RSV=Reserved", texts[2]);
            var defaultFirst = new List<uint>();
            c.GetType().GetMethod("AddIsDefaultValueList").Invoke(c, new object[] { new List<string>(), defaultFirst, "RSV", "Reserved", 2 });
            Assert.Equal(new uint[] { 3 }, defaultFirst);
        }

        [Fact]
        public void IniFileGivesAndKeepsTheSettingsAndRejectsWhatIsMissing()
        {
            string dir = Run.NewDir(), path = Path.Combine(dir, "pw.ini");
            // The profile functions come from the stand-in beside the (shadow-copied) program.
            File.Copy(Path.Combine(Run.Bin, "libkernel32.so"), Path.Combine(Path.GetDirectoryName(typeof(IniFiles).Assembly.Location), "libkernel32.so"), true);
            Assert.Throws<FileNotFoundException>(() => new RWConfigFile(Path.Combine(dir, "nothere.ini")));
            File.WriteAllText(path, "; settings\n[filepath]\n  XMLFilePath = \"dev.xml\"\n[Other]\nSelectedPeripheral=x\n");
            var config = new RWConfigFile(path);
            // The section name is matched whatever its case, and the spaces and quotes around the
            // value are dropped.
            Assert.Equal("dev.xml", config.LoadXMLFilePath());
            // SelectedPeripheral must be under [Peripheral], so its copy under [Other] does not
            // count.
            Assert.Throws<FormatException>(() => config.ReadConfigFile());
            Assert.Throws<FormatException>(() => config.IsLoadXMLFile(""));
            Assert.Throws<FileNotFoundException>(() => config.IsLoadXMLFile(Path.Combine(dir, "dev.xml")));

            config.WriteConfigFile("GPIO");
            config.WriteConfigFile("TIMER");
            Assert.Equal("TIMER", new RWConfigFile(path).ReadConfigFile());
            // The first write adds a [Peripheral] section at the end, and the second only replaces
            // its value; the rest of the file stays as it was.
            Assert.Equal("; settings\n[filepath]\n  XMLFilePath = \"dev.xml\"\n[Other]\nSelectedPeripheral=x\n[Peripheral]\nSelectedPeripheral=TIMER\n", File.ReadAllText(path));

            var c = FormatterServices.GetUninitializedObject(typeof(WindowController));
            var list = new List<Peripheral> { new Peripheral("GPIO", "", 0, 0, 0, false), new Peripheral("TIMER", "", 0, 0, 0, false) };
            Assert.Equal(1, Call<int>(c, "SearchPeripheralName", "TIMER", list));
            // A name that is not in the list throws, rather than giving an index such as -1.
            Assert.Throws<DirectoryNotFoundException>(() => Call<int>(c, "SearchPeripheralName", "UART", list));
        }
    }
}
