namespace Branoria.RapidScope.FpgaCom
{
    /// <summary>
    /// 各種エラー識別用のビットテーブルを規定する.
    /// <br>Function DLL内部で使用する.</br>
    /// </summary>
    public enum UsbDebugInterfaceErrorFlag : int
    {
        /// <summary>正常.</summary>
        NoError = 0x00,

        /// <summary>その他のエラー.</summary>
        DebugInterfaceError = 0x01,

        /// <summary>コマンドサイクルタイムアウト(200us間busy継続).</summary>
        CommandCycleWaitOver200 = 0x12,

        /// <summary>リード/ライトサイクルタイムアウト(200us間busy継続).</summary>
        DataCycleWaitOver200 = 0x13,

        /// <summary>コマンドエラー.</summary>
        CommandError = 0x14,

        /// <summary>ライト時パリティエラー.</summary>
        WriteDataError = 0x15,

        /// <summary>リード時パリティエラー.</summary>
        ReadDataParityError = 0x16,

        /// <summary>コマンドサイクルタイムアウト(256us間busy継続).</summary>
        CommandCycleWaitOver256 = 0x26,

        /// <summary>リード/ライトサイクルタイムアウト(256us間busy継続).</summary>
        DataCycleWaitOver256 = 0x27,
    }

    /// <summary>
    /// エラー時にボード-GUI間でやりとりするコードの定義.
    /// </summary>
    internal enum DebugIfError : int
    {
        None = 0x00,
        TargetError = 0x01,
        UsbError = 0x02,
        MemoryInterfaceError = 0x03,
        ProgramInterfaceError = 0x04,
        VerifyError = 0x05,
        OperationError = 0x06,
        /// <summary>
        /// Codes 0x12 to 0x16 have the same numbers as in UsbDebugInterfaceErrorFlag, so a cast keeps
        /// them.
        /// </summary>
        CommandCycleWaitOver200 = 0x12,
        DataCycleWaitOver200 = 0x13,
        CommandError = 0x14,
        WriteDataError = 0x15,
        ReadDataParityError = 0x16,
        /// <summary>
        /// DataPollingTimeout has no counterpart in DebugInterfaceErrorFlag.
        /// </summary>
        DataPollingTimeout = 0x18,
        /// <summary>
        /// The 256us timeouts are 0x20 and 0x21 here but 0x26 and 0x27 in UsbDebugInterfaceErrorFlag,
        /// so a plain cast between the two enums does not carry these values across.
        /// </summary>
        CommandCycleWaitOver256 = 0x20,
        DataCycleWaitOver256 = 0x21,
    }
}
