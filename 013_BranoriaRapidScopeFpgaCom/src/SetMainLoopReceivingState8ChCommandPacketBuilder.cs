/*
 * Builds the 8-channel command packet that switches the device's main loop into a receiving state.
 * SetField unpacks a flat uint argument array into nodes and per-channel addresses and sizes. It
 * fills the packet header and appends one fixed block of batch commands for each channel whose
 * size is nonzero. Within each block it calls the abstract CreateDataReadBatchCommand, so each
 * subclass decides how a channel's address is read. The break subclass emits one read command per
 * channel and the non-break subclass emits four.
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
	/// <para>コマンドタイプが 0x3607 のデータを作るクラス（8ch版）</para>
	/// <para>状態切り替えのときに必要なコマンドを準備して、そのデータを作る</para>
	/// </summary>
	public abstract class MtSetMainLoopReceivingState8ChCommandPacketBuilderBase : CommandPacketBuilderBase
	{
		/// <summary>
		/// Sets the loop bound and the length of both copies out of args, so it has to match the
		/// eight ChNAddr and eight ChNSize entries of Parameter.
		/// </summary>
		protected readonly int MaxChannels = 8;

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
			/// <summary>Ch4アドレス</summary>
			Ch4Addr,
			/// <summary>Ch5アドレス</summary>
			Ch5Addr,
			/// <summary>Ch6アドレス</summary>
			Ch6Addr,
			/// <summary>Ch7アドレス</summary>
			Ch7Addr,
			/// <summary>Ch0サイズ</summary>
			Ch0Size,
			/// <summary>Ch1サイズ</summary>
			Ch1Size,
			/// <summary>Ch2サイズ</summary>
			Ch2Size,
			/// <summary>Ch3サイズ</summary>
			Ch3Size,
			/// <summary>Ch4サイズ</summary>
			Ch4Size,
			/// <summary>Ch5サイズ</summary>
			Ch5Size,
			/// <summary>Ch6サイズ</summary>
			Ch6Size,
			/// <summary>Ch7サイズ</summary>
			Ch7Size,
			/// <summary>チャンネルを受けた後に待つカウント数</summary>
			WaitCount,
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
			// The args layout follows Parameter: 0 sender, 1 receivers, 2–9 channel addresses,
			// 10–17 channel sizes, 18 wait count. Array.Copy throws if args holds fewer than 18
			// values. Index 18 is read only when more than one channel is enabled.
			Node sender = (Node)args[(int)Parameter.Sender];
			Node receiver = (Node)args[(int)Parameter.Receivers];

			uint[] chAdresses = new uint[MaxChannels];
			uint[] chSizes = new uint[MaxChannels];

			Array.Copy(args, (int)Parameter.Ch0Addr, chAdresses, 0, MaxChannels);
			Array.Copy(args, (int)Parameter.Ch0Size, chSizes, 0, MaxChannels);

			// A zero size disables its channel, and that channel's address is then ignored.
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

			// With no enabled channel the packet holds a single write-value command and NumCycle
			// becomes 1. Otherwise NumCycle stays 0.
			if (numExecuteCh == 0)
			{
				packet.NumCycle = 1;
				BatchCommand command = this.CreateWriteValueBatchCommand(Command2.ProgramTable, 0);
				commands.Add(command);
			}
			else
			{
				// Marks the highest enabled channel, which is the only one that gets no wait
				// commands. Example: sizes nonzero at ch 1 and ch 4 give lastIndex 4, so ch 1 gets
				// both waits and ch 4 gets neither.
				var lastIndex = chSizes.ToList().FindLastIndex(size => size != 0);

				for (int ch = 0; ch < MaxChannels; ch++)
				{
					if (chSizes[ch] == 0)
					{
						continue;
					}
					// One-hot channel bit. For example, ch 5 gives 0x20.
					byte chValue = (byte)(1 << ch);

					// データ開始位置はどこか調べる。その後0を放り投げることで0があったかどうかをリセット
					var batchStatusUpdateStart = new BatchCommand()
					{
						Command1 = 0x10,
						Command2 = (byte)Command2.ProgramTable,
						Addr = (ushort)0x00,
						Data = MtProxyConstants.MainLoopDataStartMark
					};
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
						Addr = 0,
						Data = chValue,
					};
					commands.Add(batchChannelSet);

					// sizeを放り込む
					var batchSizeRecv = new BatchCommand()
					{
						Command1 = 0x10,
						Command2 = (byte)Command2.ProgramTable,
						Addr = 0,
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

					// 複数の時は最後以外にwaitを噛ます
					if (ch != lastIndex)
					{
						// 次データ待ち。ここを通ると変化が必ず起こる。
						var batchWaitSub = new BatchCommand()
						{
							Command1 = 0x1C,
							Command2 = 0x10,
						};
						commands.Add(batchWaitSub);
					}

					// 開始アドレスをもらってくる
					var readValue = CreateDataReadBatchCommand(chAdresses[ch]);
					// The commands appended here are whatever the subclass returns: four for
					// non-break and one for break.
					commands.AddRange(readValue);

					// 複数の時は最後以外にwaitを噛ます
					if (ch != lastIndex)
					{
						// 次データ待ち。ここを通ると変化が必ず起こる。
						var batchWaitSub = new BatchCommand()
						{
							Command1 = 0x1C,
							Command2 = 0x00,
							Data = args[(int)Parameter.WaitCount],
						};
						// Second wait, whose count comes from args[WaitCount]. Its position
						// between the read and the final wait is part of the sequence.
						commands.Add(batchWaitSub);
					}

					// 変化が起こるまで永久に待つ
					var batchWait = CreateWriteValueBatchCommand(Command2.ProgramIfCounter, uint.MaxValue);
					commands.Add(batchWait);
				}
			}
			// Commands per enabled channel: five setup commands, plus the read commands, plus one
			// final wait, plus two more unless it is the last channel. Example: non-break with ch
			// 0 and ch 2 enabled gives 12 + 10 = 22.
			packet.BatchCommands = commands.ToArray();
		}
		/// <summary>データ読み取り用バッチコマンドを作成する</summary>
		/// <param name="address">読み取りアドレス</param>
		/// <returns>データ読み取り用バッチコマンド</returns>
		protected abstract List<BatchCommand> CreateDataReadBatchCommand(uint address);
	}

	/// <summary>
	/// <para>Mt コマンド パケットビルダー</para>（非ブレーク, 8ch版）
	/// <para>コマンドタイプが 0x3607 のデータを作る</para>
	/// <para>状態切り替え（非ブレーク状態に）のときに必要なコマンドを準備して、そのデータを作る</para>
	/// </summary>
	public class SetMainLoopReceivingStateNonBreak8ChCommandPacketBuilder : MtSetMainLoopReceivingState8ChCommandPacketBuilderBase
	{
		/// <summary>
		/// Emits four commands. Two set the address bytes and two are read steps.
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
			// The low byte of addr goes to Addr 2 and the next byte to Addr 3. Example: addr
			// 0x1234 gives 0x34 and 0x12. Bits above 16 are not sent.
			commands.Add(batchStatusSetL);
			var batchStatusSetH = new BatchCommand()
			{
				Command1 = 0x30,
				Command2 = 0x00,
				Addr = (ushort)0x03, //3
				Data = (byte)((addr >> 8) & 0xff)
			};
			commands.Add(batchStatusSetH);

			// Data読み出し
			for (int i = 0; i < 2; i++)
			{
				// Two read steps with Addr 0 and Addr 2.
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
	/// <para>Mt コマンド パケットビルダー</para>（ブレーク, 8ch版）
	/// <para>コマンドタイプが 0x3607 のデータを作る</para>
	/// <para>状態切り替え（ブレーク状態に）のときに必要なコマンドを準備して、そのデータを作る</para>
	/// </summary>
	public class SetMainLoopReceivingStateBreak8ChCommandPacketBuilder : MtSetMainLoopReceivingState8ChCommandPacketBuilderBase
	{
		/// <summary>
		/// Emits exactly one command that carries the address itself.
		/// </summary>
		protected override List<BatchCommand> CreateDataReadBatchCommand(uint addr)
		{
			List<BatchCommand> commands = new List<BatchCommand>();

			// addr を切り替えるコマンド
			// addr が ExtMem 開始アドレス以上だと ExtMem 扱いのビットを立てる
			bool isExtMem = MtProxyConstants.ExtmemStartAddress <= addr;
			BatchCommand batchStatusSetL;
			// The ushort cast keeps only the low 16 bits of addr in Addr. Example: 0x12345 becomes
			// 0x2345.
			batchStatusSetL = new BatchCommand()
			{
				Command1 = 0x30,
				Command2 = (byte)0x4f,
				Addr = (ushort)addr,
				Data = 0
			};
			// Turns 0x4F into 0xCF for external-memory addresses.
			if (isExtMem) batchStatusSetL.Command2 |= 0x80;
			commands.Add(batchStatusSetL);
			return commands;
		}
	}
}
