/*
 * Holds a memory protocol's named parameters and reads them back with defaults. MemorySettingsBase
 * keeps the dictionary and two lookup helpers. MemoryProtocol builds on it: its constructor seeds
 * the SETTINGS and PROGRAM_DATA path entries, and its properties expose fixed keys such as
 * PAGE-SIZE or ENCRYPT as typed values that fall back to built-in defaults when the key is absent.
 * Its MemoryBlocks list starts empty and is filled by MemoryProtocolRepository.Load.
 */
using System.Collections.Generic;

namespace Branoria.MtLoader.Memory
{
    abstract class MemorySettingsBase
    {
        public Dictionary<string, MemoryParameter> Parameters { get; } = new Dictionary<string, MemoryParameter>();

        /// <summary>
        /// Returns false and hands back defaultValue when the name is missing. A present entry
        /// yields its raw StringValue whatever its Type.
        /// </summary>
        public bool TryGetStringParameter(string name, out string outputValue, string defaultValue = "")
        {
            MemoryParameter value;
            bool rv = Parameters.TryGetValue(name, out value);
            outputValue = rv ? value.StringValue : defaultValue;
            return rv;
        }

        /// <summary>
        /// The double from Value is cast to int, truncating toward zero, so 2.9 gives 2. A present
        /// entry whose Type is String reads as 0, not as defaultValue, because Value ignores the
        /// text for that type.
        /// </summary>
        public int GetIntParameter(string name, int defaultValue = 0)
        {
            MemoryParameter value;
            if (!Parameters.TryGetValue(name, out value))
            {
                return defaultValue;
            }
            return (int)value.Value;
        }

    }



    class MemoryProtocol : MemorySettingsBase
    {
        public string Name { get; set; }


        #region Protocol parameter

        /// <summary> Program Loader のページサイズ。 </summary>
        public int PageSize
        {
            get
            {
                return GetIntParameter("PAGE-SIZE", 64);
            }
        }


        /// <summary> メモリのワードサイズ。 </summary>
        public int WordSize
        {
            get
            {
                return GetIntParameter("WORD-SIZE", 1);
            }
        }


        public bool UseBootloader
        {
            get
            {
                // Any non-zero value enables it; an absent key gives false.
                int st = GetIntParameter("USE_BOOTLOADER", 0);
                return st != 0;
            }
        }


        public int DebugIfClock
        {
            get
            {
                return GetIntParameter("DEBUG_IF_CLOCK", 1);
            }
        }


        /// <summary> 暗号処理の有無 </summary>
        public bool Encrypt
        {
            get
            {
                // The default of 1 means encryption counts as on when the key is absent.
                int ite = GetIntParameter("ENCRYPT", 1);
                return ite != 0;
            }
        }

        /// <summary> 暗号処理のキー </summary>
        public int EncryptKey
        {
            get
            {
                return GetIntParameter("ENCRYPT-KEY", 0x4d52);  // 19794u
            }
        }


        /// <summary> 書きこみ後ウェイト時間（ミリ秒） </summary>
        public int WaitTime
        {
            get
            {
                return GetIntParameter("WAIT-TIME", 0);
            }
        }

        #endregion


        /// <summary> 設定情報ファイルパスのパラメータ名　 </summary>
        public static string SettingsName { get { return "SETTINGS"; } }

        public string SettingsPath
        {
            get
            {
                // This is empty only if the SETTINGS entry has been removed, since the constructor
                // always adds it.
                return Parameters.ContainsKey(SettingsName) ? Parameters[SettingsName].StringValue : string.Empty;
            }
        }


        public static string ProgramDataName { get { return "PROGRAM_DATA"; } }

        public string ProgramDataPath
        {
            get
            {
                return Parameters.ContainsKey(ProgramDataName) ? Parameters[ProgramDataName].StringValue : string.Empty;
            }
        }


        /// <summary> 利用可能なメモリブロック </summary>
        public List<MemoryBlock> MemoryBlocks { get; } = new List<MemoryBlock>();


        /// <summary>
        /// Seeds the two file-path parameters with Order 0 and 1, so parameters loaded from XML
        /// afterwards are numbered from 2. The settings entry gets a default relative path; the
        /// program data entry starts empty.
        /// </summary>
        public MemoryProtocol() : base()
        {
            Parameters[SettingsName] = new MemoryParameter(SettingsName, string.Empty, "Device settings (*.xml)|*.xml|All files (*.*)|(*.*)")
            {
                Order = 0, Description = "Device Settings", StringValue = @"Device\i2c_eeprom.xml"
            };
            Parameters[ProgramDataName] = new MemoryParameter(ProgramDataName, string.Empty, "Program data (*.elf)|*.elf|All files (*.*)|(*.*)")
            {
                Order = 1, Description = "Program data"
            };
        }
    }
}
