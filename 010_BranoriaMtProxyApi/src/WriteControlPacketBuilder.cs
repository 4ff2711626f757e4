using Branoria.RapidScope.Plugin;
using System.Collections.Generic;
using System.Linq;

namespace Branoria.MtProxy.Api
{
    /// <summary>
    /// Control Register書込みパケットビルダー
    /// </summary>
    public class WriteControlPacketBuilder : CommandPacketBuilderBase
    {
        /// <summary>
        /// パケット生成のパラメータ
        /// </summary>
        public enum Parameter
        {
            /// <summary>
            /// 送信元
            /// </summary>
            Sender = 0,
            /// <summary>
            /// 送信先
            /// </summary>
            Receivers = 1,
            /// <summary>
            /// コマンド
            /// </summary>
            Command = 2,
            /// <summary>
            /// データ
            /// </summary>
            Data = 3,
            /// <summary>
            /// 引数個数
            /// </summary>
            Size = 4
        }

        /// <summary>
        /// パケット項目をセットする
        /// </summary>
        /// <param name="packet">パケット</param>
        /// <param name="args">動的引数</param>
        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            // Each args element is read at the index given by Parameter, so callers must pass
            // Sender, Receivers, Command and Data in that order; fewer than Size (4) values throws
            // IndexOutOfRangeException.
            var batchCommands = new List<BatchCommand>();
            // Only the low 16 bits of the command become the register address. For example,
            // 0x00012345 becomes 0x2345, and the upper bits are dropped without any error.
            var addr = (ushort)args[(int)Parameter.Command];

            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.Receivers = (Node)args[(int)Parameter.Receivers];
            // Active2 is used here because this packet writes, whereas ReadControlPacketBuilder
            // uses Passive.
            packet.CommandType = CommandType.Active2;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;

            var batchCommand = new BatchCommand();
            // Command1 0x30 with Command2 0x00 is the write form; ReadControlPacketBuilder uses
            // the same Command1 with Command2 0x01.
            batchCommand.Command1 = 0x30;
            batchCommand.Command2 = 0x00;
            batchCommand.Addr = addr;
            batchCommand.Data = args[(int)Parameter.Data];
            batchCommands.Add(batchCommand);

            // This write of value 0 is appended after the register write, and it is the only
            // difference from WriteControlNoDummyPacketBuilder. Removing it turns this class into
            // that one.
            var dummy = CreateWriteValueBatchCommand(Command2.Write, 0);
            batchCommands.Add(dummy);

            // The array order is the order the batch commands go into the packet, so the register
            // write always precedes the dummy write.
            packet.BatchCommands = batchCommands.ToArray();
        }
    }

    /// <summary>
    /// Control Register書き込みパケットビルダー（ダミーデータなし）
    /// <para>Control RegisterにダミーデータのWriteコマンドを流さない</para>
    /// </summary>
    public class WriteControlNoDummyPacketBuilder : CommandPacketBuilderBase
    {
        /// <summary>
        /// パケット生成のパラメータ
        /// </summary>
        public enum Parameter
        {
            /// <summary>
            /// 送信元
            /// </summary>
            Sender = 0,
            /// <summary>
            /// 送信先
            /// </summary>
            Receivers = 1,
            /// <summary>
            /// コマンド
            /// </summary>
            Command = 2,
            /// <summary>
            /// データ
            /// </summary>
            Data = 3,
            /// <summary>
            /// 引数個数
            /// </summary>
            Size = 4
        }

        /// <summary>
        /// パケット項目をセットする
        /// </summary>
        /// <param name="packet">パケット</param>
        /// <param name="args">動的引数</param>
        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            var batchCommands = new List<BatchCommand>();
            // The command value is truncated to 16 bits for the address, the same as in
            // WriteControlPacketBuilder.
            var addr = (ushort)args[(int)Parameter.Command];

            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.Receivers = (Node)args[(int)Parameter.Receivers];
            packet.CommandType = CommandType.Active2;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;

            // This is a single register write with no trailing dummy write. Use
            // WriteControlPacketBuilder when the dummy write is wanted.
            var batchCommand = new BatchCommand();
            batchCommand.Command1 = 0x30;
            batchCommand.Command2 = 0x00;
            batchCommand.Addr = addr;
            batchCommand.Data = args[(int)Parameter.Data];
            batchCommands.Add(batchCommand);

            packet.BatchCommands = batchCommands.ToArray();
        }
    }

