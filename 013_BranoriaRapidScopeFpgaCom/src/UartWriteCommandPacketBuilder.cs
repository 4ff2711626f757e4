/*
 * Builds a UART transmit command packet from a sender, an address, up to four bytes of data packed
 * in one uint, and a byte count. SetField sets the header without any receivers. It appends an
 * address command, a size command and one command per data byte. It finishes with a write-value
 * command on DataSram that starts the send. The number of batch commands is DataSize plus 3.
 */
using System.Collections.Generic;
using Branoria.RapidScope.Plugin;

namespace Branoria.RapidScope.FpgaCom
{
    /// <summary>
    /// <para>Mt コマンド パケットビルダー</para>
    /// <para>コマンドタイプが 0x3906 のデータを作る</para>
    /// <para>UART から送信するために必要なコマンドを準備して、そのデータを作る</para>
    /// </summary>
    public class UartWriteCommandPacketBuilder : CommandPacketBuilderBase
    {
		/// <summary>パケットの引数定義</summary>
		public enum Parameter
		{
			/// <summary>送信元指定</summary>
			Sender,
			/// <summary>アドレス</summary>
			Address,
			/// <summary>送信データ</summary>
			Data,
			/// <summary>送信データサイズ</summary>
			DataSize,
			/// <summary>引数の数</summary>
			Size
		}

        /// <summary>
        /// コマンドパケットに値を入れていく
        /// </summary>
        /// <param name="packet">コマンドパケット</param>
        /// <param name="args">パラメータ</param>
        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            // Args follow Parameter: 0 sender, 1 address, 2 data, 3 data size. Receivers is never
            // assigned here.
            packet.Sender = (Node)args[(int)Parameter.Sender];       //送信元指定

            // コマンドパケットに上の定義値を入れていく
            packet.CommandType = CommandType.UartWriteCommand;       //コマンドタイプ
            packet.CodeType = 0;                                     //若干使う機能。下位6bit以外は０のコードタイプ。意味付けは未定
            packet.NumCycle = 1;                                     //情報未だ不明なので想像ｗ
            packet.LoopControl = 1;                                  //説明無し
            packet.ProgramUpdate = 1;                                //説明無し
			packet.AdditionalUserData = args[(int)Parameter.Address]; //説明無し

            // コマンドパケットに箱を作る
            List<BatchCommand> commands = new List<BatchCommand>();
            var bcmdMemoryAddressL = new BatchCommand()
            {
                Command1 = 0x0C,
                Command2 = 0x00,
                Addr = (ushort)0x00,                            //Command2 の座標と同じ位置にセット
				Data = args[(int)Parameter.Address]				//データの部分に、どこから送るかを入れる
            };
            commands.Add(bcmdMemoryAddressL);
            var bcmdSizeL = new BatchCommand()
            {
                Command1 = 0x0C,
                Command2 = 0x00,
                Addr = (ushort)0x00,                            //Command2 の座標と同じ位置にセット
				Data = args[(int)Parameter.DataSize]			//送るのレングスを入れる
            };
            commands.Add(bcmdSizeL);

            var sendSize = args[(int)Parameter.DataSize];
            var sendData = args[(int)Parameter.Data];

            // Bytes go out low byte first. Example: Data 0x00CCBBAA with size 3 emits 0xAA, 0xBB,
            // 0xCC. A size of 0 emits no data commands.
            for (int i = 0; i < sendSize; i++)
            {
                var bcmdDataL = new BatchCommand()
                {
                    Command1 = 0x0C,
                    Command2 = 0x00,
                    Addr = (ushort)0x00,                        //Command2 の座標と同じ位置にセット
                    Data = (sendData & (0xFF))                  //送るデータを1byteずつ開放
                };
                commands.Add(bcmdDataL);
                // Because the data is a single uint, any byte past the fourth shifts out as 0.
                sendData = sendData >> 8;
            }


			// UART から最後データ作成・送信を開始する 制御コマンド
			var bcmdL = this.CreateWriteValueBatchCommand(Command2.DataSram, 0);	//0ならすぐ実行するということ指定
            // Always appended last, after every data byte.
            commands.Add(bcmdL);

            packet.BatchCommands = commands.ToArray();
        }
    }
}
