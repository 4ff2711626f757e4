/*
 * Starts the checker window in one of two modes chosen on the command line: a console mode that
 * makes one built-in API call through the form and prints the response, or the normal GUI.
 * ParseArgs runs first and fills the static fields. Main then builds the form with the parsed
 * proxy address and port, and uses the remaining flags to pick the mode.
 */
using System;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Branoria.RapidScope;
using Branoria.MtProxy.Common;
using Mono.Options;

namespace Branoria.RapidScope.Lsi
{
    static class Program
    {
        // Single API 実行か
        static bool _singleApiMode = false;

        // LSIコンソール表示フラグ
        static bool _showLog = false;

        // Debugコンソールのサーバアドレス
        static IPAddress _mtProxyAddress = IPAddress.Loopback;

        // Debugコンソールのサーバポート
        static Int32 _mtProxyPort = 22222;

        /// <summary>
        /// Filled by splitting the single-api value on commas: the first element is the API id and
        /// the rest are its arguments.
        /// </summary>
        static string[] _singleApiArgs = null;

        /// <summary>
        /// Detaches the process from its console window when the log isn't shown.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool FreeConsole();

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Its boolean result is ignored, so after a parse error Main still runs. Fields set
            // before the failing option keep their values, and the rest stay at their defaults.
            ParseArgs(args);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The form is created before the mode is chosen, so both modes use the same proxy
            // address and port.
            var lsiWindow = new MtCheckerForm(_mtProxyAddress, _mtProxyPort);

            // MtProxy Single Api 呼出しコマンド
            if (_singleApiMode == true)
            {
                var apiId = "";

                // At least an id and two arguments are required; with fewer, the program exits
                // without any message.
                if (_singleApiArgs.Count() < 3)
                {
                    return;
                }

                apiId = _singleApiArgs[0];

                // For example, "Foo,a,b" gives the id "Foo" and the arguments ["a","b"].
                var setArgs = _singleApiArgs.Skip(1).ToArray();

                // Enum.TryParse is case-sensitive and also accepts numeric strings, so "0" maps to
                // the enum member with value 0.
                if (Enum.TryParse(apiId, out BuiltinSingleApiId type))
                {
                    Console.WriteLine("Call Api -> " + apiId);

                    var response = lsiWindow.CallBuiltinSingleApi(type, setArgs);
                    if (response != null)
                    {
                        Console.Out.WriteLine("Response -> " + response);
                    }
                }
                else
                {
                    Console.Error.WriteLine("Error. Invalid ApiId specified: " + apiId);
                }
            }
            else // GUIモード
            {
                if (_showLog == true)  // LSIコンソール表示
                {
                    lsiWindow.ShowLog = true;
                }
                else   // LSIコンソール非表示
                {
                    //コンソールを非表示とする
                    FreeConsole();
                }

                Application.Run(lsiWindow);
            }
        }

        /// <summary>
        /// アプリケーションパラメータ Parse & Set
        /// </summary>
        private static bool ParseArgs(string[] args)
        {
            OptionSet oSet = new OptionSet();

            try
            {
                // Build option set
                oSet
                .Add("single-api=", "Call MtProxy Single Api command in cui mode", v =>
                {
                    _singleApiMode = true;
                    _singleApiArgs = v.Split(',');
                })
                .Add("show-log", "Show log information of MtProxy Single Api in cui terminal", v =>
                {
                    _showLog = true;
                })
                 .Add("mtproxy-address=", "Debug proxy server ip address", v =>
                 {
                     // アドレスを設定する
                     if (!String.IsNullOrEmpty(v))
                     {
                         _mtProxyAddress = GetHostAddress(v);
                     }
                 })
                .Add("mtproxy-port=", "Debug proxy server port number", v =>
                {
                    // ポートを設定する
                    if (!String.IsNullOrEmpty(v))
                    {
                        _mtProxyPort = Convert.ToInt32(v);
                    }
                });

                // Parse returns a list of arguments it did not recognize, and that list is
                // discarded here.
                oSet.Parse(args);
            }
            catch (Exception e)
            {
                // Errors from the handlers land here, such as a bad port format, an overflowing
                // port, or a failed host lookup. The message is printed, followed by the option
                // list.
                Console.WriteLine(e.Message);
                Usage(oSet);
                return false;
            }

            return true;
        }

        /// <summary>
        /// IPアドレス取得
        /// </summary>
        private static IPAddress GetHostAddress(string hostNameOrAddress)
        {
            try
            {
                var ipHost = Dns.GetHostAddresses(hostNameOrAddress);
                // First throws when the host resolves only to non-IPv4 addresses; the catch below
                // rethrows it with the host name appended.
                var ipv4Addr = ipHost.First(addr => addr.AddressFamily == AddressFamily.InterNetwork);
                return ipv4Addr;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message + ": " + hostNameOrAddress, e);
            }
        }

        /// <summary>
        /// 使用方法表示
        /// </summary>
        private static void Usage(OptionSet oSet)
        {
            oSet.WriteOptionDescriptions(Console.Out);
        }
    }
}
