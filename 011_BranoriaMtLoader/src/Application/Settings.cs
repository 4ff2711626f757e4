/*
 * Holds the loader's command-line and device settings. Parse takes the first unnamed argument as
 * Path, copies the named arguments into the base Parameters, and builds MemoryProtocol either from
 * a settings file or from the arguments themselves. Most properties then read typed values from
 * MemoryProtocol, while OutputPath and DebugIfClock read the raw base Parameters. Parse must run
 * before any MemoryProtocol-backed property is read, because MemoryProtocol stays null until then.
 * Current is a shared instance that MtProxy reads from and writes InterfaceType into.
 */
using Branoria.MtLoader.Memory;
using Branoria.Shared;
using Branoria.RapidScope.Plugin;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Branoria.MtLoader.Application
{
    class Settings : MemorySettingsBase
    {
        /// <summary>
        /// Shared instance that MtProxy reads in its constructor, so it must be assigned and parsed
        /// before an MtProxy is created.
        /// </summary>
        public static Settings Current { get; set; }
        public string Path { get; set; }
        public string OutputPath
        {
            get
            {
                string result = string.Empty;
                // Reads the raw base Parameters, not MemoryProtocol. When OUT is present with an
                // empty value, the output falls back to Path plus .bin; for example, Path fw.hex
                // gives fw.hex.bin.
                if (TryGetStringParameter("OUT", out result, string.Empty) && string.IsNullOrEmpty(result))
                {
                    result = Path + ".bin";
                }
                return result;
            }
        }
        public InterfaceType InterfaceType { get; set; }

        /// <summary>
        /// Each switch is on for any nonzero value. When no settings file is used, Parse stores a
        /// valueless flag as 1, so the flag alone turns the switch on.
        /// </summary>
        public bool Encrypt { get { return MemoryProtocol.GetIntParameter("ENCRYPT", 0) != 0; } }
        public bool NoVerify { get { return MemoryProtocol.GetIntParameter("NO-VERIFY", 0) != 0; } }
        public int EncryptionKey { get { return MemoryProtocol.GetIntParameter("ENCRYPT-KEY", 0x4D52); } }
        public int PeripheralAddress { get { return MemoryProtocol.GetIntParameter("PERIPHERAL-ADDRESS", 0x9600); } }
        public int SlaveAddress { get { return MemoryProtocol.GetIntParameter("DEVICE-ADDRESS", 0x50); } }
        public int PageSize { get { return MemoryProtocol.GetIntParameter("PAGE-SIZE", 64); } }
        public int WordSize { get { return MemoryProtocol.GetIntParameter("WORD-SIZE", 1); } }
        public int WordAddressWidth { get { return MemoryProtocol.GetIntParameter("WORD-ADDRESS-WIDTH", 16); } }
        public bool UseBootloader { get { return MemoryProtocol.GetIntParameter("USE_BOOTLOADER", 1) != 0; } }
        public uint DebugIfClock
        {
            get
            {
                string key = "DEBUG-CLOCK";
                double clock = 0;
                // Accepts a number with an optional fraction followed directly by Hz, kHz or MHz,
                // case-sensitive and with no space; 1.5MHz gives 1.5 × 1000000 = 1500000. Text
                // that doesn't match leaves Groups[1] empty, so TryParse fails and clock stays 0.
                if (TryGetStringParameter(key, out string value, string.Empty) && !string.IsNullOrEmpty(value))
                {
                    Match mc = Regex.Match(value, @"(\d+(\.\d+)?)(Hz|kHz|MHz)");
                    double.TryParse(mc.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out clock);
                    var unit = mc.Groups[3].Value;
                    if (unit == "kHz") clock *= 1000;
                    if (unit == "MHz") clock *= 1000000;
                }

                // The cast truncates, so 1.5Hz returns 1.
                return (uint)clock;
            }
        }

        public string MtProxyAddress
        {
            get
            {
                // Falls back to the local loopback address when the parameter can't be read.
                if (MemoryProtocol.TryGetStringParameter("MTPROXY-ADDRESS", out string result, string.Empty))
                {
                    return result;
                }
                return "127.0.0.1";
            }
        }

        public int MtProxyPort { get { return MemoryProtocol.GetIntParameter("MTPROXY-PORT", 22222); } }

        public Dictionary<int, int> InitialSequence
        {
            get
            {
                Dictionary<int, int> result = new Dictionary<int, int>();
                // INIT holds comma-separated address:data pairs; for example, 16:1,32:2 gives
                // {16→1, 32→2}. Pairs without exactly one colon, or with a number that fails to
                // parse, are skipped, and a repeated address keeps its last value. Each read
                // builds a fresh dictionary.
                if (MemoryProtocol.TryGetStringParameter("INIT", out string value, string.Empty))
                {
                    string[] splits = value.Split(',');
                    foreach (var seqence in splits)
                    {
                        string[] items = seqence.Split(':');
                        if (items.Length == 2 && ArgReader.TryParseInt(items[0], out int address) && ArgReader.TryParseInt(items[1], out int data))
                        {
                            result[address] = data;
                        }
                    }
                }
                return result;
            }
        }
        public MemoryProtocol MemoryProtocol { get; private set; }
        public MemoryBlock CurrentMemoryBlock { get; set; }
        /// <summary>
        /// Only the PpAdapter interface inverts the mask; MtProxy sets InterfaceType after it
        /// queries the proxy.
        /// </summary>
        public bool InvertMask { get { return this.InterfaceType == InterfaceType.PpAdapter; } }

        public void Parse(string[] args)
        {
            ArgReader arg = new ArgReader(args, "--", "=");

            // With no unnamed argument, Path is empty rather than null.
            Path = arg.Unnamed.Count > 0 ? arg.Unnamed[0] : string.Empty;
            foreach (var item in arg.Named)
            {
                // Raw values go into the base Parameters unchanged, so OutputPath and DebugIfClock
                // see an empty string for a valueless flag.
                Parameters.Add(item.Key, new MemoryParameter(item.Key, item.Value));
            }

            if (arg.Named.TryGetValue("SETTINGS", out string path))
            {
                // A name with no extension gets .xml, so board becomes board.xml.
                if (string.IsNullOrWhiteSpace(System.IO.Path.GetExtension(path)))
                {
                    path = System.IO.Path.ChangeExtension(path, "xml");
                }

                if (!File.Exists(path))
                {
                    // Falls back to the Device folder under the application directory.
                    // Path.Combine returns a rooted path unchanged, so an absolute path is checked
                    // twice as it stands.
                    path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Device", path);
                }

                if (!File.Exists(path))
                {
                    throw new FileNotFoundException(string.Concat(@"""", path, @""" is not found!"), path);
                }

                try
                {
                    // The named arguments go to the loader along with the file. Any load failure
                    // is rethrown as InvalidDataException, with the path as its message and the
                    // original as the inner exception.
                    MemoryProtocol = MemoryProtocolRepository.Load(path, arg.Named);
                }
                catch (Exception e)
                {
                    throw new InvalidDataException(path, e);
                }
            }
            else
            {
                MemoryProtocol = new MemoryProtocol();
                foreach (var item in arg.Named)
                {
                    // As with a settings file, a bare flag such as "--no-verify" turns a switch on.
                    MemoryProtocol.Parameters.Add(item.Key, new MemoryParameter(item.Key, string.IsNullOrEmpty(item.Value) ? "1" : item.Value));
                }
            }
        }

    }
}
