using System;

namespace Branoria.RapidScope.FpgaCom
{
    public interface IInterruptResponseDataLoader : IStructLoader<InterruptResponseData>
    {
    }

    public interface IInterruptResponseDataV2Loader : IStructLoader<InterruptResponseDataV2>
    {
    }

    /// <summary>
    /// Sampling channels of the FPGA board.
    /// </summary>
    [Flags]
    public enum ChFlag
    {
        Channel1 = 0x01,
        Channel2 = 0x02,
        Channel3 = 0x04,
        Channel4 = 0x08,
    }

    /// <summary>
    /// Trigger registers of the sampling channels, three per channel.
    /// </summary>
    public enum Tool2Register
    {
        CH1_TRIG1, CH1_TRIG2, CH1_TRIG3,
        CH2_TRIG1, CH2_TRIG2, CH2_TRIG3,
        CH3_TRIG1, CH3_TRIG2, CH3_TRIG3,
        CH4_TRIG1, CH4_TRIG2, CH4_TRIG3,
    }

    /// <summary>
    /// Command1 and Command2 of the debug interface's 4-byte memory write that a program load
    /// sends.
    /// </summary>
    public enum DebugMtIfCommand : uint
    {
        MtWrite1WriteAcadrLow = 0x30,
        MtWrite2ExecuteCpu = 0x46,
    }
}

namespace Branoria.RapidScope.UiComponents
{
}

namespace Branoria.RapidScope.UiComponents.Monitoring
{
}

namespace Branoria.RapidScope.UiComponents.Settings
{
}
