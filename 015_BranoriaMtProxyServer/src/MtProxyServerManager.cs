using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Branoria.MtProxy.Settings;
using Branoria.RapidScope.FpgaCom;
using Branoria.RapidScope.Plugin;

namespace Branoria.MtProxy.Server
{
	/// <summary>
	/// <see cref="MtProxyServer"/>サーバ管理クラス
	/// </summary>
	public class MtProxyServerManager : IDisposable
	{
		/// <summary>
		/// 通信コマンドサーバ
		/// </summary>
		private MtProxyServer _commandServer;
		private IInterfaceController _interfaceController;

		/// <summary>
		/// 初期化完了時フック関数
		/// </summary>
		public CommunicationInitCompletedEventHandler InitCompleted { get; set; }

		/// <summary>
		/// サーバ稼働中フラグ
		/// </summary>
		public readonly CountdownEvent ServerRunningCondition = new CountdownEvent(1);

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public MtProxyServerManager()
		{
		}

		/// <summary>
		/// 決定しているインターフェースの種別
		/// </summary>
		public InterfaceType InterfaceType { get; private set; }

		/// <summary>
		/// 決定しているデバッグ機能の種別
		/// </summary>
		public DebugAdapterType DebugAdapterType
		{
			// This relies on the two enums sharing numeric values.
			get { return (DebugAdapterType)this.InterfaceType; }
		}

		/// <summary>
		/// 送信ビットレート
		/// </summary>
		public float SendBitRate
		{
			get { return this._commandServer.SendBitRate; }
		}

		/// <summary>
		/// 受信ビットレート
		/// </summary>
		public float ReceiveBitRate
		{
			get { return this._commandServer.ReceiveBitRate; }
		}

		/// <summary>
		/// 接続可能なデバイスのリストを取得する。
		/// </summary>
		/// <returns></returns>
		public string[] GetDeviceList()
		{
			return this._interfaceController.GetDeviceList();
		}

		/// <summary>
		/// 通信を開始する。
		/// </summary>
		/// <remarks>
		/// USB通信ドライバデバイスの接続、
		/// ターゲットリセット、ターゲットリセット完了要求の発行を行う。
		/// </remarks>
		public bool StartCommunication()
		{
			// The order matters: the USB device must be open before the reset, and the reset
			// before the server starts.
			if (this.ConnectToTarget() == false)
			{
				return false;
			}
			Reset();
			this.StartDataReceive();
			return true;
		}

		/// <summary>
		/// ターゲットをリセットする。
		/// </summary>
		public void Reset()
		{
			this._interfaceController.Reset();
			this._interfaceController.QueryInitCompleted();
		}

		/// <summary>
		/// データ受信
		/// </summary>
		public void StartDataReceive()
		{
			// The listening port from the settings, on all interfaces.
			int port = MtProxySettings.Instance.PortNum;

			this._commandServer = new MtProxyServer(new IPEndPoint(IPAddress.Any, port), this._interfaceController);

			// コマンドサーバ起動
			var task = Task.Factory.StartNew(this._commandServer.Run);

			// 受信スレッド開始
			this._interfaceController.StartDataReceive();
			// 疎通確認スレッド開始
			this._interfaceController.StartCheckConnectivity();
		}

		/// <summary>
		/// ターゲット接続完了状態への遷移
		/// </summary>
		/// <returns>接続成功時<see langword="true"/></returns>
		public bool ConnectToTarget()
		{
			this._interfaceController = this.CreateInterfaceController();
			if (this._interfaceController == null)
			{
				return false;
			}

			this.InterfaceType = this._interfaceController.GetInterfaceType();

			// Forwards the controller's event at the time it fires, so InitCompleted may be set or
			// changed after connecting.
			this._interfaceController.InitCompleted += () =>
			{
				if (this.InitCompleted != null)
				{
					this.InitCompleted();
				}
			};

			// Device selection only checks CanConnect; this open can still fail and return false.
			return this._interfaceController.OpenUsbDevice();
		}

		private IInterfaceController CreateInterfaceController()
		{
			// USB無償デバッグ経由による通信IF用. Without its driver library the FPGA board is tried.
			IInterfaceController controller;
			try
			{
				controller = new UsbDebugIfController();
				if (controller.CanConnect() == true)
				{
					return controller;
				}
				controller.Dispose();
			}
			catch (DllNotFoundException)
			{
			}

			// USB評価キット経由による通信IF用.
			controller = new RapidScopeIfController();
			if (controller.CanConnect() == true)
			{
				return controller;
			}
			controller.Dispose();

			return null;
		}

		/// <summary>
		/// マネージリソース解放
		/// </summary>
		public void Dispose()
		{
			if (this._commandServer != null)
			{
				this._commandServer.Dispose();
			}

			if (this._interfaceController != null)
			{
				this._interfaceController.Dispose();
			}
			// Releases waiters on the running flag. Calling Dispose twice would signal an event
			// that is already disposed.
			this.ServerRunningCondition.Signal();
			this.ServerRunningCondition.Dispose();
		}
	}
}
