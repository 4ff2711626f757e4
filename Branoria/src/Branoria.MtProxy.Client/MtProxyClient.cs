using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Branoria.MtProxy.Common;
using Branoria.RapidScope.Plugin;

namespace Branoria.MtProxy.Client
{
    /// <summary>
    /// TCP client of MtProxy. Every request goes over a connection of its own: the request words
    /// in network byte order, answered by a 4-byte status word and the response frames, after
    /// which MtProxy closes the connection. Requests are sent one after another, in the order they
    /// were called, from a worker thread that raises the response events; the error reports come
    /// over one stream connection that stays open.
    /// </summary>
    public class MtProxyClient : IDataCommunication, IDisposable
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        private readonly BlockingCollection<uint[]> _requestQueue = new BlockingCollection<uint[]>();
        private readonly object _reportLock = new object();
        private TcpClient _errorReportClient;
        private bool _disposed;

        public MtProxyClient(IPAddress address, int portNum)
        {
            Address = address;
            PortNum = portNum;

            var requestThread = new Thread(ProcessRequests);
            requestThread.IsBackground = true;
            requestThread.Start();
        }

        public IPAddress Address { get; set; }
        public int PortNum { get; set; }

        public event ErrorReportReceivedEventHandler ErrorReportReceived;
        public event SingleApiResponseReceivedEventHandler SingleApiResponseReceived;
        public event SpecialApiResponseReceivedEventHandler SpecialApiResponseReceived;
        public event SingleApiCalledEventHandler SingleApiCalled;
        /// <summary>
        /// Raised when the answer to QUERY_INIT_COMPLETE arrives.
        /// </summary>
        public event CommunicationInitCompletedEventHandler InitCompleted;

        /// <summary>
        /// Queues one request: [ApiType, API id, API token, arguments...].
        /// </summary>
        public void CallFunction(uint[] args)
        {
            if (args[0] != (uint)ApiType.SpecialApi)
            {
                SingleApiCalled?.Invoke(args.Select(arg => arg.ToString()).ToList());
            }
            _requestQueue.Add(args);
        }

        /// <summary>
        /// Opens MtProxy's error report stream; each report other than the periodic "no error"
        /// raises ErrorReportReceived. Failing to connect, or losing the stream, is reported as
        /// ConnectionFailed.
        /// </summary>
        public void StartReceivingErrorReport()
        {
            var thread = new Thread(ReceiveErrorReports);
            thread.IsBackground = true;
            thread.Start();
        }

        private void ProcessRequests()
        {
            foreach (var args in _requestQueue.GetConsumingEnumerable())
            {
                bool isSpecialApi = args[0] == (uint)ApiType.SpecialApi;
                byte[] reply;
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(Address, PortNum);
                        var stream = client.GetStream();
                        var request = new byte[args.Length * 4];
                        for (int i = 0; i < args.Length; i++)
                        {
                            NetworkByteOrderBitConverter.UInt32ToByte(args[i], request, i * 4);
                        }
                        stream.Write(request, 0, request.Length);

                        var buffer = new MemoryStream();
                        stream.CopyTo(buffer);
                        reply = buffer.ToArray();
                    }
                }
                catch (Exception e)
                {
                    if (!_disposed)
                    {
                        ReportError(ErrorCode.ConnectionFailed, string.Format("Cannot reach MtProxy at {0}:{1}: {2}", Address, PortNum, e.Message));
                    }
                    continue;
                }

                double receivedTime = _clock.Elapsed.TotalMilliseconds;
                uint status = reply.Length < 4 ? (uint)ErrorCode.ConnectionFailed : NetworkByteOrderBitConverter.ByteToUInt32(reply, 0);
                if (reply.Length <= 4)
                {
                    // A status without frames: a refusal, or an API that answers nothing.
                    if (status != (uint)ErrorCode.NoError)
                    {
                        ReportError((ErrorCode)status, string.Format("MtProxy refused API {0}: {1}", args[1], (ErrorCode)status));
                    }
                    continue;
                }

                for (int offset = 4; offset + ResponseData.Size <= reply.Length; offset += ResponseData.Size)
                {
                    ResponseData responseData = ResponseData.FromByteArray(reply, offset);
                    if (isSpecialApi)
                    {
                        SpecialApiResponseReceived?.Invoke(ref responseData, ref receivedTime);
                        if (!responseData.IsErrorData() && (responseData.ParameterId >> 16) == (uint)BuiltinSpecialApiId.QUERY_INIT_COMPLETE)
                        {
                            InitCompleted?.Invoke();
                        }
                    }
                    else
                    {
                        SingleApiResponseReceived?.Invoke(ref responseData, ref receivedTime);
                    }
                }
            }
        }

        private void ReceiveErrorReports()
        {
            bool connected = false;
            try
            {
                _errorReportClient = new TcpClient();
                _errorReportClient.Connect(Address, PortNum);
                connected = true;
                var stream = _errorReportClient.GetStream();
                var request = new byte[12];
                NetworkByteOrderBitConverter.UInt32ToByte((uint)ApiType.StreamApi, request, 0);
                NetworkByteOrderBitConverter.UInt32ToByte((uint)MtProxyInternalApiId.ExtractErrorReport, request, 4);
                NetworkByteOrderBitConverter.UInt32ToByte(MtProxyConstants.BuiltinApiToken, request, 8);
                stream.Write(request, 0, request.Length);

                var reader = new BinaryReader(stream);
                uint status = NetworkByteOrderBitConverter.ByteToUInt32(reader.ReadBytes(4), 0);
                if (status != (uint)ErrorCode.NoError)
                {
                    ReportError((ErrorCode)status, string.Format("MtProxy refused the error report stream: {0}", (ErrorCode)status));
                    return;
                }
                while (!_disposed)
                {
                    var report = ErrorReportForStreamQueue.Read(reader);
                    if (report.ErrorCode != (uint)ErrorCode.NoError)
                    {
                        ReportError((ErrorCode)report.ErrorCode, report.Message);
                    }
                }
            }
            catch (Exception e)
            {
                // At the end of the process the read is aborted with this thread: no report then.
                if (!_disposed && !Environment.HasShutdownStarted)
                {
                    ReportError(ErrorCode.ConnectionFailed, string.Format("{0} MtProxy at {1}:{2}: {3}",
                        connected ? "Lost the connection to" : "Cannot reach", Address, PortNum, e.Message));
                }
            }
        }

        /// <summary>
        /// Both threads report here; the lock hands the reports to the handlers one at a time, so
        /// a handler that ends the process (Environment.Exit) never runs beside another.
        /// </summary>
        private void ReportError(ErrorCode errorCode, string message)
        {
            lock (_reportLock)
            {
                double receivedTime = _clock.Elapsed.TotalMilliseconds;
                ErrorReportReceived?.Invoke(new ErrorReport((uint)errorCode, message), ref receivedTime);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _requestQueue.CompleteAdding();
            _errorReportClient?.Close();
        }
    }
}
