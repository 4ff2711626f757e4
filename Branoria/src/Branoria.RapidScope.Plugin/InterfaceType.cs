namespace Branoria.RapidScope.Plugin
{
    /// <summary>
    /// The debug adapter a controller talks through. The parts name the same adapter in several
    /// ways, so those names share one value: the RapidScope FPGA board over FTDI USB (Usb, Fpga,
    /// RapidScopePro, PpAdapter) and the USB debug interface (UsbDebugIf, RapidScope,
    /// DpInterface).
    /// </summary>
    public enum InterfaceType : int
    {
        Usb = 0,
        Fpga = Usb,
        RapidScopePro = Usb,
        PpAdapter = Usb,

        UsbDebugIf = 1,
        RapidScope = UsbDebugIf,
        DpInterface = UsbDebugIf,

        PC = 2,
        Mini3Wire = 3,
    }

    /// <summary>
    /// The adapter as shown to the user; the values are those of <see cref="InterfaceType"/>.
    /// </summary>
    public enum DebugAdapterType : int
    {
        RapidScopePro = InterfaceType.Usb,
        RapidScope = InterfaceType.UsbDebugIf,
        PC = InterfaceType.PC,
        Mini3Wire = InterfaceType.Mini3Wire,
    }

    /// <summary>
    /// Where a parameter read or write of the FPGA board goes: target memory or the UART.
    /// </summary>
    public enum DataInterface : uint
    {
        Mt = 0,
        Uart = 1,
    }

    public delegate void CommunicationInitCompletedEventHandler();
}

namespace Branoria.RapidScope.Plugin.Resource
{
}
