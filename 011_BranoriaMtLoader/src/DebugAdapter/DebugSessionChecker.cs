/*
 * Reports whether a debugger session is running by checking whether any local TCP listener uses
 * the given port, 11111 by default. It queries the system's active listeners on every call and
 * compares port numbers only, whatever the bound address.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Branoria.MtLoader.DebugAdapter
{
    class DebugSessionChecker
    {
        public const int DefaultDebuggerPort = 11111;

        public static bool IsDebugSessionStarted(int debuggerPort = DefaultDebuggerPort)
        {
            return EnumerateActiveTcpServerPorts().Contains(debuggerPort);
        }

        private static IEnumerable<int> EnumerateActiveTcpServerPorts()
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            var activeTcpListeners = properties.GetActiveTcpListeners();
            return activeTcpListeners.Select(x => x.Port);
        }
    }
}
