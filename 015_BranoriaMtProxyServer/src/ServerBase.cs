/*
 * Holds the listening endpoint and shared constants for derived servers, which supply Run;
 * SetSocketOption turns on the TCP-level Debug option for a given socket.
 */
using System.Net;
using System.Net.Sockets;

namespace Branoria.MtProxy.Server
{
    internal abstract class ServerBase
    {
        protected const int backlog = 1000;
        protected const int bufferSize = 1000;
        protected const char terminate = '\n';

        public readonly IPEndPoint Listen;
        public abstract void Run();

        public ServerBase(IPEndPoint endpoint)
        {
            Listen = endpoint;
        }

        protected void SetSocketOption(Socket sock)
        {
            sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
        }
    }
}
