using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Branoria.RapidScope.Plugin;

namespace Branoria.MtProxy.Common
{
    public static class MtProxyUtil
    {
        /// <summary>
        /// Starts this program again with other arguments. Under Mono the running executable is
        /// the runtime, which is given the program first.
        /// </summary>
        public static void StartNewProcess(string arguments)
        {
            var program = Assembly.GetEntryAssembly().Location;
            var executable = Process.GetCurrentProcess().MainModule.FileName;
            if (!string.Equals(Path.GetFullPath(executable), Path.GetFullPath(program), StringComparison.OrdinalIgnoreCase))
            {
                arguments = string.Format("\"{0}\" {1}", program, arguments);
            }
            Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false });
        }

        /// <summary>
        /// One instance of each single API handler class nested in the given class.
        /// </summary>
        public static List<IMtProxySingleApiHandler> CreateSingleApiHandlerList(Type handlerContainer)
        {
            return CreateNestedInstances<IMtProxySingleApiHandler>(handlerContainer);
        }

        /// <summary>
        /// One instance of each stream API handler class nested in the given class.
        /// </summary>
        public static List<IMtProxyStreamApiHandler> CreateStreamApiHandlerList(Type handlerContainer)
        {
            return CreateNestedInstances<IMtProxyStreamApiHandler>(handlerContainer);
        }

        private static List<T> CreateNestedInstances<T>(Type container)
        {
            return container.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                .Where(type => typeof(T).IsAssignableFrom(type) && !type.IsAbstract && !type.IsGenericTypeDefinition)
                .Select(type => (T)Activator.CreateInstance(type, true))
                .ToList();
        }

        /// <summary>
        /// What identifies a plug-in across loads: its assembly's GUID, else its API class.
        /// </summary>
        public static string GetPluginGuid(IMtProxyApi api)
        {
            var type = api.GetType();
            var guid = type.Assembly.GetCustomAttributes(typeof(GuidAttribute), false).OfType<GuidAttribute>().FirstOrDefault();
            return guid != null ? guid.Value : type.FullName + ", " + type.Assembly.GetName().Name;
        }
    }

    public static class PluginLoader
    {
        /// <summary>
        /// Loads a plug-in assembly and returns the initialized API of its provider.
        /// </summary>
        public static IMtProxyApi LoadMtProxyApi(string path)
        {
            var assembly = Assembly.LoadFrom(path);
            var providerType = assembly.GetTypes().FirstOrDefault(type =>
                typeof(IMtProxyApiProvider).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface);
            if (providerType == null)
            {
                throw new MtProxyApiException(string.Format("No API provider in plug-in: {0}", path), ErrorCode.ApiFailed);
            }
            var api = ((IMtProxyApiProvider)Activator.CreateInstance(providerType)).Load();
            api.Initialize();
            return api;
        }
    }

    /// <summary>
    /// Bits per second transferred over the last second.
    /// </summary>
    public class BitRateCounter
    {
        private static readonly TimeSpan Window = TimeSpan.FromSeconds(1);
        private readonly Queue<KeyValuePair<DateTime, int>> _counts = new Queue<KeyValuePair<DateTime, int>>();

        public void AddCount(int bytes)
        {
            lock (_counts)
            {
                _counts.Enqueue(new KeyValuePair<DateTime, int>(DateTime.UtcNow, bytes));
                Expire();
            }
        }

        public float GetBitRate()
        {
            lock (_counts)
            {
                Expire();
                return _counts.Sum(count => (float)count.Value) * 8 / (float)Window.TotalSeconds;
            }
        }

        private void Expire()
        {
            var limit = DateTime.UtcNow - Window;
            while (_counts.Count != 0 && _counts.Peek().Key < limit)
            {
                _counts.Dequeue();
            }
        }
    }
}
