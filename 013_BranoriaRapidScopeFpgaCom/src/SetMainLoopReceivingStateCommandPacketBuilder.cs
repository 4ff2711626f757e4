/*
 * Builds the 4-channel command packet that switches the device's main loop into a receiving state.
 * SetField splits a flat uint argument array into nodes and per-channel addresses and sizes, then
 * sets the packet header fields. For each channel with a nonzero size it appends a fixed command
 * block that includes the commands from the abstract CreateDataReadBatchCommand. The break and
 * non-break subclasses supply that read step. It matches the 8-channel builder except that it has
 * no wait-count argument and no wait commands between channels.
 */
namespace Branoria.RapidScope.FpgaCom
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Branoria.RapidScope.Plugin;
	using Branoria.MtProxy.Common;

	/// <summary>
	/// <para>Mt コマンド パケットビルダー スーパークラス</para>
	/// <para>コマンドタイプが 0x3607 のデータを作るクラス（4ch版）</para>
	/// <para>状態切り替えのときに必要なコマンドを準備して、そのデータを作る</para>
	/// </summary>
	public abstract class MtSetMainLoopReceivingStateCommandPacketBuilderBase : CommandPacketBuilderBase
	{
		/// <summary>
		/// Serves as both the loop bound and the copy length, matching the four ChNAddr and four
		/// ChNSize entries of Parameter.
		/// </summary>
		protected readonly int NumChannels = 4;

		/// <summary>パケットの引数定義</summary>
		public enum Parameter
		{
			/// <summary>送信元指定</summary>
			Sender,
			/// <summary>送信先指定</summary>
			Receivers,
			/// <summary>Ch0アドレス</summary>
			Ch0Addr,
			/// <summary>Ch1アドレス</summary>
			Ch1Addr,
			/// <summary>Ch2アドレス</summary>
			Ch2Addr,
			/// <summary>Ch3アドレス</summary>
			Ch3Addr,
			/// <summary>Ch0サイズ</summary>
			Ch0Size,
			/// <summary>Ch1サイズ</summary>
			Ch1Size,
			/// <summary>Ch2サイズ</summary>
			Ch2Size,
			/// <summary>Ch3サイズ</summary>
			Ch3Size,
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
			// The args layout is 0 sender, 1 receivers, 2–5 addresses, 6–9 sizes. Array.Copy
			// throws unless args holds at least 10 values.
			Node sender = (Node)args[(int)Parameter.Sender];
			Node receiver = (Node)args[(int)Parameter.Receivers];

			uint[] chAdresses = new uint[NumChannels];
			uint[] chSizes = new uint[NumChannels];

			Array.Copy(args, (int)Parameter.Ch0Addr, chAdresses, 0, NumChannels);
			Array.Copy(args, (int)Parameter.Ch0Size, chSizes, 0, NumChannels);

			// A channel with size 0 is skipped entirely, whatever its address.
			int numExecuteCh = chSizes.Count(chSize => chSize != default);

			// コマンドパケットのセット
			packet.Sender = sender;
			packet.Receivers = receiver;
			packet.CommandType = CommandType.MtSetMainLoopReceivingStateCommand;
			packet.CodeType = 1;                    //若干使う機能。下位6bit以外は０のコードタイプ。意味付けは未定
			packet.NumCycle = 0;                    //情報未だ不明なので想像ｗ
			packet.LoopControl = 1;                 //説明無し
			packet.ProgramUpdate = 1;               //説明無し

			// コマンドパケットに箱を作る
			List<BatchCommand> commands = new List<BatchCommand>();

			// When every size is zero, one write-value command is emitted and NumCycle becomes 1.
			// With any channel enabled, NumCycle is left at 0.
			if (numExecuteCh == 0)
			{
				packet.NumCycle = 1;
				BatchCommand command = this.CreateWriteValueBatchCommand(Command2.ProgramTable, 0);
				commands.Add(command);
			}
			else
			{
				for (int ch = 0; ch < NumChannels; ch++)
				{
					if (chSizes[ch] == 0)
					{
						continue;
					}
					// One-hot channel bit. For example, ch 3 gives 0x08.
					byte chValue = (byte)(1 << ch);

					// データ開始位置はどこか調べる。その後0を放り投げることで0があったかどうかをリセット
					var batchStatusUpdateStart = new BatchCommand()
					{
						Command1 = 0x10,
						Command2 = (byte)Command2.ProgramTable,
						Addr = (ushort)0x00,
						Data = MtProxyConstants.MainLoopDataStartMark
					};
					// Each enabled channel's block keeps this order: start mark, clear, channel
					// bit, size, zero, the read commands, and the final wait.
					commands.Add(batchStatusUpdateStart);

					var batchStatusUpdateClear = new BatchCommand()
					{
						Command1 = 0x11,
						Command2 = 0x0E,
						Addr = (ushort)0x00,
						Data = (ushort)0x00
					};
					commands.Add(batchStatusUpdateClear);

					// 受信するチャンネルを放り込む
					var batchChannelSet = new BatchCommand() 
					{
						Command1 = 0x10,
						Command2 = (byte)Command2.ProgramTable,
						Addr = (ushort)0x00,
						Data = chValue,
					};
					commands.Add(batchChannelSet);

					// sizeを放り込む
					var batchSizeRecv = new BatchCommand()
					{
						Command1 = 0x10,
						Command2 = (byte)Command2.ProgramTable,
						Addr = (ushort)0x00,
						Data = chSizes[ch],
					};
					commands.Add(batchSizeRecv);

					// 次データ待ち。ここを通ると変化が必ず起こる。
					var batchStatusStep2 = new BatchCommand()
					{
						Command1 = 0x10,
						Command2 = (byte)Command2.ProgramTable,
						Addr = 0,
						Data = 0
					};
					commands.Add(batchStatusStep2);

					// 開始アドレスをもらってくる
					var readValue = CreateDataReadBatchCommand(chAdresses[ch]);
					// Appends the subclass's read commands for this channel's address.
					commands.AddRange(readValue);

					// 変化が起こるまで永久に待つ
					var batchWait = CreateWriteValueBatchCommand(Command2.ProgramIfCounter, uint.MaxValue);
					commands.Add(batchWait);
				}
			}
			// Block size per enabled channel is 10 commands for non-break and 7 for break.
			// Example: two enabled channels in non-break give 20 commands.
			packet.BatchCommands = commands.ToArray();
		}

		/// <summary>データ読み取り用バッチコマンドを作成する</summary>
		/// <param name="address">読み取りアドレス</param>
		/// <returns>データ読み取り用バッチコマンド</returns>
		protected abstract List<BatchCommand> CreateDataReadBatchCommand(uint address);
	}

	/// <summary>
	/// <para>Mt コマンド パケットビルダー</para>（非ブレーク, 4ch版）
	/// <para>コマンドタイプが 0x3607 のデータを作る</para>
	/// <para>状態切り替え（非ブレーク状態に）のときに必要なコマンドを準備して、そのデータを作る</para>
	/// </summary>
	public class SetMainLoopReceivingStateNonBreakCommandPacketBuilder : MtSetMainLoopReceivingStateCommandPacketBuilderBase
	{
		/// <summary>
		/// Returns four commands: the address low byte, the address high byte, and two read steps.
		/// </summary>
		protected override List<BatchCommand> CreateDataReadBatchCommand(uint addr)
		{
			List<BatchCommand> commands = new List<BatchCommand>();

			// addr を切り替えるコマンド
			var batchStatusSetL = new BatchCommand()
			{
				Command1 = 0x30,
				Command2 = 0x00,
				Addr = (ushort)0x02, //2
				Data = addr & 0xff
			};
			// Example: addr 0xABCD writes 0xCD at Addr 2 and 0xAB at Addr 3. Anything above bit 15
			// is dropped.
			commands.Add(batchStatusSetL);
			var batchStatusSetH = new BatchCommand()
			{
				Command1 = 0x30,
				Command2 = 0x00,
				Addr = (ushort)0x03, //3
				Data = (byte)((addr >> 8 ) & 0xff)
			};
			commands.Add(batchStatusSetH);

			// Data読み出し
			for (int i = 0; i < 2; i++)
			{
				// The read steps use Addr 0 and Addr 2.
				var batchStatusStep = new BatchCommand()
				{
					Command1 = 0x30,
					Command2 = 0x1B,
					Addr = (ushort)(i * 2),
					Data = 0
				};
				commands.Add(batchStatusStep);
			}
			return commands;
		}
	}

	/// <summary>
	/// <para>Mt コマンド パケットビルダー</para>（ブレーク, 4ch版）
	/// <para>コマンドタイプが 0x3607 のデータを作る</para>
	/// <para>状態切り替え（ブレーク状態に）のときに必要なコマンドを準備して、そのデータを作る</para>
	/// </summary>
	public class SetMainLoopReceivingStateBreakCommandPacketBuilder : MtSetMainLoopReceivingStateCommandPacketBuilderBase
	{
		/// <summary>
		/// Returns one command whose Addr is the channel address.
		/// </summary>
		protected override List<BatchCommand> CreateDataReadBatchCommand(uint addr)
		{
			List<BatchCommand> commands = new List<BatchCommand>();

			// addr を切り替えるコマンド
			// addr が ExtMem 開始アドレス以上だと ExtMem 扱いのビットを立てる
			bool isExtMem = MtProxyConstants.ExtmemStartAddress <= addr;
			BatchCommand batchStatusSetL;
			// The cast to ushort truncates addr to 16 bits.
			batchStatusSetL = new BatchCommand()
			{
				Command1 = 0x30,
				Command2 = (byte)0x4f, //79
				Addr = (ushort)addr,
				Data = 0
			};
			// Adds bit 0x80, so 0x4F becomes 0xCF.
			if (isExtMem) batchStatusSetL.Command2 |= 0x80;
			commands.Add(batchStatusSetL);
			return commands;
		}
	}
}
