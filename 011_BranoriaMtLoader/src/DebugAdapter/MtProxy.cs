/*
 * Implements the debug adapter by sending each operation as a request through an MtProxy client to
 * a proxy server. Responses arrive on event callbacks and are sorted into per-id blocking queues
 * by the API id in the upper 16 bits of their parameter id. The Wait methods take from those
 * queues with a timeout. The constructor runs the whole handshake, so Settings.Current must
 * already be parsed. It connects, refuses to start if a debugger is listening, registers and
 * stores an API token, then queries the interface type into Settings.Current and prepares that
 * interface. Dispose undoes the registration and closes the client.
 */
using Branoria.MtProxy.Api;
using Branoria.MtProxy.Client;
using Branoria.MtProxy.Common;
using Branoria.MtLoader.Application;
using Branoria.RapidScope.Plugin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Branoria.MtLoader.DebugAdapter
{
    class MtProxy : IDebugAdapter
    {
        MtProxyClient _client;
        BuiltinApiAccessor _builtinApiAccessor;
        DownloaderApiAccessor _downloaderApiAccessor;
        /// <summary>
        /// Each response family keeps one queue per API id. The entry is created lazily under
        /// lock(_client) by whichever of the handler or the waiter touches an id first, so both
        /// share one queue.
        /// </summary>
        Dictionary<BuiltinSingleApiId, BlockingCollection<ResponseData>> _singleResponseTable;
        Dictionary<DownloaderApiId, BlockingCollection<ResponseData>> _mtloaderResponseTable;
        Dictionary<BuiltinSpecialApiId, BlockingCollection<ResponseData>> _specialResponseTable;

        public MtProxy()
        {
            _singleResponseTable = new Dictionary<BuiltinSingleApiId, BlockingCollection<ResponseData>>();
            _mtloaderResponseTable = new Dictionary<DownloaderApiId, BlockingCollection<ResponseData>>();
            _specialResponseTable = new Dictionary<BuiltinSpecialApiId, BlockingCollection<ResponseData>>();

            int mtProxyPort = Settings.Current.MtProxyPort;

            IPAddress serverAddress;
            try
            {
                // Takes the first IPv4 address the name resolves to. When there is none, First
                // throws, and the error is rethrown with the configured address appended to its
                // message.
                serverAddress = Dns.GetHostAddresses(Settings.Current.MtProxyAddress).First(addr => addr.AddressFamily == AddressFamily.InterNetwork);
                _client = new MtProxyClient(serverAddress, mtProxyPort);
            }
            catch (Exception ex)
            {
                throw new Exception(String.Concat(ex.Message, ": ", Settings.Current.MtProxyAddress), ex);
            }

            // Stops construction when anything listens on the default debugger port 11111.
            if (DebugSessionChecker.IsDebugSessionStarted())
            {
                throw new Exception("Debugger is running. Stop debugger before running mtloader.");
            }

            // Handlers are attached before any request is sent, so early responses get queued
            // rather than missed.
            _client.ErrorReportReceived += OnErrorReportReceived;
            _client.StartReceivingErrorReport();

            _builtinApiAccessor = new BuiltinApiAccessor();
            _builtinApiAccessor.SetDataCom(_client);

            _downloaderApiAccessor = new DownloaderApiAccessor();
            _downloaderApiAccessor.SetDataCom(_client);
            _downloaderApiAccessor.SingleApiResponseReceived += OnSingleApiResponseReceived;
            _downloaderApiAccessor.SpecialApiResponseReceived += OnSpecialApiResponseReceived;

            // The returned value is the id of the special-API queue to wait on. Data2 of that
            // response is handed to SetApiToken.
            var requestSourceId = _downloaderApiAccessor.RegisterApiPlugin(Node.Debugger, Node.Debugger);
            ResponseData specialApiResponse = WaitForSpecialApiResponse(requestSourceId, 5000);
            ThrowIfErrorResponse(specialApiResponse);
            _downloaderApiAccessor.SetApiToken((uint)(specialApiResponse.Data2));

            _downloaderApiAccessor.GetInterfaceType(Node.Debugger, Node.Debugger);
            specialApiResponse = WaitForSpecialApiResponse(BuiltinSpecialApiId.GetDebugIfType, 5000);
            ThrowIfErrorResponse(specialApiResponse);
            // Stored in the shared settings because Settings.InvertMask, SetDebugClock and Dispose
            // all branch on it.
            Settings.Current.InterfaceType = (InterfaceType)specialApiResponse.Data;
            if (Settings.Current.InterfaceType == InterfaceType.PpAdapter)
            {
                // For the PpAdapter, the SuspendRapidScope call is followed by a 300 ms pause
                // before the read-memory timeout is set and its response checked.
                _builtinApiAccessor.SuspendRapidScope(Node.Debugger, Node.Debugger);
                Thread.Sleep(300);
                _downloaderApiAccessor.SetReadMemoryTimeout(Node.Debugger, Node.Debugger, 25000000);
                specialApiResponse = WaitForMtloaderApiResponse(DownloaderApiId.SetReadMemoryTimeout, 5000);
                ThrowIfErrorResponse(specialApiResponse);
            }
            else if (Settings.Current.InterfaceType == InterfaceType.DpInterface)
            {
                _builtinApiAccessor.ReadBoardInformation(Node.Debugger, Node.Debugger);
                specialApiResponse = WaitForSingleApiResponse(BuiltinSingleApiId.ReadBoardInformation_Response, 5000);
                ThrowIfErrorResponse(specialApiResponse);
                // Board information is checked against the minimum supported firmware version.
                CheckMatiseyeAdapterFirmwareVersion(specialApiResponse.Data);
            }
        }

        public void Dispose()
        {
            // Mirrors the constructor: it resumes only for the PpAdapter, then unregisters and
            // waits up to 5 s for the Unregister response, whose content is ignored.
            if (Settings.Current.InterfaceType == InterfaceType.PpAdapter)
            {
                _builtinApiAccessor.ResumeRapidScope(Node.Debugger, Node.Debugger);
            }

            _downloaderApiAccessor.UnregisterApiPlugin(Node.Debugger, Node.Debugger);
            WaitForSpecialApiResponse(BuiltinSpecialApiId.Unregister, 5000);

            _client.Dispose();
        }

        public void OnErrorReportReceived(ErrorReport errorReport, ref double receivedTime)
        {
            // A lost connection prints the error and ends the whole process with exit code 1; any
            // other error report is ignored here.
            if (errorReport.ErrorCode == (uint)ErrorCode.ConnectionFailed)
            {
                Console.WriteLine($"{(ErrorCode)errorReport.ErrorCode}: {errorReport.Message}");
                Environment.Exit(1);
            }
        }

        public void OnSingleApiResponseReceived(ref ResponseData responseData, ref double receivedTime)
        {
            // Only responses addressed to the Debugger node are queued; others are dropped.
            if ((responseData.Receivers & Node.Debugger) != 0)
            {
                // Ids below 1000 are downloader APIs and all others are builtin single APIs. For
                // example, ParameterId 0x00050003 shifts to 5 and lands in the downloader queue
                // for id 5.
                uint apiId = (uint)responseData.ParameterId >> 16;
                if (apiId < 1000)
                {
                    var id = (DownloaderApiId)apiId;
                    // The lock covers only creating the queue; Add relies on BlockingCollection
                    // being thread-safe.
                    lock (_client)
                    {
                        if (!_mtloaderResponseTable.ContainsKey(id))
                            _mtloaderResponseTable[id] = new BlockingCollection<ResponseData>();
                    }

                    _mtloaderResponseTable[id].Add(responseData);
                    return;
                }

                var mtproxyApiId = (BuiltinSingleApiId)apiId;
                lock (_client)
                {
                    if (!_singleResponseTable.ContainsKey(mtproxyApiId))
                        _singleResponseTable[mtproxyApiId] = new BlockingCollection<ResponseData>();
                }
                _singleResponseTable[mtproxyApiId].Add(responseData);
            }
        }

        public void OnSpecialApiResponseReceived(ref ResponseData responseData, ref double receivedTime)
        {
            if ((responseData.Receivers & Node.Debugger) != 0)
            {
                // Special responses are keyed the same way, by the upper 16 bits of ParameterId.
                var specialApiId = (BuiltinSpecialApiId)((uint)responseData.ParameterId >> 16);
                lock (_client)
                {
                    if (!_specialResponseTable.ContainsKey(specialApiId))
                        _specialResponseTable[specialApiId] = new BlockingCollection<ResponseData>();
                }
                _specialResponseTable[specialApiId].Add(responseData);
            }
        }

        /// <summary>
        /// Blocks for up to the timeout for the oldest queued response of this id, and on timeout
        /// returns a value with ErrorCode RequestTimeout. The queues are FIFO, so a response that
        /// arrives after an earlier wait timed out is returned to the next wait on the same id.
        /// </summary>
        public ResponseData WaitForMtloaderApiResponse(DownloaderApiId apiId, int millisecondsTimeout = 5000)
        {
            lock (_client)
            {
                if (!_mtloaderResponseTable.ContainsKey(apiId))
                    _mtloaderResponseTable[apiId] = new BlockingCollection<ResponseData>();
            }

            var responseData = new ResponseData();
            if (!_mtloaderResponseTable[apiId].TryTake(out responseData, millisecondsTimeout))
            {
                responseData.ErrorCode = (uint)ErrorCode.RequestTimeout;
            }

            return responseData;
        }

        /// <summary>
        /// Works like WaitForMtloaderApiResponse, for builtin single-API responses.
        /// </summary>
        public ResponseData WaitForSingleApiResponse(BuiltinSingleApiId apiId, int millisecondsTimeout = 5000)
        {
            lock (_client)
            {
                if (!_singleResponseTable.ContainsKey(apiId))
                    _singleResponseTable[apiId] = new BlockingCollection<ResponseData>();
            }

            var responseData = new ResponseData();
            if (!_singleResponseTable[apiId].TryTake(out responseData, millisecondsTimeout))
            {
                responseData.ErrorCode = (uint)ErrorCode.RequestTimeout;
            }

            return responseData;
        }

        /// <summary>
        /// Works the same way for special-API responses, including those of the register and
        /// unregister handshakes.
        /// </summary>
        public ResponseData WaitForSpecialApiResponse(BuiltinSpecialApiId apiId, int millisecondsTimeout = 5000)
        {
            lock (_client)
            {
                if (!_specialResponseTable.ContainsKey(apiId))
                    _specialResponseTable[apiId] = new BlockingCollection<ResponseData>();
            }

            var responseData = new ResponseData();
            if (!_specialResponseTable[apiId].TryTake(out responseData, millisecondsTimeout))
            {
                responseData.ErrorCode = (uint)ErrorCode.RequestTimeout;
            }

            return responseData;
        }

        public bool HostRead(DebugIfCommand command, out int data)
        {
            // The only request in this adapter that names Node.Application as its first node. The
            // response isn't error-checked, and the method returns true whatever arrives, a
            // timeout included.
            _downloaderApiAccessor.ReadControlCommand(Node.Application, Node.Debugger, (uint)command);
            data = (int)WaitForMtloaderApiResponse(DownloaderApiId.ReadControlCommand).Data;
            return true;
        }

        public bool HostWrite(DebugIfCommand command, int data)
        {
            // Sent without waiting for a response, so write failures aren't reported here.
            _downloaderApiAccessor.WriteControlCommand(Node.Debugger, Node.Debugger, (uint)command, (uint)data);
            return true;
        }

        public bool Open()
        {
            _downloaderApiAccessor.Open(Node.Debugger, Node.Debugger);
            var response = WaitForMtloaderApiResponse(DownloaderApiId.Open, 5000);
            bool result = false;
            // Succeeds only for a non-error response with nonzero Data.
            if (!response.IsErrorData() && response.Data != 0)
            {
                result = true;
            }
            return result;
        }

        public bool Sequence(int repeat, SequenceList sequences, byte[] writeBuffer, byte[] readBuffer)
        {
            bool result = true;
            // A repeat count of 0 sends nothing and reports success.
            if (repeat == 0)
                return true;

            // The order is fixed: upload the sequence, then any write data, then start the run
            // with the repeat count, and only then fetch the read buffer. Errors surface as
            // IOException, so result is still true whenever the method returns.
            _downloaderApiAccessor.WriteSequence(Node.Debugger, Node.Debugger, sequences.Buffer, 0, 0, sequences.Size);
            var response = WaitForMtloaderApiResponse(DownloaderApiId.WriteSequence, 5000);
            ThrowIfErrorResponse(response);

            if (writeBuffer?.Length > 0 && result)
            {
                _downloaderApiAccessor.WriteBuffer(Node.Debugger, Node.Debugger, writeBuffer, 0, 0, writeBuffer.Length);
                response = WaitForMtloaderApiResponse(DownloaderApiId.WriteBuffer, 5000);
                ThrowIfErrorResponse(response);
            }

            if (result)
            {
                _downloaderApiAccessor.StartSequence(Node.Debugger, Node.Debugger, repeat);
                response = WaitForMtloaderApiResponse(DownloaderApiId.StartSequence, 5000);
                ThrowIfErrorResponse(response);
            }

            if (readBuffer?.Length > 0 && result)
            {
                int readBufferLength = readBuffer.Length;
                _downloaderApiAccessor.ReadBuffer(Node.Debugger, Node.Debugger, 0, readBufferLength);
                // Each ReadBuffer response carries 16 bytes, so the count rounds up; 20 bytes
                // gives (20 - 1) / 16 + 1 = 2 responses.
                int loop = (readBufferLength - 1) / 16 + 1;
                for (int i = 0; i < loop && result; i++)
                {
                    response = WaitForMtloaderApiResponse(DownloaderApiId.ReadBuffer, 5000);
                    ThrowIfErrorResponse(response);
                    int offset = i * 16;
                    // Data fills bytes 0..7 of each block, lowest byte first, and Data2 fills
                    // bytes 8..15. The length checks stop at the buffer end, so for 20 bytes the
                    // second response fills offsets 16..19 from the low four bytes of Data and
                    // ignores Data2.
                    for (int j = 0; (j < sizeof(UInt64)) && (j + offset < readBufferLength); j++)
                    {
                        readBuffer[j + offset] = (byte)(response.Data >> (8 * j));
                    }
                    for (int k = sizeof(UInt64); (k < (sizeof(UInt64) * 2)) && (k + offset < readBufferLength); k++)
                    {
                        readBuffer[k + offset] = (byte)(response.Data2 >> (8 * (k - sizeof(UInt64))));
                    }

                }
            }

            return result;
        }

        public void SetDebugClock(uint clock)
        {
            // The clock request isn't awaited. For the PpAdapter, the suspend call and 300 ms
            // pause are repeated after it.
            _builtinApiAccessor.SetDebugIfClock(Node.Debugger, Node.Debugger, clock);
            if (Settings.Current.InterfaceType == InterfaceType.PpAdapter)
            {
                _builtinApiAccessor.SuspendRapidScope(Node.Debugger, Node.Debugger);
                Thread.Sleep(300);
            }
        }

        void ThrowIfErrorResponse(ResponseData response)
        {
            // Throws only when the response is flagged as error data and carries a nonzero code;
            // the code's ErrorCode name becomes the message.
            if (response.IsErrorData() && response.ErrorCode != 0)
            {
                throw new IOException("MtProxy: " + (ErrorCode)response.ErrorCode);
            }
        }

        /// <summary>
        /// Raw buffer transfer and programmer control aren't available through this adapter: this
        /// method, ReadBuffer and ProgrammerControl all throw NotSupportedException.
        /// </summary>
        public bool WriteBuffer(byte[] buffer, int offset, int size)
        {
            throw new NotSupportedException();
        }

        public bool ReadBuffer(byte[] buffer)
        {
            throw new NotSupportedException();
        }

        public int ProgrammerControl(ProgrammerControlCode conrolCode, int address)
        {
            throw new NotSupportedException();
        }

        private void CheckMatiseyeAdapterFirmwareVersion(UInt64 data)
        {
            int minSupportedMatiseyeVersion = 8;
            // The version sits in bits 16..23 of the board information. For example, Data
            // 0x00070000 gives 7, which is below the minimum of 8 and throws.
            ushort version = (ushort)((data & 0x00FF0000) >> 16);
            if (version < minSupportedMatiseyeVersion)
            {
                throw new ApplicationException($"The firmware version of your debug adapter is old and no longer supported by mtloader. Please update the firmware to the latest version.\nYour firmware version: {version}");
            }
        }
    }
}
