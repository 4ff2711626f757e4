/*
 * A TCP server accepts connections and reads one request from each. It dispatches the request by
 * its leading API type to an API invoker built over the interface controller, and answers with a
 * 4-byte status code followed by serialized results. Run blocks on an accept loop and starts a
 * handler per client without waiting for it, so connections are served concurrently. Every read
 * and write goes through helpers that feed the receive and send bit-rate counters read by the
 * public properties. Dispose clears IsRunning and stops the listener, which ends the accept loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using Branoria.MtProxy.Common;
using Branoria.MtProxy.Error;
using Branoria.MtProxy.Settings;
using Branoria.RapidScope.Plugin;
using Branoria.Util;

namespace Branoria.MtProxy.Server
{
	/// <summary>
	/// MtProxy側TCPサーバクラス
	/// </summary>
	internal class MtProxyServer : ServerBase, IDisposable
	{
		/// <summary>
		/// マネージリソース破棄フラグ
		/// </summary>
		private bool disposedValue;
		/// <summary>
		/// Fed only by WriteStreamAsync, so it counts every byte this server writes.
		/// </summary>
		private readonly BitRateCounter _sendBitRateCounter = new BitRateCounter();
		/// <summary>
		/// Fed by Fill and FillWithTimeout with the byte count of each read.
		/// </summary>
		private readonly BitRateCounter _receiveBitRateCounter = new BitRateCounter();
		/// <summary>
		/// Kept so Dispose can stop the listener while Run is waiting in an accept.
		/// </summary>
		private TcpListener _listener;

		/// <summary>
		/// Shared by AcceptSingleApiRequest and AcceptSpecialApiRequest across all connections,
		/// whereas HandleNetworkStream and AcceptStreamApiRequest allocate their own 4-byte array
		/// per call.
		/// </summary>
		private byte[] _statusCodeBuffer = new byte[4];

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="endpoint">待受けポート情報</param>
		/// <param name="interfaceController">インターフェースコントローラ</param>
		public MtProxyServer(IPEndPoint endpoint, IInterfaceController interfaceController)
			: base(endpoint)
		{
			this.ApiInvoker = new MtProxyApiInvoker(interfaceController);
		}

		/// <summary>
		/// API呼出クラスプロパティ
		/// </summary>
		public MtProxyApiInvoker ApiInvoker { get; set; }
		/// <summary>
		/// サーバ稼働中かどうか。
		/// </summary>
		public bool IsRunning { get; private set; }
		/// <summary>
		/// 送信ビットレート
		/// </summary>
		public float SendBitRate
		{
			get { return this._sendBitRateCounter.GetBitRate(); }
		}
		/// <summary>
		/// 受信ビットレート
		/// </summary>
		public float ReceiveBitRate
		{
			get { return this._receiveBitRateCounter.GetBitRate(); }
		}

		/// <summary>
		/// サーバ起動
		/// </summary>
		public override void Run()
		{
			this.IsRunning = true;
			// Blocks the calling thread until the accept loop ends, passing the endpoint held by
			// the base class.
			this.Run(this.Listen).Wait();
		}

		private async Task Run(IPEndPoint end)
		{
			TcpListener listener = new TcpListener(end);
			this._listener = listener;
			// Allows up to 1000 pending connections in the backlog.
			listener.Start(1000);
			while (this.IsRunning)
			{
				try
				{
					// When Dispose stops the listener, this accept throws, the empty catch
					// swallows it, and the loop exits because IsRunning is already false.
					TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
					// Not awaited, so the loop goes straight back to accepting the next client.
					HandleTcpClient(client);
				}
				catch (Exception)
				{
				}
			}
			listener.Stop();
			listener.Server.Close();
		}

		/// <summary>
		/// Each connection carries exactly one request; after it is handled, the socket is shut
		/// down in both directions and closed.
		/// </summary>
		private async void HandleTcpClient(TcpClient client)
		{
			Logger.Info("Tcp connection start");
			SetSocketOption(client.Client);
			try
			{
				using (var stream = client.GetStream())
				{
					// API実行単位
					await HandleNetworkStream(client, stream).ConfigureAwait(false);

					// TCP切断
					client.Client.Shutdown(SocketShutdown.Both);
				}
			}
			catch (Exception e)
			{
				// 通信エラー
				Console.WriteLine(e.ToString());
			}
			finally
			{
				// Runs even when handling throws, so the socket is always released.
				client.Client.Close();
				client.Close();
				Logger.Info("Tcp connection end");
			}
		}

		private async Task HandleNetworkStream(TcpClient client, NetworkStream networkStream)
		{
			Socket clientSocket = client.Client;

			var remoteEndpoint = clientSocket.RemoteEndPoint as System.Net.IPEndPoint;
			// The allow list is matched on the remote IP address only, not on the port.
			bool accessAllowed = MtProxySettings.Instance.AccessAllowList.Contains(remoteEndpoint.Address);

			byte[] buffer = new byte[1000];
			int totalStreamSize = 0;
			// The first read takes at most 1000 bytes. Fill returns 0 on a read error as well as
			// on a closed connection, so both cases end the request silently.
			var length = await Fill(networkStream, buffer).ConfigureAwait(false);
			if (length == 0)
			{
				return;
			}
			else if (length < 1000 || accessAllowed == false)
			{
				// 許可されていないホストからの要求は先頭ブロックのみ読み込む
				totalStreamSize = length;
			}
			else if (length == 1000)
			{
				List<Byte> largeBuffer = new List<Byte>();

				do
				{
					// Take(length) copies only the filled part of the buffer, because a short
					// final read leaves stale bytes behind it.
					largeBuffer.AddRange(buffer.Take(length));
					totalStreamSize += length;
					if (length < 1000)
					{
						// A short read ends the request. For example, chunks of 1000, 1000 and 500
						// bytes give a total of 2500, and the loop stops on the 500.
						length = totalStreamSize;
						break;
					}
					length = await FillWithTimeout(networkStream, buffer, 1000).ConfigureAwait(false);
				} while (0 < length);

				// Reached also after a one-second timeout, which leaves length at 0, so it is set to
				// the accumulated size here too.
				length = totalStreamSize;
				// From here on, length rather than buffer.Length tells ArgStream how many bytes
				// are valid. In the single-block path the buffer stays 1000 bytes long even when
				// fewer were read.
				buffer = largeBuffer.ToArray();
			}
			else
			{
				throw new MtProxyConnectionException("Stream buffer overflow.", ErrorCode.RuntimeError);
			}

			if (this.ApiInvoker != null)
			{
				using (MemoryStream ms = new MemoryStream(buffer))
				{
					using (ArgStream args = new ArgStream(ms, length))
					{
						// データI/F理由コード
						ApiType apiType = (ApiType)args.ReadUInt();
						byte[] statusCode = new byte[4];

						Logger.InfoFormat("API request received. API type: {0}", apiType);

						// Checked before access, so even hosts that are not allowed receive the
						// RuntimeError status while the invoker is uninitialized.
						if (this.ApiInvoker.Initialzed == false)
						{
							// ([Warning])ターゲットの初期化が行われていない場合
							NetworkByteOrderBitConverter.UInt32ToByte((uint)ErrorCode.RuntimeError, statusCode, 0);
							Logger.InfoFormat("MtProxy is busy. Try again later.");
							await WriteStreamAsync(networkStream, statusCode, 0, statusCode.Length).ConfigureAwait(false);
							return;
						}

						if (accessAllowed == false)
						{
							// アクセス拒否
							await this.RejectApiRequest(networkStream, args).ConfigureAwait(false);
							return;
						}

						// Any other API type gets no response, and the connection is then closed.
						if (apiType == ApiType.SingleApi)
						{
							await this.AcceptSingleApiRequest(networkStream, args).ConfigureAwait(false);
						}
						else if (apiType == ApiType.SpecialApi)
						{
							await this.AcceptSpecialApiRequest(networkStream, args).ConfigureAwait(false);
						}
						else if (apiType == ApiType.StreamApi)
						{
							await this.AcceptStreamApiRequest(networkStream, args).ConfigureAwait(false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Performs a single read of up to buffer.Length bytes and maps any exception to 0, which
		/// callers treat as end of input.
		/// </summary>
		private async Task<int> Fill(NetworkStream stream, byte[] buffer)
		{
			try
			{
				var length = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
				this._receiveBitRateCounter.AddCount(length);
				return length;
			}
			catch (Exception)
			{
				// 終了
				return 0;
			}
		}

		/// <summary>
		/// Races the read against a delay. On timeout it reports 0 bytes, which ends the reading
		/// loop. A read that fails rethrows at the await, unlike Fill, and reaches the catch in
		/// HandleTcpClient.
		/// </summary>
		private async Task<int> FillWithTimeout(NetworkStream stream, byte[] buffer, int timeoutMSec = 1000)
		{
			var readTask = stream.ReadAsync(buffer, 0, buffer.Length);
			var delayTask = Task.Delay(timeoutMSec);
			await Task.WhenAny(new Task[] { readTask, delayTask });

			int length;
			if (readTask.IsCompleted)
			{
				length = await readTask;
			}
			else
			{
				length = 0;
			}
			this._receiveBitRateCounter.AddCount(length);

			return length;
		}

		private Task WriteStreamAsync(NetworkStream stream, byte[] buffer, int offset, int count)
		{
			// Counts the bytes when the write is started, not when it completes.
			this._sendBitRateCounter.AddCount(count);
			return stream.WriteAsync(buffer, offset, count);
		}

		/// <summary>
		/// StreamAPIリクエストの受諾.
		/// </summary>
		/// <param name="stream">通信ストリーム</param>
		/// <param name="args">API引数リスト</param>
		/// <returns></returns>
		private async Task AcceptStreamApiRequest(NetworkStream stream, IArgStream args)
		{
			// The NoError status is written only after InvokeStreamApi succeeds. If the call
			// throws, the client gets only an ApiFailed status and no results.
			StreamResultQueue streamApiResultQueue = null;
			byte[] statusCode = new byte[4];

			try
			{
				// StreamAPI呼出
				streamApiResultQueue = this.ApiInvoker.InvokeStreamApi(args);
				// 処理正常
				NetworkByteOrderBitConverter.UInt32ToByte((uint)ErrorCode.NoError, statusCode, 0);
				await WriteStreamAsync(stream, statusCode, 0, statusCode.Length).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				Logger.Info(e.Message);
				NetworkByteOrderBitConverter.UInt32ToByte((uint)ErrorCode.ApiFailed, statusCode, 0);
				await WriteStreamAsync(stream, statusCode, 0, statusCode.Length).ConfigureAwait(false);
				return;
			}

			try
			{
				// Streams results until the producer has closed the queue and it is drained. The
				// enumeration blocks this thread while no result is ready.
				foreach (IStreamResult result in streamApiResultQueue.GetConsumingEnumerable())
				{
					byte[] buffer = result.ToByteArray();
					// Each result is written as soon as it is taken, so the client receives
					// results incrementally.
					await WriteStreamAsync(stream, buffer, 0, buffer.Length).ConfigureAwait(false);
				}
			}
			catch (Exception e)
			{
				// Socket and I/O errors mean the client is gone, so no error frame is attempted.
				if (e is System.Net.Sockets.SocketException || e is System.IO.IOException)
				{
					return;
				}
				Logger.Info(e.Message);
				// Any other failure is turned into an error result built from the queue and sent
				// as a final frame.
				byte[] buffer = ErrorReporter.HandleStreamApiException(e, streamApiResultQueue).ToByteArray();
				await WriteStreamAsync(stream, buffer, 0, buffer.Length).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// SingleAPIリクエストの受諾
		/// </summary>
		/// <param name="stream">通信ストリーム</param>
		/// <param name="args">API引数リスト</param>
		/// <returns></returns>
		private async Task AcceptSingleApiRequest(NetworkStream stream, IArgStream args)
		{
			// 実行結果
			List<ResponseData?> result = new List<ResponseData?>();
			// Blocks on Take once per slot of the queue's bounded capacity. For example, a
			// capacity of 3 means three results are collected before the NoError status is
			// written, and the results follow in a single write.
			byte[] statusCode = this._statusCodeBuffer;

			try
			{
				// API呼出し
				SingleResultQueue resultQueue = this.ApiInvoker.InvokeSingleApi(args);
				if (resultQueue != null)
				{
                    for (var index = 0; index < resultQueue.BoundedCapacity; index++)
                    {
						result.Add(resultQueue.Take());
                    }
				}

				NetworkByteOrderBitConverter.UInt32ToByte((uint)ErrorCode.NoError, statusCode, 0);
				await WriteStreamAsync(stream, statusCode, 0, statusCode.Length).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				// 処理エラー
				Logger.Info(e.Message);
				// On failure no NoError status is written here. The handler's result is added and
				// sent in finally only if it has a value.
				result.Add(await ErrorReporter.HandleSingleApiException(stream, e, args).ConfigureAwait(false));
			}
			finally
			{
				// 返却値を送信
				var resultResponceData = result.Where(r => r.HasValue);
				if (resultResponceData != null && 0 < resultResponceData.Count())
				{
					List<byte> buffer = new List<byte>();
					foreach (var r in resultResponceData)
					{
						ResponseData rd = r.Value;
						buffer.AddRange(rd.ToByteArray());
					}
					await WriteStreamAsync(stream, buffer.ToArray(), 0, buffer.Count()).ConfigureAwait(false);
				}
			}
		}

		private async Task AcceptSpecialApiRequest(NetworkStream stream, IArgStream args)
		{
			ResponseData? result = null;
			byte[] statusCode = this._statusCodeBuffer;

			try
			{
				// API呼出し
				SpecialResultQueue resultQueue = this.ApiInvoker.InvokeSpecialApi(args);
				if (resultQueue != null)
				{
					// The special API yields exactly one result, taken after waiting.
					result = resultQueue.Take();
				}

				NetworkByteOrderBitConverter.UInt32ToByte((uint)ErrorCode.NoError, statusCode, 0);
				await WriteStreamAsync(stream, statusCode, 0, statusCode.Length).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				// 処理エラー
				// 返却値を設定
				Logger.Info(e.Message);
				result = await ErrorReporter.HandleSpecialApiException(stream, e, args).ConfigureAwait(false);
			}
			finally
			{
				// 返却値を送信
				if (result != null)
				{
					byte[] buffer = result.Value.ToByteArray();
					await WriteStreamAsync(stream, buffer, 0, buffer.Length).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// APIリクエスト拒否
		/// </summary>
		/// <param name="stream">通信ストリーム</param>
		/// <param name="args">API引数リスト</param>
		/// <returns></returns>
		private async Task RejectApiRequest(NetworkStream stream, IArgStream args)
		{
			// Builds the AccessDenied reply through the single-API error path whatever the API
			// type is. It is called only after the API type has been read from args.
			ResponseData? result = null;

			// 返却値を設定
			result = await ErrorReporter.HandleSingleApiException(
				stream,
				new MtProxyApiException("Access from this remote host is not allowed.", ErrorCode.AccessDenied),
				args).ConfigureAwait(false);

			// 返却値を送信
			if (result != null)
			{
				byte[] buffer = result.Value.ToByteArray();
				await WriteStreamAsync(stream, buffer, 0, buffer.Length).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// マネージリソースの破棄
		/// </summary>
		/// <param name="disposing">マネージリソースの破棄を行う場合は<see langword="true"/></param>
		protected virtual void Dispose(bool disposing)
		{
			// Repeated calls do nothing. Clearing IsRunning before stopping the listener makes the
			// pending accept in Run fail and the loop exit.
			if (this.disposedValue == false)
			{
				if (disposing)
				{
					this.IsRunning = false;
					TcpListener listener = this._listener;
					if (listener != null)
					{
						listener.Stop();
					}
				}

				this.disposedValue = true;
			}
		}

		/// <summary>
		/// マネージリソース解法
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}
	}
}
