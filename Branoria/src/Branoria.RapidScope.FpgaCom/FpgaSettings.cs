using System;
using Branoria.RapidScope.Settings;

namespace Branoria.RapidScope.FpgaCom
{
    /// <summary>
    /// Settings of the debug adapters, held in one shared instance; section [FpgaCom] of the
    /// user's settings file.
    /// </summary>
    public class FpgaSettings : SettingClass
    {
        public static string SectionName = "FpgaCom";

        private static readonly FpgaSettings _singleInstance = new FpgaSettings();

        public static FpgaSettings Instance
        {
            get { return _singleInstance; }
        }

        /// <summary>Description of the FTDI device of the FPGA board; empty lets the user choose.</summary>
        public string UsbDeviceDescription { get; set; } = "";
        /// <summary>VID and PID of the opened adapter, for the unplug check.</summary>
        public string UsbDeviceVid { get; set; } = "";
        public string UsbDevicePid { get; set; } = "";
        /// <summary>Frames read from the board at a time.</summary>
        public uint NumPacketReceive { get; set; } = 4;
        /// <summary>Pause after main loop commands, in milliseconds.</summary>
        public uint WaitTimeMs { get; set; } = 10;
        /// <summary>Bytes skipped after an FPGA reset.</summary>
        public uint NumPurge { get; set; } = 510 * 16;
        /// <summary>Clock of the FPGA board in Hz.</summary>
        public uint FpgaClock { get; set; } = 48000000;
        /// <summary>Clock of the target's debug interface in Hz; 0 keeps the adapter's.</summary>
        public uint DebugInterfaceClockSpeed { get; set; } = 0;
        /// <summary>Clock divider of the sampling when no debug interface clock is set.</summary>
        public ushort SamplingCycle { get; set; } = 1;
        /// <summary>Automatic retries of a failed USB debug interface call.</summary>
        public int MaxRetryDebugInterface { get; set; } = 3;

        private FpgaSettings()
        {
        }

        public override void SaveSettings(string settingFilePath)
        {
            using (var setting = new IniFile(settingFilePath))
            {
                setting.SetValue(SectionName, "UsbDeviceDescription", UsbDeviceDescription);
                setting.SetValue(SectionName, "NumPacketReceive", (int)NumPacketReceive);
                setting.SetValue(SectionName, "WaitTimeMs", (int)WaitTimeMs);
                setting.SetValue(SectionName, "NumPurge", (int)NumPurge);
                setting.SetValue(SectionName, "FpgaClock", (int)FpgaClock);
                setting.SetValue(SectionName, "DebugInterfaceClockSpeed", (int)DebugInterfaceClockSpeed);
                setting.SetValue(SectionName, "SamplingCycle", SamplingCycle);
                setting.SetValue(SectionName, "MaxRetryDebugInterface", MaxRetryDebugInterface);
            }
        }

        /// <summary>
        /// Reads the settings; a missing value keeps its default. Without fullRestore only the
        /// device description is read.
        /// </summary>
        public override void RestoreSettings(string settingFilePath, bool fullRestore = true)
        {
            using (var setting = new IniFile(settingFilePath))
            {
                UsbDeviceDescription = setting.GetValueStringAcceptEmpty(SectionName, "UsbDeviceDescription");
                if (!fullRestore)
                {
                    return;
                }
                NumPacketReceive = (uint)setting.GetValueInt(SectionName, "NumPacketReceive", (int)NumPacketReceive);
                WaitTimeMs = (uint)setting.GetValueInt(SectionName, "WaitTimeMs", (int)WaitTimeMs);
                NumPurge = (uint)setting.GetValueInt(SectionName, "NumPurge", (int)NumPurge);
                FpgaClock = (uint)setting.GetValueInt(SectionName, "FpgaClock", (int)FpgaClock);
                DebugInterfaceClockSpeed = (uint)setting.GetValueInt(SectionName, "DebugInterfaceClockSpeed", (int)DebugInterfaceClockSpeed);
                SamplingCycle = (ushort)setting.GetValueInt(SectionName, "SamplingCycle", SamplingCycle);
                MaxRetryDebugInterface = setting.GetValueInt(SectionName, "MaxRetryDebugInterface", MaxRetryDebugInterface);
            }
        }
    }
}