#if DOWNLOADER_OWN_DUMMY_BUILDER
        // Left out of the build: the library (Branoria.RapidScope.FpgaCom) builds the same packet
        // (Active2 = 0x3906, Write = NODATA) for its own callers, and the downloader uses that copy.
        /// <summary>
        /// ダミーデータパケットビルダー
        /// </summary>
        public class WriteDummyDataPacketBuilder : CommandPacketBuilderBase
    {
        /// <summary>
        /// パケット項目
        /// </summary>
        public enum Parameter
        {
            /// <summary>
            /// 送信元
            /// </summary>
            Sender = 0,
            /// <summary>
            /// 送信先
            /// </summary>
            Receivers = 1,
            /// <summary>
            /// 引数個数
            /// </summary>
            Size = 2
        }

        /// <summary>
        /// パケット項目をセットする
        /// </summary>
        /// <param name="packet">パケット</param>
        /// <param name="args">動的引数</param>
        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            // Only Sender and Receivers are read, so args needs at least 2 values.
            var batchCommands = new List<BatchCommand>();

            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.Receivers = (Node)args[(int)Parameter.Receivers];
            packet.CommandType = CommandType.Active2;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;

            // The packet carries nothing but the value-0 write that the other builders append
            // after their own commands.
            var batchCommand = CreateWriteValueBatchCommand(Command2.Write, 0);
            batchCommands.Add(batchCommand);

            packet.BatchCommands = batchCommands.ToArray();
        }
    }
