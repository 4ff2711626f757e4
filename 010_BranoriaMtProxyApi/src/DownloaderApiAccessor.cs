/*
 * Packs each downloader operation into a flat array of uint words and hands it to CallFunction
 * from ApiAccessorBase. Every method builds the same header: the FuncBlockApi type, the
 * DownloaderApiId of the operation, the value from GetApiToken, then the sender and receivers
 * nodes. Operation-specific words follow the header. The receiving side reads each value by its
 * position, so adding, removing or reordering an Add changes what it receives. None of the methods
 * returns a value or keeps state of its own, and each one asks GetApiToken for the token at call
 * time.
 */
using Branoria.MtProxy.Registers;
using Branoria.RapidScope.Plugin;
using Branoria.MtProxy.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branoria.MtProxy.Api
{
    /// <summary>
    /// ダウンローダーAPIアクセッサ
    /// </summary>
    public class DownloaderApiAccessor : ApiAccessorBase
    {
        #region 公開API
        /// <summary>
        /// ダウンローダーを初期化する
        /// </summary>
        /// <param name="sender">送信元ノード</param>
        /// <param name="receivers">送信先ノード</param>
        public void Open(Node sender, Node receivers)
        {
            // API引数は次の通りにする
            var args = new List<uint>();
            // The first five words form the common header used by every method in this class, so
            // they must stay in this order in all of them.
            args.Add(Convert.ToUInt32(ApiType.FuncBlockApi));
            args.Add(Convert.ToUInt32(DownloaderApiId.Open));
            args.Add(GetApiToken());
            // Convert.ToUInt32 on an enum goes through IConvertible and converts the underlying
            // value. A negative underlying value would throw OverflowException rather than wrap.
            args.Add(Convert.ToUInt32(sender));
            args.Add(Convert.ToUInt32(receivers));

            CallFunction(args.ToArray());
        }

        /// <summary>
        /// Controlレジスタ書き込み
        /// </summary>
        /// <param name="sender">送信元ノード</param>
        /// <param name="receivers">送信先ノード</param>
        /// <param name="command">コマンド</param>
        /// <param name="data">データ</param>
        public void WriteControlCommand(Node sender, Node receivers, UInt32 command, UInt32 data)
        {
            // API引数は次の通りにする
            var args = new List<uint>();
            args.Add(Convert.ToUInt32(ApiType.FuncBlockApi));
            args.Add(Convert.ToUInt32(DownloaderApiId.WriteControlCommand));
            args.Add(GetApiToken());
            args.Add(Convert.ToUInt32(sender));
            args.Add(Convert.ToUInt32(receivers));
            // Command and data are already uint, so they are appended unchanged as the sixth and
            // seventh words.
            args.Add(command);
            args.Add(data);

            CallFunction(args.ToArray());
        }

        /// <summary>
        /// Controlレジスタ読み出し
        /// </summary>
        /// <param name="sender">送信元ノード</param>
        /// <param name="receivers">送信先ノード</param>
        /// <param name="command">コマンド</param>
        public void ReadControlCommand(Node sender, Node receivers, UInt32 command)
        {
            // API引数は次の通りにする
            var args = new List<uint>();
            args.Add(Convert.ToUInt32(ApiType.FuncBlockApi));
            args.Add(Convert.ToUInt32(DownloaderApiId.ReadControlCommand));
            args.Add(GetApiToken());
            args.Add(Convert.ToUInt32(sender));
            args.Add(Convert.ToUInt32(receivers));
            // Only the command word follows the header, and no data word is sent. The array is
            // therefore one word shorter than the one WriteControlCommand builds.
            args.Add(command);

            CallFunction(args.ToArray());
        }

        /// <summary>
        /// シーケンス送信でメモリに書き込む
        /// </summary>
        /// <param name="sender">送信元ノード</param>
        /// <param name="receivers">送信先ノード</param>
        /// <param name="buffer">書き込むバッファ</param>
        /// <param name="address">書き込みを開始するアドレス</param>
        /// <param name="bufferOffset">書き込むバッファのオフセット</param>
        /// <param name="writeSize">書き込みデータサイズ</param>
        public void WriteSequence(Node sender, Node receivers, byte[] buffer, int address, int bufferOffset, int writeSize)
        {
            // API引数は次の通りにする
            var args = new List<uint>();
            args.Add(Convert.ToUInt32(ApiType.FuncBlockApi));
            args.Add(Convert.ToUInt32(DownloaderApiId.WriteSequence));
            args.Add(GetApiToken());
            args.Add(Convert.ToUInt32(sender));
            args.Add(Convert.ToUInt32(receivers));
            // Unlike Convert.ToUInt32, this cast does not check the sign. In the default unchecked
            // context, an address of -1 becomes 0xFFFFFFFF instead of throwing.
            args.Add((uint)address);
            // The size word comes before the payload. For example, writeSize 8 with bufferOffset 4
            // sends the address, then 8, then the words ByteToUInt32 produces from bytes 4 through
            // 11 of buffer.
            args.Add((uint)writeSize);
            // The converted buffer words go last, so the array length varies with writeSize while
            // the leading seven words stay fixed.
            args.AddRange(NetworkByteOrderBitConverter.ByteToUInt32(buffer, bufferOffset, writeSize));

            CallFunction(args.ToArray());
        }

        /// <summary>
        /// バッファダウンローダー経由でメモリに書き込む
        /// </summary>
        /// <param name="sender">送信元ノード</param>
        /// <param name="receivers">送信先ノード</param>
        /// <param name="buffer">書き込むバッファ</param>
        /// <param name="address">書き込みを開始するアドレス</param>
        /// <param name="bufferOffset">書き込むバッファのオフセット</param>
        /// <param name="writeSize">書き込みデータサイズ</param>
        public void WriteBuffer(Node sender, Node receivers, byte[] buffer, int address, int bufferOffset, int writeSize)
        {
            // API引数は次の通りにする
            var args = new List<uint>();
            args.Add(Convert.ToUInt32(ApiType.FuncBlockApi));
            // The layout matches WriteSequence exactly, so the two operations are told apart only
            // by this second word.
            args.Add(Convert.ToUInt32(DownloaderApiId.WriteBuffer));
            args.Add(GetApiToken());
            args.Add(Convert.ToUInt32(sender));
            args.Add(Convert.ToUInt32(receivers));
            args.Add((uint)address);
            args.Add((uint)writeSize);
            args.AddRange(NetworkByteOrderBitConverter.ByteToUInt32(buffer, bufferOffset, writeSize));

            CallFunction(args.ToArray());
        }

        /// <summary>
        /// 書き込んだシーケンスを実行する
        /// </summary>
        /// <param name="sender">送信元ノード</param>
        /// <param name="receivers">送信先ノード</param>
        /// <param name="repeat">リピート回数</param>
        public void StartSequence(Node sender, Node receivers, int repeat)
        {
            // API引数は次の通りにする
            var args = new List<uint>();
            args.Add(Convert.ToUInt32(ApiType.FuncBlockApi));
            args.Add(Convert.ToUInt32(DownloaderApiId.StartSequence));
            args.Add(GetApiToken());
            args.Add(Convert.ToUInt32(sender));
            args.Add(Convert.ToUInt32(receivers));
            // Convert.ToUInt32 on an int throws OverflowException for a negative repeat such as
            // -1, whereas the address casts in the write methods wrap silently.
            args.Add(Convert.ToUInt32(repeat));

            CallFunction(args.ToArray());
        }

        /// <summary>
        /// メモリから読み込む
        /// </summary>
        /// <param name="sender">送信元ノード</param>
        /// <param name="receivers">送信先ノード</param>
        /// <param name="address">読み込み開始アドレス</param>
        /// <param name="readSize">読み込みサイズ</param>
        public void ReadBuffer(Node sender, Node receivers, int address, int readSize)
        {
            // API引数は次の通りにする
            var args = new List<uint>();
            args.Add(Convert.ToUInt32(ApiType.FuncBlockApi));
            args.Add(Convert.ToUInt32(DownloaderApiId.ReadBuffer));
            args.Add(GetApiToken());
            args.Add(Convert.ToUInt32(sender));
            args.Add(Convert.ToUInt32(receivers));
            args.Add((uint)address);
            // readSize is sent only as a count, and no buffer is passed in. Because the method
            // returns void, any data that is read is not handed back through this method.
            args.Add((uint)readSize);

            CallFunction(args.ToArray());
        }

        /// <summary>
        /// メモリ読み出しタイムアウト値を取得する
        /// </summary>
        /// <param name="sender">送信元ノード</param>
        /// <param name="receivers">送信先ノード</param>
        public void GetReadMemoryTimeout(Node sender, Node receivers)
        {
            // API引数は次の通りにする
            var args = new List<uint>();
            args.Add(Convert.ToUInt32(ApiType.FuncBlockApi));
            args.Add(Convert.ToUInt32(DownloaderApiId.GetReadMemoryTimeout));
            args.Add(GetApiToken());
            args.Add(Convert.ToUInt32(sender));
            // This operation sends only the five header words. Since the method returns void, the
            // timeout value is not handed back from here.
            args.Add(Convert.ToUInt32(receivers));

            CallFunction(args.ToArray());
        }

        /// <summary>
        /// メモリ読み出しタイムアウト値を設定する
        /// </summary>
        /// <param name="sender">送信元ノード</param>
        /// <param name="receivers">送信先ノード</param>
        /// <param name="timeout">タイムアウト値</param>
        public void SetReadMemoryTimeout(Node sender, Node receivers, uint timeout)
        {
            // API引数は次の通りにする
            var args = new List<uint>();
            args.Add(Convert.ToUInt32(ApiType.FuncBlockApi));
            args.Add(Convert.ToUInt32(DownloaderApiId.SetReadMemoryTimeout));
            args.Add(GetApiToken());
            args.Add(Convert.ToUInt32(sender));
            args.Add(Convert.ToUInt32(receivers));
            // The timeout is appended as the full uint with no conversion, as the sixth word.
            args.Add(timeout);

            CallFunction(args.ToArray());
        }
        #endregion
    }
}
