namespace RaldeNo
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    /// <summary>
    /// Client of the debugger's (sylatia's) debug port on this machine. Each call opens one
    /// connection, sends one MI command and reads the answer until the debugger closes the
    /// connection. A port where nobody listens, or an answer that does not come within the
    /// time-out, throws SocketException.
    /// </summary>
    public static class CommandTransceiver
    {
        /// <summary>
        /// Time-out [ms] of one command at the debugger's default debug interface clock and above.
        /// </summary>
        private const int DefaultTimeout = 1000;

        /// <summary>
        /// The debugger's default debug interface clock [Hz].
        /// </summary>
        private static readonly uint DefaultDebugIfClock = 1000000;

        /// <summary>
        /// The result record: an optional token, "^done" or "^error", then its results.
        /// </summary>
        private static readonly Regex ResultRegex = new Regex(@"^\d*\^(done|error)(?:,(.*))?$", RegexOptions.Multiline);

        private static readonly Regex ContentsRegex = new Regex(@"contents=""([0-9a-fA-F]*)""");
        private static readonly Regex ClockRegex = new Regex(@"clock-speed=""(\d+)""");
        private static readonly Regex NameRegex = new Regex(@"name=""([^""]+)""");
        private static readonly Regex AddressValueRegex = new Regex(@"value=""0x([0-9a-fA-F]+)""");

        /// <summary>
        /// Time-out [ms] for one command: the default, longer in proportion when the debug
        /// interface runs slower than 1 MHz. The simulator reports a clock of 0 and gets the
        /// default.
        /// </summary>
        public static int GetTimeoutValue(int port)
        {
            string results;
            uint clock = 0;
            if (Transceive(port, "-environment-get-debugif-clock", DefaultTimeout, out results))
            {
                Match m = ClockRegex.Match(results);
                if (m.Success)
                {
                    clock = Convert.ToUInt32(m.Groups[1].Value);
                }
            }

            if (clock == 0 || DefaultDebugIfClock <= clock)
            {
                return DefaultTimeout;
            }

            return (int)(DefaultTimeout * (long)DefaultDebugIfClock / clock);
        }

        /// <summary>
        /// Reads count bytes from address, one value per byte. An error answer (for example
        /// memory that cannot be read) gives an empty array.
        /// </summary>
        public static ushort[] GetMemory(int port, uint address, ushort count, int timeoutMs)
        {
            string results;
            if (!Transceive(port, $"-data-read-memory-bytes 0x{address:x} {count}", timeoutMs, out results))
            {
                return new ushort[0];
            }

            Match m = ContentsRegex.Match(results);
            if (!m.Success)
            {
                return new ushort[0];
            }

            string contents = m.Groups[1].Value;
            var values = new ushort[contents.Length / 2];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = Convert.ToUInt16(contents.Substring(i * 2, 2), 16);
            }

            return values;
        }

        public static Task<ushort[]> GetMemoryAsync(int port, uint address, ushort count, int timeoutMs)
        {
            return Task.Run(() => GetMemory(port, address, count, timeoutMs));
        }

        /// <summary>
        /// Writes one byte. The debugger does not report whether the write took effect; callers
        /// read the byte back.
        /// </summary>
        public static void SetMemory(int port, uint address, byte value, int timeoutMs = DefaultTimeout)
        {
            string results;
            Transceive(port, $"-data-write-memory 0x{address:x} 1 0x{value:x2}", timeoutMs, out results);
        }

        /// <summary>
        /// Asks the debugger to skip its next continue (the IDE's own continue after a memory
        /// edit). The debugger accepts it only while the target is stopped.
        /// </summary>
        public static bool InvalidateNextContinue(int port)
        {
            string results;
            return Transceive(port, "-exec-invalidate-next-continue", DefaultTimeout, out results);
        }

        /// <summary>
        /// The address of a variable in the current frame (or a global one), or -1 when the
        /// debugger does not know it or the target is not stopped.
        /// </summary>
        public static int GetVariableAddress(int port, string name)
        {
            string results;
            if (!Transceive(port, $"-var-create - * &{name}", DefaultTimeout, out results))
            {
                return -1;
            }

            // The variable object was made only to ask for the address.
            Match varName = NameRegex.Match(results);
            if (varName.Success)
            {
                string deleteResults;
                Transceive(port, $"-var-delete {varName.Groups[1].Value}", DefaultTimeout, out deleteResults);
            }

            Match m = AddressValueRegex.Match(results);
            if (!m.Success)
            {
                return -1;
            }

            return Convert.ToInt32(m.Groups[1].Value, 16);
        }

        /// <summary>
        /// Sends one command and returns true for a "^done" answer. results holds what follows
        /// "^done," or "^error,"; an answer without a result record counts as an error.
        /// </summary>
        private static bool Transceive(int port, string command, int timeoutMs, out string results)
        {
            string answer;
            using (var client = new TcpClient())
            {
                client.SendTimeout = timeoutMs;
                client.ReceiveTimeout = timeoutMs;
                client.Connect(IPAddress.Loopback, port);
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte[] request = Encoding.UTF8.GetBytes(command);
                    stream.Write(request, 0, request.Length);

                    var received = new MemoryStream();
                    var buffer = new byte[4096];
                    int count;
                    while (0 < (count = stream.Read(buffer, 0, buffer.Length)))
                    {
                        received.Write(buffer, 0, count);
                    }

                    answer = Encoding.UTF8.GetString(received.ToArray());
                }
                catch (IOException ex) when (ex.InnerException is SocketException)
                {
                    throw (SocketException)ex.InnerException;
                }
            }

            Match m = ResultRegex.Match(answer.Replace("\r", ""));
            results = m.Success ? m.Groups[2].Value : "";
            return m.Success && m.Groups[1].Value == "done";
        }
    }
}