#endif

    /// <summary>
    /// Control Register読み出しパケットビルダー
    /// </summary>
    public class ReadControlPacketBuilder : CommandPacketBuilderBase
    {
        /// <summary>
        /// パケット項目
        /// </summary>
        public enum Parameter
        {
            /// <summary>
            /// 送信元
            /// </summary>
            Sender = 0,
            /// <summary>
            /// 送信先
            /// </summary>
            Receivers = 1,
            /// <summary>
            /// コマンド
            /// </summary>
            Command = 2,
            /// <summary>
            /// 引数個数
            /// </summary>
            Size = 3
        }

        /// <summary>
        /// パケット項目をセットする
        /// </summary>
        /// <param name="packet">パケット</param>
        /// <param name="args">動的引数</param>
        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            var batchCommands = new List<BatchCommand>();
            // Only the low 16 bits of the command are used as the address; for example, 0x1ABCD
            // reads 0xABCD.
            var addr = (ushort)args[(int)Parameter.Command];

            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.Receivers = (Node)args[(int)Parameter.Receivers];
            // Passive is used for reads, as it also is for GetPollingTimeoutCommandPacketBuilder.
            // The write builders use Active2.
            packet.CommandType = CommandType.Passive;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;

            // Data is left at its default because a read carries no payload.
            var batchCommand = new BatchCommand();
            batchCommand.Command1 = 0x30;
            batchCommand.Command2 = 0x01;
            batchCommand.Addr = addr;
            batchCommands.Add(batchCommand);

            packet.BatchCommands = batchCommands.ToArray();
        }
    }

    /// <summary>
    /// ポーリングタイムアウト取得コマンドパケットビルダー
    /// </summary>
    public class GetPollingTimeoutCommandPacketBuilder : CommandPacketBuilderBase
    {
        /// <summary>
        /// パケット生成のパラメータ
        /// </summary>
        public enum Parameter
        {
            /// <summary>
            /// 送信元
            /// </summary>
            Sender = 0,
            /// <summary>
            /// 送信先
            /// </summary>
            Receivers = 1,
            /// <summary>
            /// 引数個数
            /// </summary>
            Size = 2,
        }

        /// <summary>
        /// パケット項目をセットする
        /// </summary>
        /// <param name="packet">パケット</param>
        /// <param name="args">動的引数</param>
        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.Receivers = (Node)args[(int)Parameter.Receivers];
            packet.CommandType = CommandType.Passive;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;
            // This differs from the set builder's 0x00040000 only in the upper 16 bits. Keep the
            // pair distinct if either one changes.
            packet.AdditionalUserData = 0x00030000;

            var batch = new BatchCommand();
            batch.Command1 = 0x30;
            // Command2 0x71 is the get form, while SetPollingTimeoutCommandPacketBuilder uses 0x70
            // for set.
            batch.Command2 = 0x71;
            batch.Addr = 0;
            batch.Data = 0;

            packet.BatchCommands = new BatchCommand[] { batch };
        }
    }

    /// <summary>
    /// ポーリングタイムアウト設定コマンドパケットビルダー
    /// </summary>
    public class SetPollingTimeoutCommandPacketBuilder : CommandPacketBuilderBase
    {
        /// <summary>
        /// パケット生成のパラメータ
        /// </summary>
        public enum Parameter
        {
            /// <summary>
            /// 送信元
            /// </summary>
            Sender = 0,
            /// <summary>
            /// 送信先
            /// </summary>
            Receivers = 1,
            /// <summary>
            /// タイムアウト
            /// </summary>
            Timeout = 2,
            /// <summary>
            /// 引数個数
            /// </summary>
            Size = 3,
        }

        /// <summary>
        /// パケット項目をセットする
        /// </summary>
        /// <param name="packet">パケット</param>
        /// <param name="args">動的引数</param>
        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.Receivers = (Node)args[(int)Parameter.Receivers];
            packet.CommandType = CommandType.Active2;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            // This is the only builder in the file with LoopControl 0; every other one uses 1.
            packet.LoopControl = 0;
            packet.ProgramUpdate = 1;
            packet.AdditionalUserData = 0x00040000;

            var batch1 = new BatchCommand();
            batch1.Command1 = 0x30;
            batch1.Command2 = 0x70;
            batch1.Addr = 0;
            // The whole 32-bit timeout argument is passed through as Data without any truncation.
            batch1.Data = args[(int)Parameter.Timeout];

            // A value-0 write follows the timeout write, as it does in WriteControlPacketBuilder.
            var batch2 = CreateWriteValueBatchCommand(Command2.Write, 0);

            packet.BatchCommands = new BatchCommand[] { batch1, batch2 };
        }
    }

    /// <summary>
    /// ポーリング割り込みパケットビルダー（ダミーデータなし）
    /// </summary>
    public class InterruptPollingNoDummyCommandPacketBuilder : CommandPacketBuilderBase
    {
        /// <summary>
        /// パケット生成のパラメータ
        /// </summary>
        public enum Parameter
        {
            /// <summary>
            /// 送信元
            /// </summary>
            Sender = 0,
            /// <summary>
            /// 送信先
            /// </summary>
            Receivers = 1,
            /// <summary>
            /// アドレス
            /// </summary>
            Address = 2,
            /// <summary>
            /// 期待値
            /// </summary>
            Expected = 3,
            /// <summary>
            /// マスク値
            /// </summary>
            Mask = 4,
            /// <summary>
            /// 引数個数
            /// </summary>
            Size = 5,
        }

        /// <summary>
        /// パケット項目をセットする
        /// </summary>
        /// <param name="packet">パケット</param>
        /// <param name="args">動的引数</param>
        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.Receivers = (Node)args[(int)Parameter.Receivers];
            packet.CommandType = CommandType.Active2;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;

            // タイムアウトは仮決め
            // 下位16bit：ポーリング成功実行シーケンス番号  上位16bit：ポーリングタイムアウト[ms]
            uint timeout = 5;
            // The upper 16 bits carry the timeout and the lower 16 bits carry the low 16 bits of
            // the Address argument. For example, timeout 5 with address 0x0012 gives 0x00050012.
            packet.AdditionalUserData = timeout << 16 | (args[(int)Parameter.Address] & 0xFFFF);

            var batchCommands = new List<BatchCommand>();
            // An address of 0x10000 or more selects raw addressing. Only bit 0x80 of Command2
            // records this, because Addr itself keeps just the low 16 bits.
            var isRaw = (args[(int)Parameter.Address] >= 0x10000) ? true : false;

            // The polling command sits between two 0x1D commands, the second of which is marked as
            // interrupt enable. The three are sent in list order.
            var batch1 = new BatchCommand();
            batch1.Command1 = 0x1D; // 割り込¿?制御命¿?
            batchCommands.Add(batch1);

            var batch2 = new BatchCommand();
            batch2.Command1 = 0x30; // プログラム領域リード（¿?定態モード）
            batch2.Command2 = 0x51; // ポーリング
            // Bits above 16 are dropped here. For example, 0x10020 gives Addr 0x0020, and the raw
            // flag set below is what preserves the high part.
            var batchAddress = (ushort)(args[(int)Parameter.Address]);
            if (isRaw == true)
            {
                // This turns Command2 0x51 into 0xD1.
                batch2.Command2 |= 0x80; // RAWアドレスを使用する
            }
            batch2.Addr = batchAddress;
            // The mask goes in the high byte and the expected value in the low byte, so mask 0xFF
            // with expected 0x01 gives 0xFF01. Values wider than 8 bits overlap or are cut off by
            // the ushort cast.
            ushort value = (ushort)((args[(int)Parameter.Mask] << 8) | args[(int)Parameter.Expected]);
            batch2.Data = value;
            batchCommands.Add(batch2);

            var batch3 = new BatchCommand();
            batch3.Command1 = 0x1D; // 割り込¿?制御命¿?
            batch3.Command2 = 0x10; // 割り込み許可
            batchCommands.Add(batch3);

            packet.BatchCommands = batchCommands.ToArray();
        }
    }
}
