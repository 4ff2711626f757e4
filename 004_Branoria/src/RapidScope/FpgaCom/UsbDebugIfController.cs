/*
 * Adapts the native USB debug-board layer to the interface-controller contract. The constructor
 * copies this controller's vendor and product IDs into the shared FpgaSettings, initializes the
 * native layer and builds the built-in single and stream API handler lists once. CanConnect probes
 * the board without the retry path, StartCheckConnectivity then watches WMI for USB removals, and
 * Reset applies the configured clock speed as a wait parameter. Queue and command operations throw
 * NotSupportedException, and Dispose stops the watcher and destroys the native layer.
 */
using Branoria.MtProxy.Api;
using Branoria.MtProxy.Common;
using Branoria.MtProxy.Settings;
using Branoria.RapidScope.Plugin;
using Branoria.RapidScope.Plugin.Resource;
using Branoria.UiComponents;
using Branoria.Util;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Branoria.RapidScope.FpgaCom
{
    public class UsbDebugIfController : IInterfaceController, IRapidScopePlugin, System.IDisposable
    {
        /// <summary>
        /// Uppercase hex text: the removal handler uppercases the IDs it parses and compares them
        /// with these values through FpgaSettings, so they must stay uppercase to match.
        /// </summary>
        private readonly string _vid = "04B5";
        private readonly string _pid = "0400";
        private List<IMtProxySingleApiHandler> _singleApiHandlerList;
        private List<IMtProxyStreamApiHandler> _streamApiHandlerList;

        /// <summary>
        /// Set when this board's removal is seen; later removal events then return early.
        /// </summary>
        private bool _isDisconnected = false;
        private ManagementEventWatcher _disconnectionWatcher;
        private uint _targetId = 0;
        private static readonly int MessageBoxAutoClosingTime = 10000;

        public CommunicationInitCompletedEventHandler InitCompleted { get; set; }

        public UsbDebugIfController()
        {
            // workaround
            FpgaSettings.Instance.UsbDeviceVid = _vid;
            FpgaSettings.Instance.UsbDevicePid = _pid;

            // Every later native call, including CanConnect's reads and Reset, needs this first;
            // Dispose calls the matching Destroy.
            UsbDebugInterface.Init();

            _singleApiHandlerList = new List<IMtProxySingleApiHandler>();
            _streamApiHandlerList = new List<IMtProxyStreamApiHandler>();
            // Both lists are built here once and handed out by reference from the GetBuiltin
            // methods, so every caller shares them.
            _singleApiHandlerList.AddRange(MtProxyUtil.CreateSingleApiHandlerList(typeof(BuiltinApiHandlerForUsbDebugIf)));
            _streamApiHandlerList.AddRange(MtProxyUtil.CreateStreamApiHandlerList(typeof(BuiltinApiHandlerForUsbDebugIf)));
        }

        public SpecialResultQueue QueryInitCompleted(IArgStream args)
        {
            var queue = new SpecialResultQueue();
            queue.Add(new ResponseData { Sender = Node.MtProxy,
                Receivers = Node.ReactProtoPlugin,
                ParameterId = 0,
            });

            return queue;
        }

        /// <summary>
        /// Each read passes checkError false, so a failing board returns false with no retry or
        /// dialog. Native return codes are ignored and only the values read decide: target ID above
        /// 255, status above 7, board type 0 or above 3, or a firmware type other than 2 all
        /// reject.
        /// </summary>
        public bool CanConnect()
        {
            UsbDebugInterface.ReadTargetId(out _targetId, false);
            if (255 < _targetId)
            {
                return false;
            }

            uint targetStatus;
            UsbDebugInterface.ReadTargetStatus(out targetStatus, false);
            if(7 < targetStatus)
            {
                return false;
            }

            // The length is the enum's Size member, so the index lookups below stay in range while
            // Size stays last.
            uint[] boardInformation = new uint[(int)UsbDebugInterface.BoardInformation.Size];
            UsbDebugInterface.ReadBoardInformation(boardInformation, false);
            uint boardType = boardInformation[(int)UsbDebugInterface.BoardInformation.BoardType];
            uint firmwareType = boardInformation[(int)UsbDebugInterface.BoardInformation.FirmwareType];
            if (boardType == 0 ||  3 < boardType)
            {
                return false;
            }
            if (firmwareType != 2)
            {
                return false;
            }

            return true;
        }

        public void StartCheckConnectivity()
        {
            // WMI checks every 0.1 seconds for removed Win32_USBControllerDevice links; each
            // event's Dependent property holds a device path containing VID_ and PID_.
            var query = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 0.1 WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
            _disconnectionWatcher = new ManagementEventWatcher(query);
            _disconnectionWatcher.EventArrived += (object s, EventArrivedEventArgs e) =>
            {
                if (_isDisconnected)
                {
                    return;
                }

                string instance = ((ManagementBaseObject)e.NewEvent["TargetInstance"])["Dependent"] as string;
                // For a path containing VID_ab12&PID_00cd, the groups yield AB12 and 00CD after
                // uppercasing.
                var regex = new Regex("VID_([0-9A-Fa-f]+).+PID_([0-9A-Fa-f]+)");
                if (regex.IsMatch(instance))
                {
                    var match = regex.Match(instance);
                    var vid = match.Groups[1].Value.ToUpper();
                    var pid = match.Groups[2].Value.ToUpper();
                    if (IsItMe(vid, pid))
                    {
                        // The flag, NeedRestart and the watcher stop come before the dialog and
                        // Application.Exit, so removal events that arrive meanwhile are ignored.
                        _isDisconnected = true;
                        MtProxySettings.Instance.NeedRestart = true;
                        _disconnectionWatcher.Stop();

                        AutoClosingMessageBox.Show("Debug Board Communication Error.\n\nPlease Check Connection To The Debug Board And Restart MtProxy."
                                                  , "MtProxy Error"
                                                  , MessageBoxAutoClosingTime
                                                  , MessageBoxButtons.OK
                                                  , MessageBoxIcon.Error
                                                  , DialogResult.None
                                                  , true
                                                  , true);
                        Application.Exit();
                    }
                }
            };
            _disconnectionWatcher.Start();
        }

        private bool IsItMe(string vid, string pid)
        {
            return (FpgaSettings.Instance.UsbDeviceVid == vid && FpgaSettings.Instance.UsbDevicePid == pid);
        }

        public bool IsDisconnected()
        {
            return _isDisconnected;
        }

        public void RescueFromWaitingState()
        {
            throw new System.NotSupportedException();
        }

        public void ClearCommandQueue()
        {
            throw new System.NotSupportedException();
        }

        public void ClearStreamResultQueue()
        {
            throw new System.NotSupportedException();
        }

        public InterfaceType GetInterfaceType()
        {
            return InterfaceType.UsbDebugIf;
        }

        public List<IMtProxySingleApiHandler> GetBuiltinSingleApiHandlers()
        {
            return _singleApiHandlerList;
        }

        public List<IMtProxyStreamApiHandler> GetBuiltinStreamApiHandlers()
        {
            return _streamApiHandlerList;
        }

        public string[] GetDeviceList()
        {
            return new string[0];
        }

        public void GetInterfaceVersion(Node sender, Node receivers, uint versionType)
        {
            throw new System.NotSupportedException();
        }

        public StreamResultQueue GetStreamResultQueue()
        {
            throw new System.NotSupportedException();
        }

        public void Initialize()
        {
        }

        public void QueryInitCompleted()
        {
        }

        public void RegisterCommand(ref CommandPacket commandPacket)
        {
            throw new System.NotSupportedException();
        }

        public SingleResultQueue RegisterCommandAndGetResultQueue(ref CommandPacket commandPacket)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// The reset goes through the retrying wrapper, which also clears the breakpoint state. A
        /// clock speed of 0 keeps the current wait parameter. Otherwise it is converted and clamped
        /// to at least 1: 1,000,000 converts to 2, but 2,200,000 rounds to 0 and becomes 1.
        /// </summary>
        public void Reset()
        {
            UsbDebugInterface.Reset(true, true);

            uint _UsbDebugWaitParam = (uint)FpgaSettings.Instance.DebugInterfaceClockSpeed;
            if (_UsbDebugWaitParam != 0)
            {
                _UsbDebugWaitParam = UsbDebugInterface.DebugInterfaceClockSpeedToWaitParameter(_UsbDebugWaitParam);
                _UsbDebugWaitParam = System.Math.Max(1u, _UsbDebugWaitParam);
                UsbDebugInterface.SetDebugIfWaitParameter(_UsbDebugWaitParam);
            }
        }

        /// <summary>
        /// Invokes the InitCompleted delegate directly, so it must be assigned before this is
        /// called.
        /// </summary>
        public void StartDataReceive()
        {
            InitCompleted();
        }

        public bool OpenUsbDevice()
        {
            return true;
        }

        public void WaitFpga(uint waitCycle)
        {
            throw new System.NotSupportedException();
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only an explicit Dispose stops the watcher and destroys the native layer; disposedValue
        /// turns repeated calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (_disconnectionWatcher != null)
                    {
                        _disconnectionWatcher.Stop();
                    }

                    UsbDebugInterface.Destroy();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }

}
