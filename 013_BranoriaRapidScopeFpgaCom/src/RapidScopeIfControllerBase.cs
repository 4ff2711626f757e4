/*
 * Drives a USB debug board through the FTD2XX driver. Callers queue command packets, and a
 * background worker started in the constructor sends them one at a time and reads fixed-size data
 * packets back. Commands that need a response get a nonzero request id and wait in a response
 * queue. Each received packet is checked against the head of that queue, which decides whether the
 * packet is treated as an interrupt response, as main-loop sampling data, or as both. Sampling
 * data goes to a stream result queue, and commands answered locally post to their own single
 * result queues. All FTDI calls share one lock object, and OpenUsbDevice must succeed before
 * RegisterCommand accepts anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

using FTD2XX_NET;

using Branoria.RapidScope.Plugin;
using Branoria.RapidScope.DeviceSelector;
using Branoria.Util;
using Branoria.MtProxy.Api;
using Branoria.MtProxy.Common;
using Branoria.MtProxy.Error;
using Branoria.MtProxy.Settings;
using Branoria.UiComponents;

namespace Branoria.RapidScope.FpgaCom
{
    public abstract partial class RapidScopeIfControllerBase : IInterfaceController, IRapidScopePlugin, IDisposable
    {
        /// <summary>
        /// Flags returned by GetUpdatedType that tell ProcessReceivedPackets which parts of a
        /// packet to handle; both bits may be set at once (value 0x0003).
        /// </summary>
        [Flags]
        public enum UpdatedType
        {
            NotUpdated = 0x0000,
            InterruptBufferUpdated = 0x0001, 
            MainBufferUpdated = 0x0002
        }    

        /// <summary>
        /// Pack = 1 lays the fields back to back with no padding, so the struct covers
        /// 1+2+1+1+2+2+8+2 = 19 bytes in field order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct COMMAND_PACKET
        {
            public byte    Header;
            public UInt16  Length;
            public byte    Type1;
            public byte    Type2;
            
            public UInt16  RequestID;   // D-SensorPI で付与されたリクエストID
            public UInt16  Address;     // NAB-UI への アドレス
            public UInt64  Data;        // NAB-UI へのデータ
            public UInt16  DataSize;    // Read 時のデータサイズ(Byte)
        }

        /// <summary>
        /// With Pack = 1 this is 2+2+8+2 = 14 bytes, and DATA_PACKET embeds three of them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RESPONSE_DATA
        {
            public UInt16  ResponseID;  // D-SensorPI で設定されたリクエストを識別するためのID
            public UInt16  Address;     // NAB-UI 側にセットしていたアドレス
            public UInt64  Data;        // NAB-UI からの応答データ
            public UInt16  DataSize;    // Read 時のデータサイズ(Byte)
        }

        /// <summary>
        /// With Pack = 1 one sample entry is 4+1+2 = 7 bytes: a time count, a channel byte and a
        /// 16-bit value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct NBD_DATA
        {
            public UInt32  TimeCount;
            public byte    Ch;
            public UInt16  Data;
        }

        /// <summary>
        /// Byte-packed view of a received packet: header fields, three responses, buffer pointers
        /// and status bytes, then the sample array and a footer byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DATA_PACKET
        {
            public byte         Header;
            public UInt16       Length;
            public byte         Type1;
            public byte         Type2;
            public RESPONSE_DATA   I2cResponse;
            public RESPONSE_DATA   SpiResponse;
            public RESPONSE_DATA   Nbd1ReadResponse;
            public UInt32       SramCapa;

            public UInt32       NbdStartAddress;
            public UInt32       NbdEndAddress;
            public UInt32       NbdReadPoint;
            public byte         BufferEmpty;
            public byte         BufferOverflow;
            public NBD_DATA[]   NBD;
            public byte         Footer;
            
        }

        /// <summary>
        /// Size in bytes of one received data packet; ReceivePackets reads in whole multiples of it
        /// and searches for headers at this stride.
        /// </summary>
        public static readonly UInt32 PacketSize = 510;
        /// <summary>
        /// 510 * 128 = 65280 bytes, so one ReceivePackets call can hold at most 128 packets.
        /// </summary>
        public static readonly UInt32 RxBufferSize = PacketSize * 128;
        /// <summary>
        /// Poll limit shared by WaitForTxBufferEmpty and WaitForRxData; with a 1 ms sleep per poll
        /// this allows roughly ten seconds or more before an FT_EXCEPTION is thrown.
        /// </summary>
        public static readonly int MaxReceiveRetry = 10000;

        public bool DataFileReadRepeat { get; set; } = false;

        /// <summary>
        /// Invoked by PublishInitComplete when an init-complete packet has no result queue of its
        /// own; it runs on whichever thread sends that packet, normally the worker.
        /// </summary>
        public CommunicationInitCompletedEventHandler InitCompleted { set; get; }
        /// <summary>
        /// Created once in the constructor and filled by ProcessMainLoopData with one
        /// SamplingDataList per received packet that carries main-loop data.
        /// </summary>
        public StreamResultQueue StreamResultQueue { get; private set; }

        /// <summary>
        /// Builds the queues, FTDI wrapper, packet directors and API handler lists, then starts the
        /// worker at once. The loop therefore runs before any device is open; RegisterCommand drops
        /// packets and ReceivePackets returns zero until OpenUsbDevice succeeds.
        /// </summary>
        public RapidScopeIfControllerBase()
        {
            // The transmit queue is concurrent because callers on any thread enqueue while the
            // worker dequeues; the response queue is a plain Queue touched by the worker's send
            // and receive steps.
            _transmitWaitQueue = new ConcurrentQueue<CommandPacket>();
            _responseWaitQueue = new Queue<CommandPacket>();

            // One receive buffer reused by every read, sized for 128 packets.
            _rxBuffer = new byte[RxBufferSize];
            // Cancellation must be supported because both the disconnection handler and Dispose
            // call CancelAsync to end CommunicationLoop.
            _worker = new BackgroundWorker();
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += CommunicationLoop;
            _worker.RunWorkerCompleted += CommunicationLoopCompleted;
            _ftdi = new FTDI();

            // Maps each of the four channels to its three trigger registers, in order TRIG1 to
            // TRIG3.
            _chRegisterTable = new Dictionary<ChFlag, List<Tool2Register>>();
            var channel1TriggerRegisters = new List<Tool2Register>();
            var channel2TriggerRegisters = new List<Tool2Register>();
            var channel3TriggerRegisters = new List<Tool2Register>();
            var channel4TriggerRegisters = new List<Tool2Register>();
            channel1TriggerRegisters.Add(Tool2Register.CH1_TRIG1);
            channel1TriggerRegisters.Add(Tool2Register.CH1_TRIG2);
            channel1TriggerRegisters.Add(Tool2Register.CH1_TRIG3);
            channel2TriggerRegisters.Add(Tool2Register.CH2_TRIG1);
            channel2TriggerRegisters.Add(Tool2Register.CH2_TRIG2);
            channel2TriggerRegisters.Add(Tool2Register.CH2_TRIG3);
            channel3TriggerRegisters.Add(Tool2Register.CH3_TRIG1);
            channel3TriggerRegisters.Add(Tool2Register.CH3_TRIG2);
            channel3TriggerRegisters.Add(Tool2Register.CH3_TRIG3);
            channel4TriggerRegisters.Add(Tool2Register.CH4_TRIG1);
            channel4TriggerRegisters.Add(Tool2Register.CH4_TRIG2);
            channel4TriggerRegisters.Add(Tool2Register.CH4_TRIG3);
            _chRegisterTable[ChFlag.Channel1] = channel1TriggerRegisters;
            _chRegisterTable[ChFlag.Channel2] = channel2TriggerRegisters;
            _chRegisterTable[ChFlag.Channel3] = channel3TriggerRegisters;
            _chRegisterTable[ChFlag.Channel4] = channel4TriggerRegisters;

            // One director per fixed command kind, each reused for every Construct call;
            // QueryInitCompleted(IArgStream) builds its own director instead.
            _notifyValueCommandDirector = new CommandPacketDirector(new NotifyValueCommandPacketBuilder());
            _waitCommandDirector = new CommandPacketDirector(new WaitCommandPacketBuilder());
            _resetFpgaCommandDirector = new CommandPacketDirector(new ResetFpgaCommandPacketBuilder());
            _resetFpgaMainLoopCommandDirector = new CommandPacketDirector(new ResetFpgaMainLoopCommandPacketBuilder());
            _getInterfaceVersionCommandDirector = new CommandPacketDirector(new GetInterfaceVersionCommandPacketBuilder());
            _queryFpgaInitCompleteDirector = new CommandPacketDirector(new QueryInitCompleteCommandPacketBuilder());
            _resetMatisseDebugIFCommandDirector = new CommandPacketDirector(new MtResetDebugIFCommandPacketBuilder());
            _setMatisseDivisionRatioCommandDirector = new CommandPacketDirector(new SetDivisionRatioCommandPacketBuilder());
            // Starts empty; holds one stored packet per channel that
            // RestoreMainLoopMonitoringSetting re-queues.
            _lastMainLoopMonitoringSettingCommandTable = new Dictionary<ChFlag, CommandPacket>();

            StreamResultQueue = new StreamResultQueue(MtProxyConstants.StreamQueueSize);

            _singleApiHandlerList = new List<IMtProxySingleApiHandler>();
            _streamApiHandlerList = new List<IMtProxyStreamApiHandler>();
            // Both lists are built from the same builtin handler type and are handed out as-is by
            // GetBuiltinSingleApiHandlers and GetBuiltinStreamApiHandlers.
            _singleApiHandlerList.AddRange(MtProxyUtil.CreateSingleApiHandlerList(typeof(BuiltinApiHandlerForRapidScopeIf)));
            _streamApiHandlerList.AddRange(MtProxyUtil.CreateStreamApiHandlerList(typeof(BuiltinApiHandlerForRapidScopeIf)));
            
            // A new worker is never busy here, so the loop always starts at the end of
            // construction.
            if (!_worker.IsBusy)
            {
                _worker.RunWorkerAsync();
            }
        }

        // Override a finalizer only if Dispose(bool disposing) has code to free native resources.
        ~RapidScopeIfControllerBase()
        {
        }

        /// <summary>
        /// The args stream is not read; each call builds a fresh query packet and returns whatever
        /// result queue RegisterCommandAndGetResultQueue attaches, which is null unless the
        /// packet's type matches one of that method's two cases.
        /// </summary>
        public SpecialResultQueue QueryInitCompleted(IArgStream args)
        {
            var commandPacketDirector = new CommandPacketDirector(new QueryInitCompleteCommandPacketBuilder());
            var commandPacket = commandPacketDirector.Construct();
            return RegisterCommandAndGetResultQueue(ref commandPacket);
        }

        /// <summary>
        /// True when the FTDI driver lists at least one device; it does not check whether that
        /// device is the one recorded in the settings.
        /// </summary>
        public bool CanConnect()
        {
            return GetDeviceList().Length != 0;
        }

        /// <summary>
        /// Watches WMI for removal of USB controller device instances and, when the removed device
        /// has the VID and PID saved by OpenUsbDevice, stops communication, marks a restart as
        /// needed, shows an auto-closing error box and exits. Call this after OpenUsbDevice, since
        /// before that the saved VID and PID may not match.
        /// </summary>
        public void StartCheckConnectivity()
        {
            // WITHIN 0.1 makes WMI poll for deletions every tenth of a second.
            WqlEventQuery wqlEventQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 0.1 WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
            _disconnectionWatcher = new ManagementEventWatcher(wqlEventQuery);

            _disconnectionWatcher.EventArrived += (s, e) =>
            {
                // already disconnected
                if (_isDisconnected)
                {
                    // The first matching removal sets _isDisconnected, so later events, including
                    // those for other interfaces of the same board, return here.
                    return;
                }

                // The Dependent property holds the device path string, in which the regex finds
                // the hex digits after VID_ and PID_.
                var targetInstance = (e.NewEvent["TargetInstance"] as ManagementBaseObject)["Dependent"] as string;
                var matcher = new Regex("VID_([0-9A-Fa-f]+).+PID_([0-9A-Fa-f]+)");
                if (matcher.IsMatch(targetInstance))
                {
                    var match = matcher.Match(targetInstance);
                    // Upper-casing matches the form OpenUsbDevice stores, which formats with X04
                    // and so yields upper-case hex digits.
                    var vid = match.Groups[1].Value.ToUpper();
                    var pid = match.Groups[2].Value.ToUpper();
                    if (IsItMe(vid, pid))
                    {
                        // Both _dataLoopCancelled and CancelAsync are needed, since
                        // CommunicationLoop exits only when the flag and CancellationPending are
                        // both set.
                        _isDisconnected = true;
                        _dataLoopCancelled = true;
                        _worker.CancelAsync();
                        // With NeedRestart set, any later RegisterCommand throws
                        // ServerNotRestartedYetException instead of queuing.
                        MtProxySettings.Instance.NeedRestart = true;
                        _disconnectionWatcher.Stop();
                        AutoClosingMessageBox.Show(
                            "Debug Board Communication Error.\n\n" +
                            "Please Check Connection To The Debug Board And Restart MtProxy.",
                            "MtProxy Error",
                            MessageBoxAutoClosingTime,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        // Exit follows the message box, which closes itself after
                        // MessageBoxAutoClosingTime.
                        Application.Exit();
                    }
                }
            };
            _disconnectionWatcher.Start();
        }

        /// <summary>
        /// Compares against the VID and PID strings that OpenUsbDevice saved, for example device Id
        /// 0x12345678 gives VID "1234" and PID "5678".
        /// </summary>
        private bool IsItMe(string vid, string pid)
        {
            return FpgaSettings.Instance.UsbDeviceVid == vid && FpgaSettings.Instance.UsbDevicePid == pid;
        }

        public bool IsDisconnected()
        {
            return _isDisconnected;
        }
 
        public void Initialize(){}

        /// <summary>
        /// Runs on the worker thread for the life of the object, polling without sleeping between
        /// passes: send one queued command, read packets if enabled, then check for cancellation.
        /// Exceptions of the three caught kinds set _fatalError and end the loop; any other
        /// exception leaves DoWork and arrives as e.Error in CommunicationLoopCompleted.
        /// </summary>
        private void CommunicationLoop(object sender, DoWorkEventArgs e)
        {
            var looping = true;
            while (looping)
            {
                try
                {
                    // A new command goes out only when no earlier response is outstanding, so at
                    // most one response-needed command is in flight at a time.
                    if (_commandSendFlag && _responseWaitQueue.Count == 0 && !_transmitWaitQueue.IsEmpty)
                    {
                        SendCommandPacketFromQueue();
                    }
                    // Off until StartDataReceive; while off, no packets are read and so no
                    // responses can be matched.
                    if (_dataReceiveFlag)
                    {
                        ReceiveData();
                    }
                    // Requires both the private flag and the worker's pending cancel, which the
                    // disconnection handler and Dispose set together.
                    if (_dataLoopCancelled && _worker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                }
                catch (FTD2XX_NET.FTDI.FT_EXCEPTION exception)
                {
                    ErrorReporter.AddErrorReport(2, exception.Message);
                    Logger.Fatal(exception.Message);
                    _fatalError = true;
                    looping = false;
                    // Clearing this makes the Dispose run by CommunicationLoopCompleted skip
                    // StopDataCommunicationImmediately, so no final send is tried on the device
                    // that just failed.
                    _commandSendFlag = false;
                }
                catch (FpgaDataBrokenException exception)
                {
                    // Same handling as the FTDI case except that _commandSendFlag stays set, so
                    // Dispose will still try to send the main-loop reset.
                    ErrorReporter.AddErrorReport(2, exception.Message);
                    Logger.Fatal(exception.Message);
                    _fatalError = true;
                    looping = false;
                }
                catch (RequestIdMismatchException exception)
                {
                    ErrorReporter.AddErrorReport(2, exception.Message);
                    Logger.Fatal(exception.Message);
                    _fatalError = true;
                    looping = false;
                }
            }
        }

        /// <summary>
        /// Runs when CommunicationLoop ends. A normal cancel returns early; a fatal error disposes
        /// and exits the application; any other exception marks a restart as needed and stops
        /// sending and receiving while the process keeps running.
        /// </summary>
        private void CommunicationLoopCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Exceptions of the three kinds caught in CommunicationLoop end the loop normally and
            // give a null Error, so they are told apart by the fatal flag they set.
            if (e.Error == null && !_fatalError) return;

            // Set by CommunicationLoop for the three caught exception kinds, which all end DoWork
            // without an error object.
            if (_fatalError)
            {
                Dispose();
                AutoClosingMessageBox.Show(
                    "Debug Board Communication Error.\n\n" +
                    "Please Restart MtProxy or Turn Power Off/On The Debug Board.",
                    "MtProxy Error",
                    MessageBoxAutoClosingTime,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Application.Exit(); // 終了時は閉じても問題ないはず。

            }
            else
            {
                // After NeedRestart, RegisterCommand throws for every new command, and the cleared
                // flags keep Dispose from sending anything.
                MtProxySettings.Instance.NeedRestart = true;
                _dataReceiveFlag = false;
                _commandSendFlag = false;
            }
        }

        /// <summary>
        /// Takes at most one packet per call; an empty queue leaves nothing to send.
        /// </summary>
        protected virtual void SendCommandPacketFromQueue()
        {
            var commandPacket = new CommandPacket();
            if (_transmitWaitQueue.TryDequeue(out commandPacket))
            {
                SendCommandPacket(ref commandPacket);
            }
        }

        /// <summary>
        /// Reads a batch of raw bytes, creates one empty DataPacket per expected packet, lets the
        /// subclass loader parse the bytes into them, then matches and routes each packet.
        /// </summary>
        private void ReceiveData()
        {
            List<byte> packetDataInByte = new List<byte>();
            // The byte list starts at a packet header when ReceivePackets succeeds, and its count
            // is the number of packets the loader is asked to fill.
            var packetNum = ReceivePackets(packetDataInByte);
            var packets = new DataPacket[packetNum];
            for (var i = 0; i < packetNum; i++)
            {
                packets[i] = new DataPacket();
            }
            // The loader comes from the subclass, so the byte layout of a packet is decided there.
            GetDataPacketLoader().Load(packetDataInByte, ref packets, packetNum);
            ProcessReceivedPackets(ref packets);
        }

        /// <summary>
        /// Returns the description of every device the driver reports; these strings are what
        /// OpenUsbDevice passes to OpenByDescription and what the selection dialog shows.
        /// </summary>
        public string[] GetDeviceList()
        {
            lock (_ftdiLockObject)
            {
                try
                {
                    uint numDevices = 0;
                    _ftdi.GetNumberOfDevices(ref numDevices);
                    FTDI.FT_DEVICE_INFO_NODE[] data = new FTDI.FT_DEVICE_INFO_NODE[numDevices];
                    _ftdi.GetDeviceList(data);
                    // Zero devices gives an empty array, which is how CanConnect reports false.
                    return data.Select((device) => device.Description).ToArray();
                }
                catch (FTDI.FT_EXCEPTION e)
                {
                    Logger.Fatal("failed to get number of devices");
                    throw e;
                }
            }
        }

        /// <summary>
        /// Opens the board, records its VID and PID for the disconnection watcher, then resets it
        /// and sets bit mode, latency, transfer size, flow control and timeouts. It returns false
        /// only when no description is available; every later failure throws FT_EXCEPTION, and
        /// failures after opening close the device first.
        /// </summary>
        public bool OpenUsbDevice()
        {
            lock (_ftdiLockObject)
            {
                // Called inside the lock; it may call GetDeviceList, which takes the same lock
                // again, and this works because the lock is re-entrant on one thread.
                var deviceDescription = GetDescriptionOfUsbDevice();
                if (string.IsNullOrEmpty(deviceDescription))
                {
                    return false;
                }
                try
                {
                    FTDI.FT_STATUS ftStatus = _ftdi.OpenByDescription(deviceDescription);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        // 前回使用したデバイスが切断された場合は再取得
                        FpgaSettings.Instance.UsbDeviceDescription = "";// 保存されていたデータを出さない
                        // Clearing the saved description makes GetDescriptionOfUsbDevice skip the
                        // stored value and fall back to the device list and, if any device is
                        // present, the selection dialog.
                        deviceDescription = GetDescriptionOfUsbDevice();
                        ftStatus = _ftdi.OpenByDescription(deviceDescription);
                        if (ftStatus != FTDI.FT_STATUS.FT_OK)
                        {
                            Logger.Fatal("device open failed");
                            throw new FTDI.FT_EXCEPTION("device open failed");
                        }
                    }

                    // If no listed device has this description, FirstOrDefault gives a default
                    // DeviceInfo whose Id is 0, so both VID and PID are saved as "0000".
                    var deviceInfo = GetDeviceInfo().FirstOrDefault((info) => info.Description == deviceDescription);
                    // The upper 16 bits of the driver's Id are the VID and the lower 16 the PID;
                    // X04 gives four upper-case hex digits.
                    FpgaSettings.Instance.UsbDeviceVid = ((deviceInfo.Id & 0xFFFF0000) >> 16).ToString("X04");
                    FpgaSettings.Instance.UsbDevicePid = (deviceInfo.Id & 0x0000FFFF).ToString("X04");

                    // Each reset step closes the device before throwing, so a failed open leaves
                    // it closed.
                    ftStatus = _ftdi.ResetDevice();
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        _ftdi.Close();
                        Logger.Fatal("FTDI ResetDevice FAILED!");
                        throw new FTDI.FT_EXCEPTION("FTDI ResetDevice FAILED!");
                    }

                    ftStatus = _ftdi.ResetPort();
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        _ftdi.Close();
                        Logger.Fatal("FTDI ResetPort FAILED!");
                        throw new FTDI.FT_EXCEPTION("FTDI ResetPort FAILED!");
                    }

                    // The mask 0xFF applies to all eight pins; the first mode is set, held for 10
                    // ms, and then replaced by mode 0x00.
                    byte bitMask = 0xFF;
                    byte bitMode = 0x10;
                    ftStatus = _ftdi.SetBitMode(bitMask, bitMode);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        _ftdi.Close();
                        Logger.Fatal("FTDI SetBitMode FAILED!");
                        throw new FTDI.FT_EXCEPTION("FTDI SetBitMode Reset FAILED!");
                    }

                    Thread.Sleep(10);

                    bitMode = 0x00;                 /* MPSSE mode is off */
                    ftStatus = _ftdi.SetBitMode(bitMask, bitMode);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        _ftdi.Close();
                        Logger.Fatal("FTDI SetBitMode Fast opto-isolated serial mode FAILED!");
                        throw new FTDI.FT_EXCEPTION("FTDI SetBitMode Fast opto-isolated serial mode FAILED!");
                    }

                    // Latency timer of 2 ms for flushing partial receive buffers.
                    _ftdi.SetLatency(2);   // 2msec = Settings

                    // The USB IN transfer size is set to hold NumPacketReceive packets of
                    // DataPacket.RequiredBufferSize bytes each.
                    _ftdi.InTransferSize((uint)(DataPacket.RequiredBufferSize * FpgaSettings.Instance.NumPacketReceive));

                    // Hardware RTS/CTS flow control; the two zero arguments are the unused XON and
                    // XOFF characters.
                    _ftdi.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0, 0);

                    // Blocks until 64 KiB of incoming data are buffered and then sleeps
                    // WaitTimeMs, so the board must already be streaming for the open to complete.
                    WaitForFtdi();
                    // Read timeout 2000 ms and write timeout 1000 ms.
                    _ftdi.SetTimeouts(2000, 1000);
                    return true;
                }
                catch (FTDI.FT_EXCEPTION e)
                {
                    Logger.Fatal(string.Format("failed to open FTDI device: {0}", deviceDescription));
                    throw e;
                }
            }
        }

        /// <summary>
        /// Uses the saved description when there is one; otherwise asks the user to pick from the
        /// listed devices. Null means no device was listed or the dialog was cancelled.
        /// </summary>
        private string GetDescriptionOfUsbDevice()
        {
            var fpgaSettings = FpgaSettings.Instance;
            if (!string.IsNullOrEmpty(fpgaSettings.UsbDeviceDescription))
            {
                return fpgaSettings.UsbDeviceDescription;
            }

            var deviceList = GetDeviceList();
            if (0 < deviceList.Count())
            {
                return SelectUsbDeviceDescription(deviceList);
            }

            return null;
        }

        /// <summary>
        /// Shows a modal dialog on the calling thread; any result other than OK returns null.
        /// </summary>
        private string SelectUsbDeviceDescription(string[] deviceList)
        {
            var selectForm = new DeviceSelectForm(null);
            selectForm.SetDeviceList(deviceList);

            if (DialogResult.OK == selectForm.ShowDialog())
            {
                return selectForm.GetSelectedDevice();
            }

            return null;
        }

        /// <summary>
        /// True when the packet's type has the ResponseNeeded bit, which decides whether
        /// SendCommandPacketData gives it a request id and puts it in the response queue.
        /// </summary>
        private bool RequestIdNeeded(ref CommandPacket commandPacket)
        {
            if ((commandPacket.CommandType & CommandType.ResponseNeeded) != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Queues a packet for the worker. Packets are dropped without error while the device is
        /// closed or when IsValid is false, and a pending restart throws instead.
        /// </summary>
        public void RegisterCommand(ref CommandPacket commandPacket)
        {
            if (_ftdi == null || !_ftdi.IsOpen || !commandPacket.IsValid)
            {
                return;
            }

            // Checked after the open and validity tests, so while the device is closed a packet is
            // dropped rather than rejected with an exception.
            if (MtProxySettings.Instance.NeedRestart)
            {
                throw new ServerNotRestartedYetException("You should restart MtProxy because of connection error.");
            }

            // The worker sends packets in enqueue order, one per loop pass.
            _transmitWaitQueue.Enqueue(commandPacket);
        }

        /// <summary>
        /// Attaches a new result queue to interrupt commands that need a response and to
        /// init-complete packets, queues the packet and returns that result queue. For other types
        /// the packet's existing InterruptResponseQueue is returned unchanged, which may be null.
        /// </summary>
        public SingleResultQueue RegisterCommandAndGetResultQueue(ref CommandPacket commandPacket)
        {
            if ((commandPacket.CommandType & CommandType.InterruptCommand) != 0 && (commandPacket.CommandType & CommandType.NeedResponse) != 0)
            {
                // send interrupt command and wait for response
                commandPacket.InterruptResponseQueue = new SingleResultQueue();
            }
            else if (commandPacket.CommandType == CommandType.IssueInitComplete)
            {
                // their is no need to send command and wait response, registered instance should be directly invoked
                commandPacket.InterruptResponseQueue = new SingleResultQueue();
            }
            // The queue is returned even when RegisterCommand drops the packet because the device
            // is closed, in which case nothing will ever be added to it.
            RegisterCommand(ref commandPacket);
            return commandPacket.InterruptResponseQueue;
        }

        /// <summary>
        /// Sets a flag only when a response is awaited; GetUpdatedType consumes it on the next
        /// received packet by resending the command at the head of the response queue.
        /// </summary>
        public void RescueFromWaitingState()
        {
            if (0 < _responseWaitQueue.Count)
            {
                _rescueFromWaitingStateFlag = true;
            }
        }

        /// <summary>
        /// Drains only the transmit queue; commands already sent and waiting for a response stay in
        /// the response queue.
        /// </summary>
        public void ClearCommandQueue()
        {
            while (!_transmitWaitQueue.IsEmpty)
            {
                CommandPacket p;
                _transmitWaitQueue.TryDequeue(out p);
            }
        }

        public StreamResultQueue GetStreamResultQueue()
        {
            return StreamResultQueue;
        }

        public void ClearStreamResultQueue()
        {
            StreamResultQueue.Clear();
        }

        /// <summary>
        /// Pre-increments a 16-bit counter and skips 0, since IsResponseReceived treats an id of 0
        /// as no response. From the initial value 1 the first id is 2; after 65535 the counter
        /// wraps to 0 and is bumped to 1.
        /// </summary>
        protected ushort IssueRequestId()
        {
            ++_requestId;
            if (_requestId == 0) ++_requestId;
            
            return _requestId;
        }

        /// <summary>
        /// Sends one packet under the FTDI lock. Init-complete and notice-value packets are
        /// answered locally and never written; a reset drains the receive side, and main-loop
        /// commands pause for WaitTimeMs afterwards.
        /// </summary>
        protected void SendCommandPacket(ref CommandPacket commandPacket)
        {
            if (_ftdi == null || !_ftdi.IsOpen)
            {
                return;
            }

            lock (_ftdiLockObject)
            {
                try
                {
                    // Starts true, so sends before the first interrupt command, main-loop command
                    // or init-complete first wait for 64 KiB of incoming data and WaitTimeMs.
                    if (_isCommandWaitNeeded)
                    {
                        WaitForFtdi();
                    }

                    // Compared by equality, so only a packet whose type is exactly
                    // IssueInitComplete takes this path.
                    if (commandPacket.CommandType == CommandType.IssueInitComplete)
                    {
                        PublishInitComplete(ref commandPacket);
                        return;
                    }

                    // Posts the first batch command's Data as the value; the packet needs at least
                    // one batch command.
                    if ((commandPacket.CommandType & CommandType.NoticeValue) != 0)
                    {
                        NotifyValue(commandPacket.Sender, commandPacket.Receivers, commandPacket.AdditionalUserData, commandPacket.BatchCommands[0].Data, commandPacket);
                        return;
                    }

                    // The previous write must have left the driver's transmit buffer before new
                    // bytes go out.
                    WaitForTxBufferEmpty();
                    SendCommandPacketData(ref commandPacket);

                    // After a reset the receive side is stopped, purged and restarted, then
                    // AdditionalUserData bytes are read and thrown away. Any failure in the first
                    // three steps ends the process with exit code -1 rather than throwing.
                    if (commandPacket.CommandType == CommandType.ResetFpga)
                    {
                        Thread.Sleep(1000);
                        if (_ftdi.StopInTask() != FTDI.FT_STATUS.FT_OK)
                        {
                            Console.Error.WriteLine("Failed to stop intask");
                            Environment.Exit(-1);
                        }

                        if (_ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_RX) != FTDI.FT_STATUS.FT_OK)
                        {
                            Console.Error.WriteLine("Failed to purge");
                            Environment.Exit(-1);
                        }

                        if (_ftdi.RestartInTask() != FTDI.FT_STATUS.FT_OK)
                        {
                            Console.Error.WriteLine("Failed to restart intask");
                            Environment.Exit(-1);
                        }

                        WaitForFtdi();
                        // The packet's AdditionalUserData gives the number of bytes discarded
                        // after the reset.
                        SkipInvalidData(commandPacket.AdditionalUserData);
                    }
                    else if (commandPacket.CommandType == CommandType.IssueInterruptCommand)
                    {
                        // After an interrupt or main-loop command, later sends no longer wait for
                        // a full 64 KiB of incoming data.
                        _isCommandWaitNeeded = false;
                    }
                    else if (commandPacket.CommandType == CommandType.IssueMainLoopCommand)
                    {
                        // Main-loop commands are followed by a WaitTimeMs pause while the lock is
                        // still held, so reads wait too.
                        Thread.Sleep((int)FpgaSettings.Instance.WaitTimeMs);
                        _isCommandWaitNeeded = false;
                    }
                }
                catch (FTDI.FT_EXCEPTION e)
                {
                    Logger.Fatal("failed to send command");
                    throw e;
                }
            }
        }

        /// <summary>
        /// Gives a new request id to response-needed packets and puts them in the response queue
        /// before writing; other packets go out with request id 0. When info logging is on, the
        /// packet and every byte written are logged.
        /// </summary>
        private void SendCommandPacketData(ref CommandPacket commandPacket)
        {
            var waitNeeded = RequestIdNeeded(ref commandPacket);

            if (waitNeeded)
            {
                commandPacket.RequestId = IssueRequestId();
                // The packet is queued before the write, so the next received packet can already
                // be matched against it.
                _responseWaitQueue.Enqueue(commandPacket);
                Logger.InfoFormat("Command Packet. " + 
                    "RequestId:{0} Main/Intr:{1} NumCycle:{2} Start/Stop:{3} Program:{4}", 
                    commandPacket.RequestId, commandPacket.CodeType, commandPacket.NumCycle, 
                    commandPacket.LoopControl, commandPacket.ProgramUpdate);
                foreach (var batch in commandPacket.BatchCommands)
                {
                    Logger.InfoFormat("  Batch Command. Command1:{0} Command2:{1} Addr:0x{2:X2} Data:{3}",
                        CommandPacket.Command1NameTable[(Command1)batch.Command1],
                        batch.Command2, batch.Addr, batch.Data);
                }
            }
            else
            {
                commandPacket.RequestId = 0;
            }

            // The binary form is built after RequestId is set, so the id written is the one the
            // response queue expects.
            var commandPacketData = commandPacket.ToBinary();

            if (Logger.IsInfoEnabled)
            {
                StringBuilder dataDump = new StringBuilder();

                dataDump.Append("SendCommandPacket: ");
                for (var i = 0; i < commandPacketData.Length; ++i)
                {
                    dataDump.Append(string.Format("{0:X2} ", commandPacketData[i]));
                }
                Logger.Info(dataDump.ToString());
            }

            uint bytesWritten = 0;
            // Writes GetSize() bytes from the binary form; a non-OK status throws, and the packet
            // stays in the response queue.
            var ftdiStatus = _ftdi.Write(commandPacketData, commandPacket.GetSize(), ref bytesWritten);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                Logger.Fatal("failed to write data");
                throw new FTDI.FT_EXCEPTION("failed to send command packet data");
            }
        }

        /// <summary>
        /// Writes the same bytes again, request id included, without issuing a new id or queuing
        /// the packet again, so the head of the response queue still matches the answer.
        /// </summary>
        private void ResendCommandPacket(ref CommandPacket commandPacket)
        {
            if (_ftdi == null || !_ftdi.IsOpen)
            {
                return;
            }

            lock (_ftdiLockObject)
            {
                uint bytesWritten = 0;

                var commandPacketData = commandPacket.ToBinary();

                if (Logger.IsInfoEnabled)
                {
                    StringBuilder dataDump = new StringBuilder();

                    dataDump.Append("ResendCommandPacket: ");
                    for (var i = 0; i < commandPacketData.Length; ++i)
                    {
                        dataDump.Append(string.Format("{0:X2} ", commandPacketData[i]));
                    }
                    Logger.Info(dataDump.ToString());
                }

                var ftdiStatus = _ftdi.Write(commandPacketData, commandPacket.GetSize(), ref bytesWritten);
                if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
                {
                    Logger.Fatal("failed to write data");
                    throw new FTDI.FT_EXCEPTION("failed to send command packet data");
                }
            }
        }

        /// <summary>
        /// Polls the driver's pending transmit byte count every 1 ms until it reaches zero; more
        /// than MaxReceiveRetry polls, or a failed status, throws FT_EXCEPTION.
        /// </summary>
        private void WaitForTxBufferEmpty()
        {
            uint numBytesInTxBuffer = 0;
            var count = 0;
            var ftdiStatus = _ftdi.GetTxBytesWaiting(ref numBytesInTxBuffer);
            if (ftdiStatus == FTDI.FT_STATUS.FT_OK)
            {
                while (numBytesInTxBuffer != 0)
                {
                    // The check runs before each sleep, so the limit is hit after 10001 sleeps of
                    // at least 1 ms.
                    if (MaxReceiveRetry < count++)
                    {
                        Logger.Fatal("retry count exceeeds while waiting for tx buffer become empty");
                        throw new FTDI.FT_EXCEPTION("retry count exceeeds while waiting for tx buffer become empty");
                    }

                    if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        Logger.Fatal("FTDI device error. Data send failed.");
                        throw new FTDI.FT_EXCEPTION("FTDI device error. Data send failed.");
                    }
                    Thread.Sleep(1);
                    ftdiStatus = _ftdi.GetTxBytesWaiting(ref numBytesInTxBuffer);
                }
            }
            else
            {
                Logger.Fatal("failed to access tx buffer");
                throw new FTDI.FT_EXCEPTION("failed to access tx buffer");
            }
        }

        /// <summary>
        /// Reports that initialisation has finished. If other commands are still queued, the packet
        /// goes back to the tail of the transmit queue, so the report comes only after everything
        /// queued before it has been sent.
        /// </summary>
        protected void PublishInitComplete(ref CommandPacket commandPacket)
        {
            // RegisterCommand can throw here if a restart is pending, and that exception leaves
            // through SendCommandPacket.
            if (_transmitWaitQueue.Count != 0)
            {
                RegisterCommand(ref commandPacket);
                return;
            }

            // Later sends no longer wait for FTDI data first.
            _isCommandWaitNeeded = false;
            // A packet from RegisterCommandAndGetResultQueue carries a result queue, and the
            // caller waiting on it receives a response from Node.RxIf; without one the
            // InitCompleted callback is used.
            if(commandPacket.InterruptResponseQueue != null)
            {
                var responseData = new ResponseData
                {
                    Sender = Node.RxIf,
                    Receivers = Node.None
                };
                commandPacket.InterruptResponseQueue.Add(responseData);
            }
            else if (InitCompleted != null)
            {
                InitCompleted();
            }
        }
        /// <summary>
        /// Answers a notice-value packet locally by posting sender, receivers, id and value to the
        /// packet's result queue; with no result queue it does nothing.
        /// </summary>
        protected void NotifyValue(Node sender, Node receivers, uint id, uint value, CommandPacket commandPacket)
        {
            if (commandPacket.InterruptResponseQueue != null)
            {
                var responseData = new ResponseData
                {
                    Sender = sender,
                    Receivers = receivers,
                    ParameterId = id,
                    Data = value
                };
                commandPacket.InterruptResponseQueue.Add(responseData);
            }
        }

        /// <summary>
        /// Waits until at least 65536 bytes are available to read and then sleeps WaitTimeMs; it
        /// throws FT_EXCEPTION if the data does not arrive within MaxReceiveRetry polls.
        /// </summary>
        private void WaitForFtdi()
        {
            WaitForRxData(65536);
            Thread.Sleep((int)FpgaSettings.Instance.WaitTimeMs);
        }

        /// <summary>
        /// Polls the available receive byte count until it reaches rxSize. It returns at once when
        /// the device is closed and throws after more than MaxReceiveRetry polls or on a failed
        /// status.
        /// </summary>
        private void WaitForRxData(UInt32 rxSize)
        {
            if (_ftdi == null || !_ftdi.IsOpen)
            {
                return;
            }
            UInt32 receivedData = 0;
            UInt32 retry = 0;
            lock (_ftdiLockObject)
            {
                try
                {
                    var ftdiStatus = _ftdi.GetRxBytesAvailable(ref receivedData);
                    if (ftdiStatus == FTDI.FT_STATUS.FT_OK)
                    {
                        // A zero rxSize, or data already present, skips the loop.
                        while (rxSize > receivedData)
                        {
                            if (MaxReceiveRetry < retry++)
                            {
                                Logger.Fatal("retry count exceeds while waiting for data");
                                throw new FTDI.FT_EXCEPTION("retry count exceeds while waiting for data");
                            }

                            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
                            {
                                Logger.Fatal("FTDI device error. Data receive failed.");
                                throw new FTDI.FT_EXCEPTION("FTDI device error. Data receive failed.");
                            }

                            // While an interrupt response is being awaited, Sleep(0) yields
                            // without a fixed delay, so the poll runs fast and the retry limit can
                            // be reached sooner.
                            if (_responseWaitFlag)
                            {
                                Thread.Sleep(0); // Avoid time consuming sleeps, give cpu to other threads
                            }
                            else
                            {
                                Thread.Sleep(1);
                            }
                            ftdiStatus = _ftdi.GetRxBytesAvailable(ref receivedData);
                        }
                    }
                    else
                    {
                        Logger.Fatal("failed to access rx buffer");
                        throw new FTDI.FT_EXCEPTION("failed to access rx buffer");
                    }
                }
                catch (FTDI.FT_EXCEPTION e)
                {
                    Logger.Fatal("failed to wait fo rx data");
                    throw e;
                }
            }
        }

        /// <summary>
        /// Reads numInvalidData bytes after they have arrived and throws them away;
        /// SendCommandPacket uses this right after a reset.
        /// </summary>
        private void SkipInvalidData(UInt32 numInvalidData)
        {
            if (_ftdi == null || !_ftdi.IsOpen)
            {
                return;
            }

            byte[] dataBuffer = new byte[numInvalidData];
            UInt32 readBytes = 0;
            // Waits outside the lock call, but WaitForRxData takes the same lock itself, so the
            // wait still blocks other FTDI users.
            WaitForRxData(numInvalidData);

            lock (_ftdiLockObject)
            {
                FTDI.FT_STATUS ft_status;
                try
                {
                    ft_status = _ftdi.Read(dataBuffer, numInvalidData, ref readBytes);
                }
                catch (FTDI.FT_EXCEPTION e)
                {
                    Logger.Fatal("failed to read data");
                    throw e;
                }

                if (ft_status != FTDI.FT_STATUS.FT_OK)
                {
                    Logger.Fatal("failed to read data");
                    throw new FTDI.FT_EXCEPTION("failed to read data");
                }
            }
        }

        /// <summary>
        /// Reads whole packets into packetDataInByte and returns the packet count. The count is
        /// NumPacketReceive when fewer than NumPacketReceive*511 bytes are available, otherwise as
        /// many whole packets as are buffered, capped by the receive buffer. If the data does not
        /// start with a header, it looks for one and shifts the data to it.
        /// </summary>
        private UInt32 ReceivePackets(List<byte> packetDataInByte)
        {
            if (_ftdi == null || !_ftdi.IsOpen)
            {
                return 0;
            }

            UInt32 numPackets = 0;
            lock (_ftdiLockObject) {
                try {
                    // For example, with NumPacketReceive 4 this is 4 * 510 = 2040 bytes.
                    var notRespondedDataSize = PacketSize * FpgaSettings.Instance.NumPacketReceive;
                    // 510N plus N bytes, 2044 for N = 4; at or above this the available bytes are
                    // read in bulk.
                    var respondedDataSize = notRespondedDataSize + FpgaSettings.Instance.NumPacketReceive;
                    UInt32 dataSize = 0;
                    UInt32 batchSize = 0;
                    UInt32 bytesRead = 0;
                    var ft_status = _ftdi.GetRxBytesAvailable(ref dataSize);
                    if (ft_status != FTDI.FT_STATUS.FT_OK)
                    {
                        throw new FTDI.FT_EXCEPTION("failed to access rx buffer");
                    }
                    // The cap of 65280 bytes limits one call to 128 packets.
                    dataSize = (UInt32)Math.Min(dataSize, _rxBuffer.Length);
                    // With 1000 bytes available and N = 4, this requests 2040 bytes, so the read
                    // may wait on the 2000 ms read timeout for the rest.
                    if (dataSize < respondedDataSize)
                    {
                        numPackets = FpgaSettings.Instance.NumPacketReceive;
                        batchSize = notRespondedDataSize;
                    }
                    else
                    {
                        // With 3000 bytes available, 3000 / 510 = 5 packets and a 2550-byte read;
                        // the 450 leftover bytes stay in the driver.
                        numPackets = dataSize / PacketSize;
                        batchSize = numPackets * PacketSize;
                    }

                    // The bytes are read into the shared buffer, and only the bytesRead prefix is
                    // copied out.
                    ft_status = _ftdi.Read(_rxBuffer, batchSize, ref bytesRead);
                    if (ft_status != FTDI.FT_STATUS.FT_OK)
                    {
                        throw new FTDI.FT_EXCEPTION("failed to read data");
                    }
                    // The list is a copy, so the shared buffer can be reused by the header search
                    // read below.
                    packetDataInByte.AddRange(new ArraySegment<byte>(_rxBuffer, 0, (int)bytesRead));

                    // move to the packet first header
                    if (packetDataInByte[0] != 0x02)
                    {
                        // A packet is taken to start with byte 0x02 and to have byte 0x1A at its
                        // last position, PacketSize - 1 bytes later.
                        Logger.Info("Packet header missing. Trying to search packet header.");

                        // The search tries each offset from 1 up to batchSize - PacketSize - 1; if
                        // none passes both tests, the loop ends with batchOffset at batchSize -
                        // PacketSize.
                        var batchOffset = 1;
                        for(; batchOffset < batchSize - PacketSize; ++batchOffset)
                        {
                            if (packetDataInByte[batchOffset] == 0x02
                                    && packetDataInByte[batchOffset + (int)PacketSize - 1] == 0x1A)
                            {
                                Logger.Info("Packet header found.");
                                break;
                            }
                        }

                        // move to first header
                        batchSize = (uint)batchOffset;

                        // get rest of packet
                        ft_status = _ftdi.Read(_rxBuffer, batchSize, ref bytesRead);
                        // The extra read fetches batchOffset more bytes so that, after the leading
                        // bytes are removed, the list is again batchSize long and starts at the
                        // header; for example a header at offset 7 reads 7 bytes and removes the
                        // first 7.
                        if (ft_status != FTDI.FT_STATUS.FT_OK)
                        {
                            throw new FTDI.FT_EXCEPTION("failed to read data");
                        }
                        packetDataInByte.AddRange(new ArraySegment<byte>(_rxBuffer, 0, (int)bytesRead));
                        packetDataInByte.RemoveRange(0, (int)batchSize);
                    }
                }
                catch (FTDI.FT_EXCEPTION e)
                {
                    Logger.Fatal("failed to receive data");
                    throw e;
                }
            }
            // The returned count comes from the size calculation above, not from bytesRead.
            return numPackets;
        }

        /// <summary>
        /// For received packets, commited ID if exsit process that response,
        /// else just store data in PL220 data buffer.
        /// </summary>
        /// <param name="packets"></param>
        private void ProcessReceivedPackets(ref DataPacket[] packets)
        {
            // Each packet is classified against the head of the response queue before that head is
            // removed, and the dequeued command is passed along with the interrupt data. When no
            // response matches, a default CommandPacket is passed instead.
            for (var i = 0; i < packets.Count(); i++)
            {
                // Must run before IsResponseReceived dequeues, since both peek at the same head
                // command; it may also resend that command or throw on a request id mismatch.
                var updateType = GetUpdatedType(ref packets[i]);
                var responseCommand = new CommandPacket();
                // The interrupt flag is set only when the packet's id equals a request id, which
                // is never 0, so whenever interrupt data is processed this branch has dequeued the
                // matching command.
                if (IsResponseReceived(ref packets[i]))
                {
                    responseCommand = _responseWaitQueue.Dequeue();
                }
               
                // Interrupt response handling is left to the subclass-visible
                // ProcessInterruptResponseData with the command that was answered.
                if ((updateType & UpdatedType.InterruptBufferUpdated) != 0)
                {
                    ProcessInterruptResponseData(ref packets[i].InterruptResponse, ref responseCommand);
                }
                // Set after a matching main-loop response and kept for later packets until a newer
                // main-loop command is awaited.
                if ((updateType & UpdatedType.MainBufferUpdated) != 0)
                {
                    ProcessMainLoopData(ref packets[i]);
                }
            }
        }

        /// <summary>
        /// True when the packet's id, nonzero, equals the request id of the awaited command: the
        /// interrupt id for interrupt commands, the main id for main-loop commands. An empty
        /// response queue gives false.
        /// </summary>
        private bool IsResponseReceived(ref DataPacket packet)
        {
            var responseReceived = false;
            var responseIdWaitQueue = _responseWaitQueue.Count;
            if (responseIdWaitQueue != 0)
            {
                var responseCommand = _responseWaitQueue.Peek();
                var responseId = responseCommand.RequestId;

                // interrupt command or value notice response is expected
                if ((responseCommand.CommandType & CommandType.InterruptCommand) != 0)
                {
                    // A zero id in the packet never counts as a response.
                    if (packet.InterruptResponse.ResponseId != 0 && responseId == packet.InterruptResponse.ResponseId)
                    {
                        responseReceived = true;
                    }
                }
                if ((responseCommand.CommandType & CommandType.MainLoopCommand) != 0)
                {
                    if (packet.ResponseId != 0 && responseId == packet.ResponseId)
                    {
                        responseReceived = true;
                    }
                }
            }
            return responseReceived;
        }

        /// <summary>
        /// Classifies one packet against the awaited command. For an interrupt command, the new id
        /// marks interrupt data, the previous id means still waiting, and any other id throws
        /// RequestIdMismatchException; main-loop commands are handled the same way on the main id.
        /// A pending rescue resends the awaited command, and main-loop data is flagged while
        /// _mainLoopStarted is set.
        /// </summary>
        private UpdatedType GetUpdatedType(ref DataPacket packet)
        {
            var updateType = UpdatedType.NotUpdated;

            // With no awaited command only the _mainLoopStarted check below applies.
            if (0 != _responseWaitQueue.Count)  //レスポンスがある場合
            {
                var responseCommand = _responseWaitQueue.Peek();
                var responseId = responseCommand.RequestId;
                UInt16 receivedId = 0;

                // interrupt command or value notice response is expected
                if ((responseCommand.CommandType & CommandType.InterruptCommand) != 0)
                {
                    // Example: awaiting id 5 after id 4 was answered, a packet with 5 is the
                    // response, 4 means keep waiting, and 3 throws.
                    receivedId = packet.InterruptResponse.ResponseId;
                    if (receivedId == responseId)
                    {
                        updateType |= UpdatedType.InterruptBufferUpdated;
                        // Remembered so later packets still carrying this id count as waiting, not
                        // as a mismatch.
                        _prevInterruptResponseId = receivedId;

                        Logger.InfoFormat("Received Interrupt Response. RequestID:{0}", receivedId);
                        Logger.InfoFormat("  SOF:0x{0:X2}, Length:0x{1:X2}, ResetFlag:0x{2:X2}", packet.SOF, packet.Length, packet.ResetFlag);
                        Logger.InfoFormat("  Buffer.RequestId:0x{0:X2}, Buffer.ErroFlag:0x{1:X2}", packet.InterruptResponse.ResponseId, packet.InterruptResponse.ErrorFlag);
                        Logger.InfoFormat("  RequestId:0x{0:X2}, BufferEmpty:0x{1:X2}, BufferOverFlow:0x{2:X2}", packet.ResponseId, packet.BufferEmpty, packet.BufferOverflow);
                        Logger.InfoFormat("  SramCapa:0x{0:X8}, AddrStart:0x{1:X8}, AddrEnd:0x{2:X8}, ReadPoint:0x{3:X8}, EOF:0x{4:X2}",
                            packet.SramCapa, packet.AddrStart, packet.AddrEnd, packet.AddrReadPoint, packet.EOF);
                        Logger.InfoFormat("  Data:0x{0:X2}", packet.InterruptResponse.Data);
                        Logger.Info("");

                        // Ends the fast polling that WaitForRxData uses while waiting.
                        _responseWaitFlag = false;
                        _responseWaitCount = 0;
                    }
                    else if (_prevInterruptResponseId == receivedId)
                    {
                        // Only a packet whose type is exactly ReadMainLoopBuffer with
                        // ResponseNeeded is kept out of the waiting state and its counter.
                        if (responseCommand.CommandType != (CommandType.ReadMainLoopBuffer | CommandType.ResponseNeeded))
                        {
                            // Switches WaitForRxData to Sleep(0) polling until the response
                            // arrives.
                            _responseWaitFlag = true;
                            _responseWaitCount++;
                        }
                    }
                    else
                    {
                        // Any id other than the awaited one or the previous one means request and
                        // response are out of step. This breaks CommunicationLoop, which reports it.
                        throw new RequestIdMismatchException(string.Format(@"RequestId sent:{0}, but received:{1}", responseId, receivedId));
                    }
                }
                else if ((responseCommand.CommandType & CommandType.MainLoopCommand) != 0)
                {
                    // Main-loop commands are answered in the packet's own ResponseId, not the
                    // interrupt response's.
                    receivedId = packet.ResponseId;
                    if (receivedId == responseId)
                    {
                        // From here on each packet is flagged as main-loop data, including packets
                        // received while no command is awaited.
                        _mainLoopStarted = true;
                        updateType |= UpdatedType.MainBufferUpdated;
                        _prevMainResponseId = receivedId;

                        Logger.InfoFormat("Received Main Loop Response. RequestID:{0}", receivedId);
                        Logger.InfoFormat("{0} Packets Received While Waiting", _responseWaitCount);
                        Logger.InfoFormat("  SOF:0x{0:X2}, Length:0x{1:X2}, ResetFlag:0x{2:X2}", packet.SOF, packet.Length, packet.ResetFlag);
                        Logger.InfoFormat("  Buffer.RequestId:0x{0:X2}, Buffer.ErroFlag:0x{1:X2} ,Buffer.Data:0x{2:X2}", packet.InterruptResponse.ResponseId, packet.InterruptResponse.ErrorFlag, packet.InterruptResponse.Data);
                        Logger.InfoFormat("  RequestId:0x{0:X2}, BufferEmpty:0x{1:X2}, BufferOverFlow:0x{2:X2}", packet.ResponseId, packet.BufferEmpty, packet.BufferOverflow);
                        Logger.InfoFormat("  SramCapa:0x{0:X8}, AddrStart:0x{1:X8}, AddrEnd:0x{2:X8}, ReadPoint:0x{3:X8}, EOF:0x{4:X2}", 
                            packet.SramCapa, packet.AddrStart, packet.AddrEnd, packet.AddrReadPoint, packet.EOF);
                        for (var j = 0; j < packet.MainLoopDataList.Count; j++)
                        {
                            Logger.InfoFormat("Data[{0,3}]: {1}", j, packet.MainLoopDataList[j].ToString());
                        }

                        _responseWaitCount = 0;
                    }
                    else if (_prevMainResponseId == receivedId)
                    {
                        // Packets still carrying the old main id are not treated as sampling data
                        // until the new command's id arrives.
                        _mainLoopStarted = false;

                        _responseWaitCount++;
                    }
                    else
                    {
                        // After ResetFpga both previous ids are 0, so packets with id 0 count as
                        // waiting rather than as a mismatch.
                        throw new RequestIdMismatchException(string.Format(@"RequestId sent:{0}, but received:{1}", responseId, receivedId));
                    }
                }

                // The rescue runs on the first packet after RescueFromWaitingState while a
                // response is awaited; the flag is then cleared whether or not a resend happened.
                if (_rescueFromWaitingStateFlag && 0 < _responseWaitQueue.Count)
                {
                    Logger.Info("");
                    Logger.Info("Response lost. Sending command packet again");
                    Logger.Info("");
                    ResendCommandPacket(ref responseCommand);
                    _responseWaitCount = 0;
                }
                _rescueFromWaitingStateFlag = false;
            }

            // Checked whether or not a command is awaited, so main-loop data keeps flowing once
            // started.
            if (_mainLoopStarted) {
                updateType |= UpdatedType.MainBufferUpdated;                        //受信データがある場合
            }

            return updateType;
        }


        /// <summary>
        /// Saves the HBP enable flag and address, resets the interfaces, and if HBP was enabled
        /// writes the saved values back and queues one merged packet that sets HBP process control
        /// to 1 and loads the address.
        /// </summary>
        protected void ResetDebugInterfacesAndRestoreHbp()
        {
            // Read before ResetInterfaces, so the values written back are the ones in effect
            // before the reset.
            var hbpEnable = BuiltinApiHandlerForRapidScopeIf.HbpEnable;
            var hbpAddress = BuiltinApiHandlerForRapidScopeIf.HbpAddress;

            ResetInterfaces();

            if (hbpEnable)
            {
                // Recover HBP direct after ResetInterfaces
                BuiltinApiHandlerForRapidScopeIf.HbpEnable = hbpEnable;
                BuiltinApiHandlerForRapidScopeIf.HbpAddress = hbpAddress;

                var mtWriteDebugRegisterCommandPacketDirector = new CommandPacketDirector(new MtWriteDebugRegisterCommandPacketBuilder());
                var mainLoopNode = Convert.ToUInt32(Node.RxMainLoop);
                // ReSharper disable PossibleInvalidCastException
                var startHbpCommandPacket = mtWriteDebugRegisterCommandPacketDirector.Construct(mainLoopNode, Convert.ToUInt32(MtDebugRegisterCommand.HbpProcessControl), 1);
                // Only the low 16 bits of the address are sent; for 0x1234 the first register gets
                // 0x34 and the second 0x12.
                var configureHbpAddress0CommandPacket = mtWriteDebugRegisterCommandPacketDirector.Construct(mainLoopNode, Convert.ToUInt32(MtDebugRegisterCommand.HbpProcessAddress0), hbpAddress & 0x000000FF); 
                var configureHbpAddress1CommandPacket = mtWriteDebugRegisterCommandPacketDirector.Construct(mainLoopNode, Convert.ToUInt32(MtDebugRegisterCommand.HbpProcessAddress1), (hbpAddress & 0x0000FF00) >> 8); 
                // ReSharper restore PossibleInvalidCastException
                var commandPacket = startHbpCommandPacket.Merge(ref configureHbpAddress0CommandPacket).Merge(ref configureHbpAddress1CommandPacket);
                // The packet is marked with the builtin API token and goes through the normal
                // transmit queue.
                commandPacket.ApiToken = MtProxyConstants.BuiltinApiToken;
                RegisterCommand(ref commandPacket);
            }
        }
        
        /// <summary>
        /// Called by Reset and ResetDebugInterfacesAndRestoreHbp right after the FPGA reset
        /// commands are queued.
        /// </summary>
        protected abstract void ResetInterfaces();
        
        /// <summary>
        /// Receives either the division ratio computed from the debug interface clock speed or the
        /// SamplingCycle setting, from Reset.
        /// </summary>
        protected abstract void UpdateSamplingCycle(UInt16 clockDiv);

        public abstract void SetMainLoopMonitoringSetting(params UInt32[] args);
        public abstract void SetMainLoopReceivingState(params UInt32[] args);

        public abstract void StopFreeRun();

        public abstract void WriteParameter(Node sender, DataInterface i_f, UInt32 address, UInt64 data, UInt16 dataSizeByte);
        public abstract void ReadParameter(Node sender, Node receivers, DataInterface i_f, UInt32 address, UInt16 dataSizeByte);

        /// <summary>
        /// Turns the main-loop entries of one packet into a SamplingDataList, skipping entries
        /// whose channel is 0, and offers it to the stream result queue unless reading is closed. A
        /// packet whose entries all have channel 0 still adds an empty list.
        /// </summary>
        protected virtual void ProcessMainLoopData(ref DataPacket packet)
        {
            if (packet.MainLoopDataList.Count == 0)
            {
                return;
            }

            var list = new SamplingDataList();
            foreach (var mainLoopData in packet.MainLoopDataList)
            {
                if (mainLoopData.Ch != 0)
                {
                    SamplingData s = new SamplingData
                    {
                        Time = mainLoopData.TimeCount,
                        Ch = mainLoopData.Ch,
                        Data = mainLoopData.Data,
                    };
                    list.Add(s);
                }
            }

            if (!StreamResultQueue.ReadClosed)
            {
                // The result of TryAdd is not checked, so the receive loop goes on whether or not
                // the list was queued.
                StreamResultQueue.TryAdd(list, 100);
            }
        }

        /// <summary>
        /// Supplies the parser that ReceiveData uses to fill DataPacket objects from raw bytes.
        /// </summary>
        public abstract DataPacketLoader GetDataPacketLoader();

        /// <summary>
        /// Plain copy of one FTDI device list entry; ToString formats it as a multi-line block for
        /// logs.
        /// </summary>
        public struct DeviceInfo
        {
            public UInt32 Index;
            public UInt32 Flags;
            public UInt32 Type;
            public UInt32 Id;
            public UInt32 LocId;
            public string SerialNumber;
            public string Description;
            /// <summary>
            /// The driver's handle is narrowed to 32 bits.
            /// </summary>
            public UInt32 Handle;

            public override string ToString()
            {
                var stringBuilder = new StringBuilder();
                stringBuilder.AppendFormat("Dev {0}:\n", Index);
                stringBuilder.AppendFormat("  Flags=0x{0:x4}\n", Flags);
                stringBuilder.AppendFormat("  Type=0x{0:x4}\n", Type);
                stringBuilder.AppendFormat("  ID=0x{0:x4}\n", Id);
                stringBuilder.AppendFormat("  LocId=0x{0:x4}\n", LocId);
                stringBuilder.AppendFormat("  SerialNumber={0}\n", SerialNumber);
                stringBuilder.AppendFormat("  Description={0}\n", Description);
                stringBuilder.AppendFormat("  ftHandle=0x{0:x4}\n", Handle);
                return stringBuilder.ToString();
            }
        }

        /// <summary>
        /// Returns one DeviceInfo per device the driver reports, with Index set to its list
        /// position; zero devices gives an empty array, and a failed driver status throws.
        /// </summary>
        public DeviceInfo[] GetDeviceInfo()
        {
            lock (_ftdiLockObject)
            {
                List<DeviceInfo> infoList = new List<DeviceInfo>();
                try
                {
                    UInt32 numDevices = 0;
                    var ft_status = _ftdi.GetNumberOfDevices(ref numDevices);
                    if (ft_status != FTDI.FT_STATUS.FT_OK)
                    {
                        Logger.Fatal("failed to get number of devices");
                        throw new FTDI.FT_EXCEPTION("failed to get number of devices");
                    }

                    if (0 < numDevices)
                    {
                        var list = new FTDI.FT_DEVICE_INFO_NODE[numDevices];
                        ft_status = _ftdi.GetDeviceList(list);
                        if (ft_status != FTDI.FT_STATUS.FT_OK)
                        {
                            Logger.Fatal("failed to get device info list");
                            throw new FTDI.FT_EXCEPTION("failed to get device info list");
                        }
                        // Create a list of available devices
                        for (UInt32 i = 0; i < numDevices; i++)
                        {
                            DeviceInfo info = new DeviceInfo
                            {
                                Index = i,
                                Flags = list[i].Flags,
                                Type = (UInt32)list[i].Type,
                                Id = list[i].ID,
                                LocId = list[i].LocId,
                                SerialNumber = list[i].SerialNumber,
                                Description = list[i].Description,
                                Handle = (UInt32)list[i].ftHandle
                            };
                            infoList.Add(info);
                        }
                    }
                    return infoList.ToArray();
                }
                catch (FTDI.FT_EXCEPTION e)
                {
                    Logger.Fatal("failed to show device list");
                    throw e;
                }
            }
        }

        /// <summary>
        /// Queues the FPGA reset with NumPurge, resets the interfaces, then sets the sampling
        /// cycle. A nonzero debug interface clock speed is turned into a division ratio; otherwise
        /// the SamplingCycle setting is used.
        /// </summary>
        public void Reset()
        {
            var purgeSize = FpgaSettings.Instance.NumPurge;
            ResetFpga(purgeSize);
            ResetInterfaces();

            var debugInterfaceClockSpeed = (UInt32)FpgaSettings.Instance.DebugInterfaceClockSpeed;
            if (debugInterfaceClockSpeed != 0)
            {
                var dividedClockSpeed = BuiltinApiHandlerForRapidScopeIf.DebugInterfaceClockSpeedToDivisionRatio(debugInterfaceClockSpeed);
                // A ratio of 0 becomes 1; the cast to UInt16 keeps only the low 16 bits of larger
                // ratios.
                dividedClockSpeed = Math.Max(1u, dividedClockSpeed);
                UpdateSamplingCycle((UInt16)dividedClockSpeed);
            }
            else
            {
                /*  Sampling Cycle  */
                UpdateSamplingCycle(FpgaSettings.Instance.SamplingCycle);
            }
        }

        /// <summary>
        /// This is synchronous method to reset FPGA.
        /// </summary>
        protected void ResetFpga(UInt32 numPurgeData)
        {
            // The purge count is given to the reset builder; SendCommandPacket later discards
            // AdditionalUserData bytes after sending a reset packet.
            var resetFpga = _resetFpgaCommandDirector.Construct(numPurgeData);
            RegisterCommand(ref resetFpga);
            // The id counters are reset when the packet is queued, before it is sent, so the next
            // issued id is 2 and packets with id 0 count as waiting.
            _requestId = 1;
            _prevInterruptResponseId = 0;
            _prevMainResponseId = 0;

            // The main-loop reset is queued right after the FPGA reset, so it is sent after it.
            var resetFpgaMainLoop = _resetFpgaMainLoopCommandDirector.Construct();
            RegisterCommand(ref resetFpgaMainLoop);
        }

        /// <summary>
        /// Turns off sending and receiving in the worker and writes the main-loop reset directly,
        /// bypassing the transmit queue; Dispose uses it while sending is still enabled.
        /// </summary>
        protected void StopDataCommunicationImmediately()
        {
            _dataReceiveFlag = false;
            _commandSendFlag = false;

            var commandPacket = _resetFpgaMainLoopCommandDirector.Construct();
            SendCommandPacket(ref commandPacket);
        } 

        /// <summary>
        /// Queues the shared query director's packet without a result queue, unlike the overload
        /// that takes an argument stream.
        /// </summary>
        public void QueryInitCompleted()
        {
            var commandPacket = _queryFpgaInitCompleteDirector.Construct();
            RegisterCommand(ref commandPacket);
        }

        /// <summary>
        /// Queues a version request from sender to receivers; the node enums are converted to their
        /// numeric values for the builder.
        /// </summary>
        public void GetInterfaceVersion(Node sender, Node receivers, UInt32 versionType)
        {
            var commandPacket = _getInterfaceVersionCommandDirector.Construct(Convert.ToUInt32(sender), Convert.ToUInt32(receivers), versionType);
            RegisterCommand(ref commandPacket);
        }

        /// <summary>
        /// The notice-value packet from this director is answered in SendCommandPacket by
        /// NotifyValue, not written to the device, when its type has the NoticeValue bit.
        /// </summary>
        public void NotifyValueToOtherNode(Node sender, Node receivers, UInt32 address, UInt32 value)
        {
            var commandPacket = _notifyValueCommandDirector.Construct(Convert.ToUInt32(sender), Convert.ToUInt32(receivers), address, value);
            RegisterCommand(ref commandPacket);
        }

        /// <summary>
        /// Queues a wait command for the given cycle count, which the board carries out in order
        /// with the other queued commands.
        /// </summary>
        public void WaitFpga(UInt32 waitCycle)
        {
            var commandPacket = _waitCommandDirector.Construct(waitCycle);
            RegisterCommand(ref commandPacket);
        }

        /// <summary>
        /// Re-queues the stored per-channel monitoring packets in the dictionary's enumeration
        /// order; an empty table queues nothing.
        /// </summary>
        public void RestoreMainLoopMonitoringSetting()
        {
            for (var i = 0; i < _lastMainLoopMonitoringSettingCommandTable.Count; ++i)
            {
                var commandPacket = _lastMainLoopMonitoringSettingCommandTable.Values.ElementAt(i);
                RegisterCommand(ref commandPacket);
            }
        }

        /// <summary>
        /// Re-queues the stored receiving-state packet; RegisterCommand drops it if IsValid is
        /// false.
        /// </summary>
        public void RestoreMainLoopReceivingState()
        {
            RegisterCommand(ref _lastReceivingStateCommand);
        }

        /// <summary>
        /// Taking the lock delays the change until any FTDI operation in progress on the worker has
        /// ended.
        /// </summary>
        public void StartDataReceive()
        {
            lock (_ftdiLockObject)
            {
                _dataReceiveFlag = true;
            }
        }

        public void SuspendDataReceive()
        {
            lock (_ftdiLockObject)
            {
                _dataReceiveFlag = false;
            }
        }

        public InterfaceType GetInterfaceType()
        {
            return InterfaceType.Usb;
        }

        public List<IMtProxySingleApiHandler> GetBuiltinSingleApiHandlers()
        {
            return _singleApiHandlerList;
        }

        public List<IMtProxyStreamApiHandler> GetBuiltinStreamApiHandlers()
        {
            return _streamApiHandlerList;
        }

        #region IDisposable Support
        /// <summary>
        /// Stops the watcher, sends a main-loop reset if sending is still enabled, closes the
        /// device, cancels the worker and closes the stream queue for writing. Calls after the
        /// first do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // The watcher is null when StartCheckConnectivity was never called.
                    _disconnectionWatcher?.Stop();

                    // The reset is sent before Close, because SendCommandPacket returns without
                    // writing once the device is closed.
                    if (_commandSendFlag)
                    {
                        StopDataCommunicationImmediately();
                    }

                    // Closing the device makes RegisterCommand, SendCommandPacket and
                    // ReceivePackets return without touching the driver.
                    if (_ftdi != null && _ftdi.IsOpen)
                    {
                        _ftdi.Close();
                    }
                    // Both flags are set, matching the exit condition in CommunicationLoop.
                    if (_worker.IsBusy)
                    {
                        _dataLoopCancelled = true;
                        _worker.CancelAsync();
                    }
                    // Closing the write side ends the stream for readers; ProcessMainLoopData
                    // checks only ReadClosed.
                    if (StreamResultQueue != null)
                    {
                        StreamResultQueue.WriteClosed = true;
                    }
                }

                _disposedValue = true;
            }
        }

        /// <summary>
        /// Dispose(true) is the only call; the finalizer does not call it.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
        
        /// <summary>
        /// Filled by every read in ReceivePackets; its length caps how many bytes one read can
        /// request.
        /// </summary>
        private readonly byte[] _rxBuffer;
        
        private readonly FTDI _ftdi;
        private readonly BackgroundWorker _worker;

        private readonly List<IMtProxySingleApiHandler> _singleApiHandlerList;
        private readonly List<IMtProxyStreamApiHandler> _streamApiHandlerList;

        /// <summary>
        /// Pending outgoing packets; subclasses may enqueue directly, bypassing the open and
        /// restart checks in RegisterCommand.
        /// </summary>
        protected readonly ConcurrentQueue<CommandPacket> _transmitWaitQueue;
        /// <summary>
        /// Sent packets that await a response, oldest first; CommunicationLoop sends nothing new
        /// while it is non-empty.
        /// </summary>
        protected readonly Queue<CommandPacket> _responseWaitQueue;

        /// <summary>
        /// Set while packets still carry the previous interrupt id; it makes WaitForRxData yield
        /// with Sleep(0) instead of sleeping 1 ms.
        /// </summary>
        private bool _responseWaitFlag = false;
        private UInt16 _responseWaitCount = 0;

        /// <summary>
        /// Set by StartDataReceive; CommunicationLoop reads packets only while it is true.
        /// </summary>
        private bool _dataReceiveFlag = false;
        /// <summary>
        /// Starts true so queued commands go out as soon as the device is open; cleared on FTDI
        /// failure, restart or immediate stop.
        /// </summary>
        private bool _commandSendFlag = true;

        /// <summary>
        /// Last issued request id; IssueRequestId pre-increments it and ResetFpga sets it back to
        /// 1.
        /// </summary>
        private UInt16 _requestId = 1;
        /// <summary>
        /// Last matched interrupt and main response ids, used to tell still-waiting packets from
        /// mismatches.
        /// </summary>
        private UInt16 _prevInterruptResponseId = 0;
        private UInt16 _prevMainResponseId = 0;
        private static readonly UInt16 MaxResponseWaitCount = 10000;

        private readonly Dictionary<ChFlag, List<Tool2Register>> _chRegisterTable;
        private readonly int MessageBoxAutoClosingTime = 10000;
        
        private bool _dataLoopCancelled = false;
        private bool _fatalError = false;
        private bool _rescueFromWaitingStateFlag = false;
        /// <summary>
        /// While true, each send first waits for 64 KiB of incoming data and WaitTimeMs.
        /// </summary>
        private bool _isCommandWaitNeeded = true;
        /// <summary>
        /// Set once by the disconnection handler and read by IsDisconnected.
        /// </summary>
        private bool _isDisconnected = false;
        /// <summary>
        /// Guards every FTDI call and the receive flag; it is taken again on the same thread by
        /// nested calls, which the re-entrant lock allows.
        /// </summary>
        private readonly object _ftdiLockObject = new object();
        private ManagementEventWatcher _disconnectionWatcher = null;
        private readonly CommandPacketDirector _notifyValueCommandDirector;
        private readonly CommandPacketDirector _waitCommandDirector;

        private readonly CommandPacketDirector _resetFpgaCommandDirector;
        private readonly CommandPacketDirector _resetFpgaMainLoopCommandDirector;
        private readonly CommandPacketDirector _queryFpgaInitCompleteDirector;
        private readonly CommandPacketDirector _getInterfaceVersionCommandDirector;
        protected readonly CommandPacketDirector _resetMatisseDebugIFCommandDirector;
        protected readonly CommandPacketDirector _setMatisseDivisionRatioCommandDirector;
        /// <summary>
        /// One stored packet per channel, replayed by RestoreMainLoopMonitoringSetting.
        /// </summary>
        protected Dictionary<ChFlag, CommandPacket> _lastMainLoopMonitoringSettingCommandTable;
        /// <summary>
        /// Stored receiving-state packet replayed by RestoreMainLoopReceivingState.
        /// </summary>
        protected CommandPacket _lastReceivingStateCommand;

        /// <summary>
        /// True between a matched main-loop response and the next packet that still carries the old
        /// main id while a newer main-loop command is awaited.
        /// </summary>
        private bool _mainLoopStarted = false;
        #region IDisposable Support
        private bool _disposedValue = false;
        #endregion
    }
}
