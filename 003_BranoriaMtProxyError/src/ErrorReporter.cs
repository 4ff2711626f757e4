/*
 * Keeps a static list of stream result queues and pushes error reports into every queue in it, so
 * each stream consumer learns of failures raised on other calls. The static constructor starts an
 * endless background loop. The loop drops queues whose backlog has grown past a threshold, posts a
 * zero-code report and then sleeps. The handlers for stream, single and special API exceptions
 * build an error sampling or response record, stamp it with the next value of a shared report
 * counter, and broadcast that code and number with the exception message. The single and special
 * handlers first write a four-byte status to the network stream.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Branoria.RapidScope.Plugin;
using Branoria.MtProxy.Common;

namespace Branoria.MtProxy.Error
{
	// ************************************************************************** 
	/// <summary>
	/// ﾌﾛﾝﾄｴﾝﾄﾞへの無応答を防ぐため、エラー応答処理を集中して実施する
	/// </summary>
	// ************************************************************************** 
	public class ErrorReporter
	{

		#region 定数/enum

		#endregion

		#region メンバー変数

		#endregion

		#region プロパティ

		#endregion

		#region コンストラクタ/デストラクタ

		// ************************************************************************** 
		/// <summary>
		/// 静的コンストラクタ
		/// </summary>
		// ************************************************************************** 
		static ErrorReporter()
		{
			// The counter starts at 1, so numbered reports never use 0, which the periodic
			// no-error report sends as its number.
			_errorReportNumber = 1;
			_lockObject = new Object();
			_errorReportQueueList = new List<StreamResultQueue>();

			// The loop never ends. Cleanup runs before each no-error report, so that report skips
			// queues that are already over the threshold.
			Task.Run(() =>
			{
				while(true)
				{
					CleanUnusedQueue();
					AddNoErrorReport();
					System.Threading.Thread.Sleep(MtProxyConstants.ReportNoErrorInterval);
				}
			});
		}

		#endregion

		#region メソッド

		// ************************************************************************** 
		/// <summary>
		/// 新しいStreamResultQueueを生成する
		/// </summary>
		// ************************************************************************** 
		public static StreamResultQueue	CreateNewErrorReportQueue()
		{
			// The queue is added under the lock, so broadcasts and cleanup see it from then on. It
			// stays in the list until its count passes the threshold.
			StreamResultQueue	queue = new StreamResultQueue(MtProxyConstants.StreamQueueSize);

			lock (_lockObject)
			{
				_errorReportQueueList.Add(queue);
			}

			return queue;
		}

		// ************************************************************************** 
		/// <summary>
		/// サーバー側からのStreamResponseがなくなってしまったキューを廃棄する
		/// </summary>
		// ************************************************************************** 
		protected static void CleanUnusedQueue()
		{
			lock (_lockObject)
			{
				// A queue that nobody reads fills up with periodic reports and is dropped here.
				// For example, with a threshold of 10, a queue holding 11 items is removed and one
				// holding 10 stays.
				_errorReportQueueList.RemoveAll(
					queue => MtProxyConstants.UnusedErrorReportQueueThreshold < queue.Count);
			}
		}

		// ************************************************************************** 
		/// <summary>
		/// 割り込み用StreamResultをすべてのストリームキューに送る
		/// </summary>
		// ************************************************************************** 
		public static void AddErrorReport(uint errorCode, uint number, string message)
		{
			lock (_lockObject)
			{
				foreach (StreamResultQueue queue in _errorReportQueueList)
				{
					// A new result object is created for each queue, so no single instance is
					// shared between queues.
					IStreamResult	result =
						new ErrorReportForStreamQueue(errorCode, number, message);

					queue.Add(result);
				}
			}
		}

		// ************************************************************************** 
		/// <summary>
		/// 割り込み用StreamResultをすべてのストリームキューに送る
		/// </summary>
		// ************************************************************************** 
		public static void AddErrorReport(uint errorCode, string message)
		{
			// The number sent is the counter before the increment. For example, a counter of 5
			// sends 5 and leaves 6.
			AddErrorReport(errorCode, _errorReportNumber, message);
			_errorReportNumber++;
		}

		// ************************************************************************** 
		/// <summary>
		/// 問題のレポートがないことをすべてのストリームキューに送る
		/// </summary>
		// ************************************************************************** 
		public static void AddNoErrorReport()
		{
			// A code of 0, a number of 0 and a null message mark a report that carries no error.
			AddErrorReport(0, 0, null);
		}

		// ************************************************************************** 
		/// <summary>
		/// Api.Stream()の呼出し内で発生した例外を処理する
		/// </summary>
		// ************************************************************************** 
		public static SamplingData	HandleStreamApiException(Exception ex, StreamResultQueue streamResultQueue)
		{
			// The queue's read side is marked closed before the error data is built.
			streamResultQueue.ReadClosed = true;

			SamplingData	err;
			// An MtProxyException supplies its own error code. Any other exception gets the
			// default ExternalError.
			if (ex is MtProxyException mtEx)
			{
				err = CreateErrorSamplingData(mtEx.ErrorCode);
			}
			else
			{
				err = CreateErrorSamplingData();
			}

			// エラーのレポートを開始する
			AddErrorReport(err.ErrorCode, err.ErroReportNumber, ex.Message);

			// The returned record and the broadcast share the code and number taken in
			// CreateErrorSamplingData.
			return err;
		}

		// ************************************************************************** 
		/// <summary>
		/// Api.Single()の呼出し内で発生した例外を処理する
		/// </summary>
		// ************************************************************************** 
		public static async Task<ResponseData>	HandleSingleApiException(NetworkStream stream, Exception ex, IArgStream args)
		{
			// Holds the four-byte status that is written to the front end before the error
			// response is built.
			byte[]			retCode  = new byte[4];
			MtProxyException mtEx     = null;
			uint			errorCode;

			if ((mtEx = ex as MtProxyException) != null)
			{
				// ﾌﾟﾛｸｼｻｰﾊﾞｰとしての失敗
					
				errorCode = (uint)mtEx.ErrorCode;
				// The status is written big-endian at offset 0. For example, 1 becomes bytes 00 00
				// 00 01.
				NetworkByteOrderBitConverter.UInt32ToByte((uint)mtEx.StatusCode, retCode, 0);
			}
			else
			{
				errorCode = (uint)ErrorCode.ExternalError;				// 内部障害
				NetworkByteOrderBitConverter.UInt32ToByte((uint)InternalMeasurementStatus.ExternalError, retCode, 0);
			}

			// ﾌﾟﾛｸｼｻｰﾊﾞｰの戻り値をﾌﾛﾝﾄｴﾝﾄﾞに返却
			await stream.WriteAsync(retCode, 0, retCode.Length).ConfigureAwait(false);

			// 引数を初期状態に戻す
			args.Rewind();

			// エラーを生成
			ResponseData	errorResponse =
				CreateErrorResponseData(args, errorCode);

			// レポートを開始する
			AddErrorReport(
				(uint)errorResponse.Data, (uint)errorResponse.Data2, ex.Message);

			// The broadcast reuses the response's Data and Data2 as code and number, so the report
			// matches the returned response.
			return errorResponse;
		}

		// ************************************************************************** 
		/// <summary>
		/// Api.SpecialApi()の呼出し内で発生した例外を処理する
		/// </summary>
		// ************************************************************************** 
		public static async Task<ResponseData>	HandleSpecialApiException(NetworkStream stream, Exception ex, IArgStream args)
		{
			// Special API failures are handled exactly like single API failures.
			return await HandleSingleApiException(stream, ex, args).ConfigureAwait(false);
		}

		// ************************************************************************** 
		/// <summary>
		/// Sampling受信応答前のｴﾗｰﾃﾞｰﾀ生成
		/// </summary>
		/// <param name="errorCode">errorCode</param>
		/// <returns>SamplingData</returns>
		// ************************************************************************** 
		protected static SamplingData CreateErrorSamplingData(ErrorCode errorCode = ErrorCode.ExternalError)
		{
			// ｴﾗｰの SampingDataを生成し、返す
			SamplingData	errorData = new SamplingData();

			errorData.ErrorCode = (uint)errorCode;
			// The record takes the counter before the increment, so the next report gets the
			// following number.
			errorData.ErroReportNumber = _errorReportNumber++;

			return errorData;
		}

		// ************************************************************************** 
		/// <summary>
		/// ｴﾗｰのResponseDataを生成し、返す
		/// </summary>
		/// <param name="errorCode"></param>
		/// <returns>ResponseData</returns>
		// ************************************************************************** 
		protected static ResponseData CreateErrorResponseData(IArgStream args, uint errorCode = (uint)ErrorCode.ExternalError)
		{
			// ｴﾗｰのResponseDataを生成し、返す
			ResponseData	errorData = new ResponseData();

			// The caller must rewind args first. These reads take the fields in order from the
			// start: the count, which is discarded, then the device ID, the token and the
			// receivers.
			args.ReadUInt();								// データ数
			uint dev = args.ReadUInt();						// デバイスID
			uint token = args.ReadUInt();					// トークン
			Node receivers = args.ReadNode();				// 受信者

			errorData.Sender = Node.Proxy;					// 送信元
			errorData.Receivers = receivers;				// 受信者
			// The device ID moves into the upper 16 bits. For example, dev 3 gives 0x30000, and
			// any bits of dev above bit 15 are lost.
			errorData.ParameterId = dev << 16;				// 内部障害用パラメータID
			errorData.ApiToken = token;						// APIインスタンストークン
			errorData.Data = errorCode;						// ErrorCode
			errorData.Data2 = _errorReportNumber++;			// エラー番号

			return errorData;
		}
		#endregion

		#region 静的メンバー変数

		/// <summary>
		/// Guards the queue list against concurrent use by the background loop and by callers.
		/// </summary>
		private static object	_lockObject;

		/// <summary>
		/// Queues are added only in CreateNewErrorReportQueue and removed only in CleanUnusedQueue.
		/// </summary>
		private static List<StreamResultQueue> _errorReportQueueList;

		/// <summary>
		/// Shared by all handlers. Each numbered report reads it and then increments it.
		/// </summary>
		private static uint _errorReportNumber;

		#endregion
	}
}
