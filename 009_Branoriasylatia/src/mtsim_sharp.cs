/*
 * Bridges managed code to a native simulator library. P/Invoke declarations expose its entry
 * points, and static wrappers add logging, deferred start-up work and optional register caching.
 * MtsimInit must return 0 before queued after-init commands run; until then AddAfterInitCommand
 * only stores them. Register, PC and SP reads may be served from two static dictionaries, which
 * MtsimInit and the reset, step and continue wrappers empty because the simulated state can change
 * underneath them. Each wrapper first hands a message to MtsimWriteLog, which reaches the native
 * logger only while logging is switched on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Branoria.sylatia
{
    /// <summary>
    /// Values of <code>MtsimSetting.Mode</code>: 0 is the simulator, 1 the board.
    /// </summary>
    public static class MtsimMode
    {
        /// <summary>
        /// Only the value 0 is named here. Other modes are passed to the native initialiser as
        /// plain integers.
        /// </summary>
        public const int Mtsim = 0;
    }

    /// <summary>
    /// Plain holder whose fields MtsimInit copies into the native initialiser arguments.
    /// ExProgramAreaSize also decides which initialiser is called, and CacheEnabled also switches
    /// the managed register caches.
    /// </summary>
    public class MtsimSetting
    {
        /// <summary>
        /// エミュレータ動作モード
        /// - 0: End of Simulation モード
        /// - 1: UF3 模擬モード
        /// </summary>
        public int Mode;

        /// <summary>
        /// デバッグ時のdaemon.crdに記載されたMTProxyアドレス
        /// </summary>
        public string MtProxyAddress;

        /// <summary>
        /// 同ポート番号
        /// </summary>
        public uint MtProxyPort;

        /// <summary>
        /// 初期値書き込みのためにロードされているファイル名
        /// Modeによりバリエーションがある
        /// </summary>
        public string FileName;

        /// <summary>
        /// /tmp以下にファイルがあるかどうか
        /// </summary>
        public bool FileIsTmp;

        /// <summary>
        /// ロードする初期値ファイルのフォーマット
        /// </summary>
        public int InFormat;

        /// <summary>
        /// メモリのプログラムエリアサイズ[バイト]
        /// </summary>
        public int ProgramAreaSize;

        /// <summary>
        /// メモのリ拡張プログラムエリアサイズ[バイト]
        /// </summary>
        public int ExProgramAreaSize;

        /// <summary>
        /// メモリのデータエリアサイズ[バイト]
        /// </summary>
        public int DataAreaSize;

        /// <summary>
        /// SPレジスタの初期値
        /// </summary>
        public int SpInitialValue;

        /// <summary>
        /// マニュアルモード時の17ビット汎用レジスタ初期値
        /// </summary>
        public int GrNum;

        /// <summary>
        /// マニュアルモード時の乗算命令オプション（不要であれば無し（0）を指定）
        /// </summary>
        public int IncludeMultiplier;

        /// <summary>
        /// マニュアルモード時の入力キーコードチェックの有無（0=>チェックする、0以外=>チェックしない）
        /// </summary>
        public int AcceptCtrlC;

        /// <summary>
        /// パフォーマンスチューニングのエミュレーションモデルキャッシュの使用有無
        /// </summary>
        public int CacheEnabled;

        /// <summary>
        /// Cプログラム実行時、mainが復帰対象となるがその戻り先がダミーアドレスになる。プログラム実行を終了したい場合は EX1とEX2レジスタの値がこのアドレスと一致したことをもってmainが復帰してきたと判断して調査/デバッグ継続を行う
        /// </summary>
        public uint ExitAddress;

        /// <summary>
        /// Passed unchanged as the last argument of both native initialisers.
        /// </summary>
        public bool ProgramAreaWritable;
    }

    /// <summary>
    /// Static-only facade. Externs ending in an underscore are bound by EntryPoint to the plain
    /// native names, so those plain names can belong to managed wrappers that log and clear or
    /// consult the caches before calling through.
    /// </summary>
    class MtsimWrapper
    {
        #region 外部接続

        /// <summary>
        /// Cdecl binding to the initialiser without an extended program area. The trailing bool
        /// uses the default four-byte BOOL marshaling, and the strings use the default ANSI
        /// conversion.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MtsimInit(
            int mode,
            String mtProxyAddress,
            uint mtProxyPort,
            String fileName,
            int inFormat,
            int programAreaSize,
            int dataAreaSize,
            int spInitialValue,
            int grnum,
            int includeMultiplier,
            int acceptCtrlC,
            int cacheEnabled,
            uint exitAddress,
            bool programAreaWritable);

        /// <summary>
        /// Same as MtsimInit with exProgramAreaSize inserted after dataAreaSize. Arguments are
        /// passed positionally, so their order must match the native signature exactly.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MtsimInitEx(
            int mode,
            String mtProxyAddress,
            uint mtProxyPort,
            String fileName,
            int inFormat,
            int programAreaSize,
            int dataAreaSize,
            int exProgramAreaSize,
            int spInitialValue,
            int grnum,
            int includeMultiplier,
            int acceptCtrlC,
            int cacheEnabled,
            uint exitAddress,
            bool programAreaWritable);

        /// <summary>
        /// Has no managed wrapper, so calling it skips the log message and leaves the register
        /// caches as they are.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MtsimDestroy();

        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimReset")]
        public static extern int MtsimReset_();

        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimAddBreakpoint")]
        public static extern int MtsimAddBreakpoint_(uint address);
        /// <summary>
        /// Enabling breakpoints and reading their opcodes are called directly, without logging or
        /// cache handling.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MtsimEnableBreakpoint(int number, bool enabled);
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimDeleteBreakpoint")]
        public static extern int MtsimDeleteBreakpoint_(int number);
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimGetBreakpointAddressAt")]
        public static extern int MtsimGetBreakpointAddressAt_(int number);
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MtsimGetBreakpointOpcodeAt(int number);

        /// <summary>
        /// Raw step. Call MtsimStepi instead, so that cached register values are dropped before
        /// execution changes them.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimStepi")]
        public static extern int MtsimStepi_(int count);
        /// <summary>
        /// The native side writes the new PC and a 16-bit opcode through the out parameters.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimStepiAndGetInfo")]
        public static extern int MtsimStepiAndGetInfo_(out uint pc, out ushort opcode);

        /// <summary>
        /// Raw continue. Call MtsimContinue, which clears the caches first.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimContinue")]
        public static extern int MtsimContinue_();

        /// <summary>
        /// Takes a byte, so a single register written here holds at most 0xFF. Register pairs go
        /// through MtsimSetExRegister_.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimSetRegister")]
        public static extern uint MtsimSetRegister_(
            RegisterNum regNum,
            byte value);
        /// <summary>
        /// Writes a 16-bit value to the register pair selected by exRegNum.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimSetExRegister")]
        public static extern uint MtsimSetExRegister_(
            ExRegisterNum exRegNum,
            ushort value);

        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimGetRegister")]
        public static extern uint MtsimGetRegister_(
            RegisterNum regNum);
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimGetExRegister")]
        public static extern uint MtsimGetExRegister_(
            ExRegisterNum exRegNum);

        /// <summary>
        /// The caller allocates buf and passes dataSize alongside it. Native code fills it from the
        /// given address.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimGetMemoryValue")]
        public static extern uint MtsimGetMemoryValue_(
            uint address,
            int dataSize,
            byte[] buf);
        /// <summary>
        /// Writes a single byte, so a multi-byte store needs one call per byte.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimSetMemoryValue")]
        public static extern void MtsimSetMemoryValue_(
            uint address,
            byte value);

        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimGetPc")]
        public static extern uint MtsimGetPc_();
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimGetSp")]
        public static extern uint MtsimGetSp_();
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimGetFlags")]
        public static extern int MtsimGetFlags_();
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MtsimGetCount();

        /// <summary>
        /// The managed MtsimGetOpcode below reads two bytes of memory rather than calling this
        /// entry point.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimGetOpcode")]
        public static extern int MtsimGetOpcode_(uint address);
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimIsBranch")]
        public static extern int MtsimIsBranch_(uint opcode);
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimIsCall")]
        public static extern int MtsimIsCall_(uint opcode);
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimGetCallDestination")]
        public static extern uint MtsimGetCallDestination_(uint pc, uint opcode);
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimIsRet")]
        public static extern int MtsimIsRet_(uint opcode);
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimIsSwi")]
        public static extern int MtsimIsSwi_(uint opcode);

        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimLoadHook")]
        public static extern int MtsimLoadHook_(uint address, string hookDllPath);
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimFreeHook")]
        public static extern int MtsimFreeHook_();

        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint MtsimGetReturnAddress();

        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimIsAdiR4")]
        public static extern int MtsimIsAdiR4(uint address);

        /// <summary>
        /// Bound to the native MtsimDisassemble entry under the managed name MtsimDisasmmble. The
        /// two-dimensional byte buffer is marshaled [In, Out], so whatever the native side writes
        /// is copied back into the caller's array, with numLines passed alongside.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MtsimDisassemble")]
        public static extern int MtsimDisasmmble(uint startAddress, uint endAddress, int mode,
                                                 [In, Out] byte[,] buf, int numLines);

        /// <summary>
        /// Interrupt injection goes straight to native code. The register caches are not cleared by
        /// these calls.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MtsimInterrupt(int irqNum);
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MtsimInterruptWithAddress(int irqNum, uint vectorAddress);

        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MtsimGetContinueFlag();

        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MtsimSetContinueFlag(int continueFlag);

        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MtsimGetInterfaceType();

        /// <summary>
        /// The clock value is written through the out parameter. The int result comes from native
        /// code unchanged.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MtsimGetDebugIfClock(out uint clock);
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MtsimSetDebugIfClock(uint clock);

        /// <summary>
        /// ANSI marshaling is set explicitly for the log text here and for the TTY path below.
        /// </summary>
        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "MtsimWriteLog")]
        public static extern int MtsimWriteLog_(string logMessage);

        [DllImport("mtsim-dll.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "MtsimSetTty")]
        public static extern int MtsimSetTty_(string ttyPath);

        #endregion 外部接続

        /// <summary>
        /// レジスタとメモリアクセスのキャッシュを使用する
        /// </summary>
        public static bool CacheEnabled { get; set; }

        /// <summary>
        /// Becomes true only after a native initialiser returns 0. From then on,
        /// AddAfterInitCommand runs commands at once instead of queuing them.
        /// </summary>
        protected static bool _initCompleted = false;
        /// <summary>
        /// Holds commands added before the first successful initialisation. Nothing here empties
        /// it, so a later successful MtsimInit runs the same commands again.
        /// </summary>
        protected static List<MtsimCommand> _afterInitCommands = new List<MtsimCommand>();

        /// <summary>
        /// Byte register values keyed by RegisterNum, filled lazily by reads and by writes while
        /// CacheEnabled is true. A register pair is stored here as its two halves.
        /// </summary>
        protected static Dictionary<RegisterNum, uint> _registerCache = new Dictionary<RegisterNum, uint>();
        /// <summary>
        /// Holds PC under ER0 and SP under ER2. MtsimGetPc and MtsimGetSp store into it even when
        /// CacheEnabled is false, but read it back only when it is true.
        /// </summary>
        protected static Dictionary<ExRegisterNum, uint> _specialRegisterCache = new Dictionary<ExRegisterNum, uint>();

        /// <summary>キャッシュをクリアする</summary>
        private static void MtsimClearCache()
        {
            MtsimWriteLog("MtsimClearCache()");
            // Both dictionaries are emptied, so the next read of any register, PC or SP goes to
            // native code.
            _registerCache.Clear();
            _specialRegisterCache.Clear();
        }

        /// <summary>
        /// エミュレータを初期化する
        /// 1回目の呼び出しは初期値ファイルの読み込みと状態の初期化を行う
        /// 2回目以降の引数は無視される
        /// </summary>
        /// <param name="mode">エミュレータ動作モード</param>
        /// <param name="mtProxyAddress">デバッグ時のdaemon.crdに記載されたMTProxyアドレス</param>
        /// <param name="mtProxyPort">デバッグ時のdaemon.crdに記載されたMTProxyポート番号</param>
        /// <param name="fileName">初期値書き込みのためにロードされているファイル名</param>
        /// <param name="inFormat">0:ブランク区切りのテキストファイル(デバッグ)/1:バイナリファイル</param>
        /// <param name="programAreaSize">メモリのプログラムエリアサイズ[バイト]</param>
        /// <param name="dataAreaSize">メモリのデータエリアサイズ[バイト]</param>
        /// <param name="spInitialValue">SPレジスタの初期値</param>
        /// <param name="grnum">マニュアルモード時の17ビット汎用レジスタ初期値</param>
        /// <param name="includeMultiplier">マニュアルモード時の乗算命令オプション（不要であれば無し（0）を指定）</param>
        /// <param name="acceptCtrlC">CTRL-C受付けチェックモード 0=>CTRL-C受付けチェック有り != 0=>CTRL-C受付けチェック無し</param>
        /// <param name="cacheEnabled">パフォーマンスチューニングのエミュレーションモデルキャッシュの使用有無</param>
        /// <param name="exitAddress">Cプログラム実行時、mainが復帰対象となるがその戻り先がダミーアドレスになる。プログラム実行を終了したい場合は EX1とEX2レジスタの値がこのアドレスと一致したことをもってmainが復帰してきたと判断して調査/デバッグ継続を行う</param>
        /// <returns></returns>
        public static int MtsimInit(MtsimSetting setting)
        {
            MtsimWriteLog("MtsimInit");
            // Derived before anything else: a nonzero setting turns on the managed caches here and
            // is also passed to the native side below.
            CacheEnabled = setting.CacheEnabled != 0;
            // Values left from an earlier session are dropped before the simulator is initialised
            // again.
            MtsimClearCache();

            // The -1 is only a starting value; both branches overwrite it.
            int r = -1;

            // An ExProgramAreaSize of 0 selects the plain initialiser. Any other value, for
            // example 0x8000, selects MtsimInitEx, which receives it right after DataAreaSize.
            if (setting.ExProgramAreaSize == 0)
            {
                r = MtsimInit(
                    setting.Mode, setting.MtProxyAddress, setting.MtProxyPort,
                    setting.FileName, setting.InFormat, setting.ProgramAreaSize, setting.DataAreaSize,
                    setting.SpInitialValue, setting.GrNum, setting.IncludeMultiplier,
                    setting.AcceptCtrlC, setting.CacheEnabled, setting.ExitAddress, setting.ProgramAreaWritable);
            }
            else
            {
                r = MtsimInitEx(
                    setting.Mode, setting.MtProxyAddress, setting.MtProxyPort,
                    setting.FileName, setting.InFormat, setting.ProgramAreaSize, setting.DataAreaSize, setting.ExProgramAreaSize,
                    setting.SpInitialValue, setting.GrNum, setting.IncludeMultiplier,
                    setting.AcceptCtrlC, setting.CacheEnabled, setting.ExitAddress, setting.ProgramAreaWritable);
            }

            // Only 0 counts as success. On any other result, queued commands stay pending and
            // _initCompleted keeps its previous value.
            if (r == 0)
            {
                foreach (MtsimCommand command in _afterInitCommands)
                {
                    // Commands run in the order they were added, on the thread that called
                    // MtsimInit.
                    command();
                }

                _initCompleted = true;
            }

            return r;
        }

        /// <summary>
        /// エミュレータ初期化後のコマンド
        /// </summary>
        /// <param name="command"></param>
        public static void AddAfterInitCommand(MtsimCommand command)
        {
            // Before the first success the command is queued for MtsimInit. Afterwards it runs
            // immediately on the caller's thread and is not stored.
            if (!_initCompleted)
            {
                _afterInitCommands.Add(command);
            }
            else
            {
                command();
            }
        }

        /// <summary>
        /// シミュレーション状態をリセットする（初期状態に戻す）
        /// デバッグ時は、SUBCHK_MODEがNODEかCPUだと、ここでサブCPUのハードウェアリセットも受ける
        /// つまり、hwMode等で一度非リセット状態にしてもここで解除されてしまう
        /// </summary>
        /// <returns></returns>
        public static int MtsimReset()
        {
            MtsimWriteLog("MtsimReset");
            // A reset changes register contents, so cached values are dropped before the native
            // reset is requested.
            MtsimClearCache();
            return MtsimReset_();
        }

        /// <summary>
        /// ブレークポイントを挿入する
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static int MtsimAddBreakpoint(uint address)
        {
            MtsimWriteLog("MtsimAddBreakpoint");
            // The native result is returned unchanged.
            return MtsimAddBreakpoint_(address);
        }

        /// <summary>
        /// ブレークポイントを削除する
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public static int MtsimDeleteBreakpoint(int number)
        {
            MtsimWriteLog("MtsimDeleteBreakpoint");
            // The number is forwarded as given and the native result returned unchanged.
            return MtsimDeleteBreakpoint_(number);
        }

        /// <summary>
        /// 設定されているブレークポイントのアドレスを取得する
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public static int MtsimGetBreakpointAddressAt(int number)
        {
            MtsimWriteLog("MtsimGetBreakpointAddressAt");
            return MtsimGetBreakpointAddressAt_(number);
        }

        /// <summary>
        /// ステップ実行する
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        public static int MtsimStepi(int count)
        {
            MtsimWriteLog("MtsimStepi");
            // Executed instructions change registers, so the caches are cleared before stepping.
            // The count is forwarded as given.
            MtsimClearCache();
            return MtsimStepi_(count);
        }

        /// <summary>
        /// ステップ実行し、実行後のpcとopcodeを取得する
        /// </summary>
        /// <param name="pc"></param>
        /// <param name="opcode"></param>
        /// <returns></returns>
        public static int MtsimStepAndGetInfo(out uint pc, out uint opcode)
        {
            //このメソッドはCacheEnabledにかかわらずキャッシュクリアして実行する
            MtsimClearCache();

            ushort op_out;
            // The native opcode arrives as a ushort and is widened into the uint out parameter, so
            // its upper 16 bits are always zero.
            var r = MtsimStepiAndGetInfo_(out pc, out op_out);
            opcode = op_out;
            // X04 pads to at least four hex digits; wider values print in full, so PC 0x12345
            // appears as 0x12345.
            MtsimWriteLog(String.Format("MtsimStepiAndGetInfo: pc:0x{0:X04}, opcode:0x{1:X04}", pc, opcode));
            return r;
        }

        /// <summary>
        /// 終了するまで実行する
        /// </summary>
        /// <returns></returns>
        public static int MtsimContinue()
        {
            MtsimWriteLog("MtsimContinue");
            // Execution runs on in native code, so cached values are dropped before it starts.
            MtsimClearCache();
            return MtsimContinue_();
        }

        /// <summary>
        /// レジスタに値を設定する
        /// </summary>
        /// <param name="regNum">対象レジスタ</param>
        /// <param name="value">設定値</param>
        /// <returns></returns>
        public static uint MtsimSetRegister(
            RegisterNum regNum,
            byte value)
        {
            MtsimWriteLog("MtsimSetRegister");

            // The written byte is cached before the native call and kept whatever that call
            // returns.
            if (CacheEnabled)
            {
                _registerCache[regNum] = value;
            }
            return MtsimSetRegister_(regNum, value);
        }

        /// <summary>
        /// 特殊レジスタに値を設定する
        /// </summary>
        /// <param name="exRegNum">対象特殊レジスタ</param>
        /// <param name="value">設定値</param>
        /// <returns></returns>
        public static uint MtsimSetExRegister(
            ExRegisterNum exRegNum,
            ushort value)
        {
            MtsimWriteLog("MtsimSetExRegister");
            if (CacheEnabled)
            {
                // The cast relies on each ExRegisterNum value equalling the RegisterNum of the
                // pair's low byte, with the high byte at the next RegisterNum.
                RegisterNum lowPartRegNum = (RegisterNum)exRegNum;
                RegisterNum highPartRegNum = (RegisterNum)((int)lowPartRegNum + 1);

                // For example, value 0x1234 caches 0x34 under the low register and 0x12 under the
                // next one. _specialRegisterCache is not touched here.
                uint lowValue = (uint)(value & 0xff);
                uint highValue = (uint)((value & 0xff00) >> 8);

                _registerCache[lowPartRegNum] = lowValue;
                _registerCache[highPartRegNum] = highValue;
            }
            return MtsimSetExRegister_(exRegNum, value);
        }

        /// <summary>
        /// レジスタ値を取得する
        /// </summary>
        /// <param name="regNum">対象レジスタ</param>
        /// <returns></returns>
        public static uint MtsimGetRegister(
            RegisterNum regNum)
        {
            MtsimWriteLog("MtsimGetRegister");
            // With caching on, only the first read after a clear reaches native code. Later reads
            // return the stored value, including values stored by the setters.
            if (CacheEnabled)
            {
                // キャッシュにあればそれを返す
                // なければキャッシュへ取得して返す
                if (!_registerCache.ContainsKey(regNum))
                {
                    _registerCache[regNum] = MtsimGetRegister_(regNum);
                }
                return _registerCache[regNum];
            }
            else
            {
                return MtsimGetRegister_(regNum);
            }
        }

        /// <summary>
        /// 特殊レジスタ値を取得する
        /// </summary>
        /// <param name="exRegNum">対象特殊レジスタ</param>
        /// <returns></returns>
        public static uint MtsimGetExRegister(
            ExRegisterNum exRegNum)
        {
            MtsimWriteLog("MtsimGetExRegister");
            if (CacheEnabled)
            {
                // The pair is read as two byte registers, reusing any halves already cached by
                // MtsimGetRegister or the setters.
                RegisterNum lowPartRegNum = (RegisterNum)exRegNum;
                RegisterNum highPartRegNum = (RegisterNum)((int)lowPartRegNum + 1);

                // キャッシュにあればそれを返す
                // なければキャッシュへ取得する
                if (!_registerCache.ContainsKey(lowPartRegNum))
                {
                    _registerCache[lowPartRegNum] = MtsimGetRegister_(lowPartRegNum);
                }
                uint lowValue = _registerCache[lowPartRegNum];

                if (!_registerCache.ContainsKey(highPartRegNum))
                {
                    _registerCache[highPartRegNum] = MtsimGetRegister_(highPartRegNum);
                }
                uint highValue = _registerCache[highPartRegNum];

                // Shift binds tighter than the OR, so low 0x34 and high 0x12 give 0x1234.
                return highValue << 8 | lowValue;
            }
            else
            {
                // Without caching, the pair is read by the dedicated native call instead of two
                // byte reads.
                return MtsimGetExRegister_(exRegNum);
            }
        }

        /// <summary>
        /// メモリ値を取得する
        /// </summary>
        /// <param name="address"></param>
        /// <param name="dataSize"></param>
        /// <param name="buf"></param>
        /// <returns></returns>
        public static uint MtsimGetMemoryValue(
            uint address,
            int dataSize,
            byte[] buf)
        {
            MtsimWriteLog("MtsimGetMemoryValue");
            // Memory reads are not cached, so each call goes to native code.
            return MtsimGetMemoryValue_(address, dataSize, buf);
        }

        /// <summary>
        /// メモリ値を設定する
        /// </summary>
        /// <param name="address"></param>
        /// <param name="value"></param>
        public static void MtsimSetMemoryValue(
            uint address,
            byte value)
        {
            MtsimWriteLog("MtsimSetMemoryValue");
            // Memory writes leave the register caches untouched.
            MtsimSetMemoryValue_(address, value);
        }

        /// <summary>
        /// PCレジスタ値を取得する
        /// </summary>
        /// <returns></returns>
        public static uint MtsimGetPc()
        {
            MtsimWriteLog("MtsimGetPc");
            uint value;
            // With caching on, PC is fetched once under the ER0 key and reused until the next
            // clear.
            if (CacheEnabled)
            {
                if (!_specialRegisterCache.ContainsKey(ExRegisterNum.ER0))
                {
                    _specialRegisterCache[ExRegisterNum.ER0] = MtsimGetPc_();
                }
                value = _specialRegisterCache[ExRegisterNum.ER0];
            }
            else
            {
                // With caching off, PC is always fetched fresh from native code.
                value = MtsimGetPc_();

                // よく参照される値なのでキャッシュに保存しておく
                _specialRegisterCache[ExRegisterNum.ER0] = value;
            }
            // The value is logged after it is obtained, so the message shows what the caller
            // receives.
            MtsimWriteLog(String.Format("PC: 0x{0:X4}", value));
            return value;
        }

        /// <summary>
        /// SPレジスタ値を取得する
        /// </summary>
        /// <returns></returns>
        public static uint MtsimGetSp()
        {
            MtsimWriteLog("MtsimGetSp");
            uint value;
            if (CacheEnabled)
            {
                // SP is read through MtsimGetExRegister, so with caching on its two halves also
                // land in _registerCache.
                if (!_specialRegisterCache.ContainsKey(ExRegisterNum.ER2))
                {
                    _specialRegisterCache[ExRegisterNum.ER2] = MtsimGetExRegister(ExRegisterNum.ER2);
                }
                value = _specialRegisterCache[ExRegisterNum.ER2];
            }
            else
            {
                // With caching off, the pair is read by the native pair call every time. The
                // result is still stored, but it is read back only while CacheEnabled is true.
                value = MtsimGetExRegister(ExRegisterNum.ER2);

                // よく参照される値なのでキャッシュに保存しておく
                _specialRegisterCache[ExRegisterNum.ER2] = value;
            }

            return value;
        }

        /// <summary>
        /// フラグレジスタ値を取得する
        /// </summary>
        /// <returns></returns>
        public static int MtsimGetFlags()
        {
            MtsimWriteLog("MtsimGetFlags");
            // Flags are not cached and are fetched from native code on every call.
            return MtsimGetFlags_();
        }

        /// <summary>
        /// オペコードを取得する
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static int MtsimGetOpcode(uint address)
        {
            MtsimWriteLog("MtsimGetOpcode");

            // Constants.OpcodeSize bytes are read. At least two are needed, because indexes 0 and
            // 1 are used below.
            byte[] buf = new byte[(int)Constants.OpcodeSize];
            MtsimGetMemoryValue(address, (int)Constants.OpcodeSize, buf);
            byte b1 = buf[0];
            byte b2 = buf[1];
            // Bytes combine low-first: 0x34 followed by 0x12 gives opcode 0x1234.
            return (b2 << 8) | b1;
        }

        /// <summary>
        /// 分岐命令かどうか判定する
        /// </summary>
        /// <param name="opcode"></param>
        /// <returns></returns>
        public static int MtsimIsBranch(uint opcode)
        {
            MtsimWriteLog("MtsimIsBranch");
            // The native result is returned unchanged as an int.
            return MtsimIsBranch_(opcode);
        }

        /// <summary>
        /// call命令かどうか判定する
        /// </summary>
        /// <param name="opcode"></param>
        /// <returns></returns>
        public static int MtsimIsCall(uint opcode)
        {
            MtsimWriteLog("MtsimIsCall");
            // The native result is returned unchanged as an int.
            return MtsimIsCall_(opcode);
        }

        /// <summary>
        /// call命令の飛び先を取得する
        /// </summary>
        /// <param name="pc"></param>
        /// <param name="opcode"></param>
        /// <returns></returns>
        public static uint MtsimGetCallDestination(uint pc, uint opcode)
        {
            MtsimWriteLog("MtsimGetCallDestination");
            // The pc and opcode are forwarded as given, and the native result is returned
            // unchanged.
            return MtsimGetCallDestination_(pc, opcode);
        }

        /// <summary>
        /// ret命令かどうか判定する
        /// </summary>
        /// <param name="opcode"></param>
        /// <returns></returns>
        public static int MtsimIsRet(uint opcode)
        {
            MtsimWriteLog("MtsimIsRet");
            // The native result is returned unchanged as an int.
            return MtsimIsRet_(opcode);
        }

        /// <summary>
        /// SWIかどうか判定する
        /// </summary>
        /// <param name="opcode"></param>
        /// <returns></returns>
        public static int MtsimIsSwi(uint opcode)
        {
            MtsimWriteLog("MtsimIsSwi");
            // The native result is returned unchanged as an int.
            return MtsimIsSwi_(opcode);
        }

        /// <summary>
        /// フックを設定する
        /// </summary>
        /// <param name="address"></param>
        /// <param name="hookDllPath"></param>
        /// <returns></returns>
        public static int MtsimLoadHook(uint address, string hookDllPath)
        {
            MtsimWriteLog("MtsimLoadHook");
            // The hook path uses the default ANSI string conversion, and the native result is
            // returned unchanged.
            return MtsimLoadHook_(address, hookDllPath);
        }

        /// <summary>
        /// フックを解除する
        /// </summary>
        /// <returns></returns>
        public static int MtsimFreeHook()
        {
            MtsimWriteLog("MtsimFreeHook");
            // The native result is returned unchanged.
            return MtsimFreeHook_();
        }

        /// <summary>
        /// Starts false and is private with no assignment in this class, so MtsimWriteLog returns 0
        /// without a native call.
        /// </summary>
        private static bool _logEnabled = false;

        /// <summary>
        /// ログ出力をする
        /// </summary>
        /// <param name="logMessage"></param>
        /// <returns></returns>
        public static int MtsimWriteLog(string logMessage)
        {
            // When logging is on, the native logger's result is returned. Otherwise 0 is returned
            // and nothing is written.
            if (_logEnabled)
            {
                return MtsimWriteLog_(logMessage);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Parameterless callback type stored in the after-init command queue.
        /// </summary>
        public delegate void MtsimCommand();

        /// <summary>
        /// TTYの出力を指定する
        /// </summary>
        /// <returns></returns>
        public static int MtsimSetTty(string ttyPath)
        {
            MtsimWriteLog("MtsimSetTty");
            // The path is marshaled as ANSI, and the native result is returned unchanged.
            return MtsimSetTty_(ttyPath);
        }
    }
}
