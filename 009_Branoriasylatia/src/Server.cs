/*
 * Accepts TCP connections on a given endpoint and treats each connection as a single command. The
 * bytes of one read are decoded as UTF-8 and handed to the CommandHandler delegate, and the
 * response batches it produces are written back before the connection is closed. ServerBase holds
 * the endpoint and the shared constants, while TcpMiCommandServer runs the accept loop as long as
 * CommandInterpreter.ContinueInterpret is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;

namespace Branoria.sylatia
{
    abstract class ServerBase
    {
        public readonly IPEndPoint Listen;
        protected const int backlog = 1000;
        protected const int bufferSize = 1000;
        protected const char terminate = '\n';

        public ServerBase(IPEndPoint endpoint)
        {
            Listen = endpoint;
        }

        public abstract void Run();
        protected void setSocketOption(Socket sock)
        {
            sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
        }
    }

    class TcpMiCommandServer : ServerBase
    {
        public TcpMiCommandServer(IPEndPoint endpoint) : base(endpoint)
        {
        }

        public CommandHandler CommandHandler { get; set; }

        /// <summary>
        /// Blocks the calling thread until the accept loop ends.
        /// </summary>
        public override void Run()
        {
            run(Listen).Wait();
        }

        private async Task run(IPEndPoint end)
        {
            TcpListener listener = new TcpListener(end);
            listener.Start(backlog);
            // The flag is read only between accepts, so clearing it stops the loop after the next
            // connection arrives, not at once.
            while (CommandInterpreter.ContinueInterpret)
            {
                var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                // Not awaited, so the loop accepts further clients while earlier ones are still
                // being served.
                handleTcpClient(client);
            }
        }

        private async void handleTcpClient(TcpClient client)
        {
            setSocketOption(client.Client);

            try
            {
                using (var stream = client.GetStream())
                {
                    await handleNetworkStream(stream).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// Makes only one read, so the command is whatever arrived in it, at most bufferSize bytes,
        /// with no framing on the terminator character. A peer that closes without sending yields
        /// an empty command string. Without a handler the connection closes with no reply.
        /// </summary>
        private async Task handleNetworkStream(NetworkStream stream)
        {
            var buffer = new byte[bufferSize];
            var count = 0;
            count = await fill(stream, buffer).ConfigureAwait(false);

            var enc = Encoding.UTF8;
            var cmdStr = enc.GetString(buffer, 0, count);
            if (CommandHandler != null)
            {
                var responseQueue = CommandHandler(cmdStr);
                await outputCommandResponse(stream, responseQueue, enc).ConfigureAwait(false);
            }
            return;
        }
        /// <summary>
        /// Writes each batch from WaitResponse as lines joined by "\n", with nothing written
        /// between batches. It stops after the first batch whose status is not Continue.
        /// </summary>
        protected async Task outputCommandResponse(NetworkStream stream, CommandResponseQueue responseQueue, Encoding enc)
        {
            CommandResponseQueue.ResponseStatus status;
            do
            {
                List<string> list;

                status = responseQueue.WaitResponse(out list);
                var buffer = enc.GetBytes(string.Join("\n", list));

                await stream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);

            } while (status == CommandResponseQueue.ResponseStatus.Continue);
        }

        private async Task<int> fill(NetworkStream stream, byte[] buffer)
        {
            var count = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            if (count == 0)
            {
                return 0;
            }
            return count;
        }
    }
}
