/*
 * Builds a UART receive command packet. Four arguments set the sender, receivers, address and data
 * size. SetField fills the header, including AdditionalUserData built from the address. It then
 * always appends the same seven batch commands in a fixed order. The address and data size each
 * appear as command data, and the size appears twice, so the resulting sequence depends only on
 * those two values and the configured FPGA clock.
 */
using System.Collections.Generic;
using Branoria.RapidScope.Plugin;

namespace Branoria.RapidScope.FpgaCom
{
    /// <summary>
    /// <para>Mt コマンド パケットビルダー</para>
    /// <para>コマンドタイプが 0x3505 のデータを作る</para>
    /// <para>UART から受信するために必要なコマンドを準備して、そのデータを作る</para>
    /// </summary>
    public class UartReadCommandPacketBuilder : CommandPacketBuilderBase
    {
		/// <summary>パケットの引数定義</summary>
		public enum Parameter
		{
			/// <summary>送信元指定</summary>
			Sender,
			/// <summary>送信先指定</summary>
			Receivers,
			/// <summary>アドレス</summary>
			Address,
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
            // Args follow Parameter: 0 sender, 1 receivers, 2 address, 3 data size.
            packet.Sender = (Node)args[(int)Parameter.Sender];       //送信元指定
            packet.Receivers = (Node)args[(int)Parameter.Receivers]; //送信先指定

			// コマンドパケットに上の定義値を入れていく
			packet.CommandType = CommandType.UartReadCommand;          //コマンドタイプ
            packet.CodeType = 0;                                    //若干使う機能。下位6bit以外は０のコードタイプ。意味付けは未定
            packet.NumCycle = 1;                                    //情報未だ不明なので想像ｗ
            packet.LoopControl = 1;                                 //説明無し
            packet.ProgramUpdate = 1;                               //説明無し
            // The address is ORed into 0x00050000. Example: address 0x12 gives 0x00050012. Address
            // bits 16 and above merge with that constant.
            packet.AdditionalUserData = 0x00050000 | args[(int)Parameter.Address];     //説明無し

			var commands = new List<BatchCommand>();

			// The first four commands are all 0x0C/0x00 and differ only in Data: 0xFE, 0x02, the
			// address, then the size.
			var c1 = new BatchCommand()
			{
				Command1 = 0x0C,
				Command2 = 0x00,
				Addr = 0x00,                                    //Command2 の座標と同じ位置にセット
				Data = 0xFE
			};
			commands.Add(c1);

			var c2 = new BatchCommand()
			{
				Command1 = 0x0C,
				Command2 = 0x00,
				Addr = 0x00,
				Data = 0x02
			};
			commands.Add(c2);

			var c3 = new BatchCommand()
			{
				Command1 = 0x0C,
				Command2 = 0x00,
				Addr = 0x00,
				Data = args[(int)Parameter.Address]
			};
			commands.Add(c3);
			var c4 = new BatchCommand()
			{
				Command1 = 0x0C,
				Command2 = 0x00,
				Addr = 0x00,
				Data = args[(int)Parameter.DataSize]
			};
			commands.Add(c4);

			var c5 = new BatchCommand()
			{
				Command1 = 0x12,
				Command2 = 0x00,
				Addr = 0x00,
				Data = FpgaSettings.Instance.FpgaClock / 100     //カウントをリセットして、定数の数だけ待たせる
			};
			commands.Add(c5);

			var c6 = new BatchCommand()
			{
				Command1 = 0x13,
				Command2 = 0x00,
				Addr = 0x00,
				Data = args[(int)Parameter.DataSize]			//ここに受信される1byteごとの回数を次はかる
			};
			commands.Add(c6);

			// Last command of seven. Unlike the first four, it uses Command2 0x01.
			var c7 = new BatchCommand()
			{
				Command1 = 0x0C,
				Command2 = 0x01,
				Addr = 0x00,                                    //Command2 の座標と同じ位置にセット
				Data = 0x0000
			};
			commands.Add(c7);

			packet.BatchCommands = commands.ToArray();
        }
    }
}
