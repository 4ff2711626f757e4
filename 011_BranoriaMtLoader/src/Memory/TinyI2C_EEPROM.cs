/*
 * Reads and writes a serial EEPROM over I2C by driving a controller's registers through the debug
 * adapter. Each access first sets the register high address byte with HostWrite. It then runs a
 * step list from BuildWriteSequence or BuildReadSequence through Adapter.Sequence, feeding
 * word-address and data bytes from a write buffer and collecting status or data bytes in a read
 * buffer. Read and Write both split off a part that crosses a page boundary, then handle whole
 * chunks, then a shorter remainder. All geometry comes from Application.Settings.Current.
 */
using Branoria.MtLoader.DebugAdapter;
using System;
using System.IO;
using System.Threading;

namespace Branoria.MtLoader.Memory
{
    class TinyI2C_EEPROM : IMemory
    {
        /// <summary>
        /// Must be set before Read or Write, since both use it without a check.
        /// </summary>
        public IDebugAdapter Adapter { get; set; }

        /// <summary>
        /// デバイスに指定バイトデータを書き込みます。
        /// </summary>
        /// <param name="address">書き込みを開始したい先頭アドレス</param>
        /// <param name="buffer">書き込みたいデータのバイト列</param>
        public void Write(int address, byte[] buffer)
        {
			int pageSize = Application.Settings.Current.PageSize;

			// Only the part up to the next page boundary is split off and written recursively, so
			// the rest starts page-aligned. With 64-byte pages, 10 bytes at address 60 become 4
			// bytes at 60–63, then 6 bytes from 64.
			if (address % pageSize + buffer.Length > pageSize)
			{
				// 書き込める分だけ書き込む
				int writeSize = pageSize - address % pageSize;
				byte[] writeBuffer = new byte[writeSize];
				Array.Copy(buffer, writeBuffer, writeSize);
				Write(address, writeBuffer);
				// 残りの分を書き込み
				byte[] remainBuffer = new byte[buffer.Length - writeSize];
				Array.Copy(buffer, writeSize, remainBuffer, 0, remainBuffer.Length);
				address += writeSize;
				buffer = remainBuffer;
			}

			// Sets only the high byte of the controller register address. Each sequence step
			// writes the low byte itself, so this call must come before Sequence.
			if (!Adapter.HostWrite(DebugIfCommand.AddressHigh, Application.Settings.Current.PeripheralAddress >> 8))
				throw new IOException("Target error in writing");
			// Bytes needed for the word address, rounding bits up: 8 bits give 1, and 9 to 16 bits
			// give 2.
			int addressWidth = (Application.Settings.Current.WordAddressWidth + 7) / 8;
			// A chunk is at most one page and at most 300 bytes including its address.
			int transferSize = Math.Min(pageSize, 300 - addressWidth);

			if (buffer.Length >= transferSize)
			{
				SequenceList writeSequences = BuildWriteSequence(transferSize);
				int repeat = 1;
				// repeat stays 1, so each Sequence call sends one chunk. The division rounds up.
				int sequenceCount = (buffer.Length + transferSize * repeat - 1) / (transferSize * repeat);
				byte[] writeBuffer = new byte[(transferSize + addressWidth) * repeat];
				byte[] readBuffer = new byte[repeat];
				for (int j = 0; j < sequenceCount; j++)
				{
					int n = Math.Min(repeat, ((buffer.Length) - j * repeat * transferSize) / transferSize);
					for (int i = 0; i < n; i++)
					{
						for (int k = 0; k < addressWidth; k++)
						{
							// Each chunk in writeBuffer is the word address, most significant byte
							// first, followed by its data. A 2-byte width and address 0x0140 give
							// 0x01, 0x40.
							writeBuffer[i * (transferSize + addressWidth) + k] = (byte)((address + (j * repeat + i) * transferSize) >> ((addressWidth - k - 1) * 8));
						}
						Array.Copy(buffer, (j * repeat + i) * transferSize, writeBuffer, i * (transferSize + addressWidth) + addressWidth, transferSize);
					}
					if (!Adapter.Sequence(n, writeSequences, writeBuffer, readBuffer))
						throw new IOException("Target error in writing");
					// The write sequence has one ToBuffer step, which stores the controller status
					// in readBuffer[0]. Bit 4 or bit 5 set is treated as an I2C failure.
					if ((readBuffer[0] & 0x30) != 0)
						throw new IOException("I2C error in writing");
					// Gives the chip time to finish each chunk before the next one starts.
					Thread.Sleep(10);
				}
			}

			// Trailing bytes that do not fill a chunk go out with a sequence sized to them, after
			// the bytes already sent. For example, 150 bytes in 64-byte chunks leave 22 bytes
			// written at address + 128.
			var remainSize = buffer.Length % transferSize;
			if (remainSize > 0)
			{
				SequenceList writeSequences = BuildWriteSequence(remainSize);
				byte[] writeBuffer = new byte[remainSize + addressWidth];
				byte[] readBuffer = new byte[1];
				for (int k = 0; k < addressWidth; k++)
				{
					writeBuffer[k] = (byte)((address + buffer.Length - remainSize) >> ((addressWidth - k - 1) * 8));
				}
				Array.Copy(buffer, buffer.Length - remainSize, writeBuffer, addressWidth, remainSize);
				if (!Adapter.Sequence(1, writeSequences, writeBuffer, readBuffer))
					throw new IOException("Target error in writing");
				if ((readBuffer[0] & 0x30) != 0)
					throw new IOException("I2C error in writing");
				// Pause after this page write so the chip can finish before the next write starts.
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// コントローラから指定バイトデータを読み出します。
		/// </summary>
		/// <param name="address">読み出しを開始したい先頭アドレス</param>
		/// <param name="size">読み出すデータのバイト数</param>
		/// <returns>読み出したバイト列を返します。</returns>
		/// <exception cref="System.IO.IOException">ターゲットからのレスポンスエラー</exception>
		public byte[] Read(int address, int size)
		{
			int pageSize = Application.Settings.Current.PageSize;
			var first = 0;
			byte[] result = null;

			// The part before the page boundary is read recursively into result and placed in
			// front of the rest at the end.
			if (address % pageSize + size > pageSize)
			{
				// 読める分だけ読み出す
				first = pageSize - address % pageSize;
				result = Read(address, first);
				address += first;
				size -= first;
			}

			if (!Adapter.HostWrite(DebugIfCommand.AddressHigh, Application.Settings.Current.PeripheralAddress >> 8))
				throw new IOException("Target error in reading");

			byte[] buffer = new byte[size];
			int addressWidth = (Application.Settings.Current.WordAddressWidth + 7) / 8;

			//可能であれば一度にpageSize読み出す
			int transferSize = Math.Min(pageSize, 256);

			// transferSize is at most 256, so each chunk fits the limit that repeat is computed
			// against.
			if (size >= transferSize)
			{
				SequenceList readSequences = BuildReadSequence(transferSize);
				// Several chunks share one Sequence call, giving up to 256 bytes per call. With
				// 64-byte pages, repeat is 4, writeBuffer holds four word addresses back to back
				// and readBuffer holds 4 × 64 bytes.
				int repeat = 256 / transferSize;
				int sequenceCount = (buffer.Length + transferSize * repeat - 1) / (transferSize * repeat);
				for (int j = 0; j < sequenceCount; j++)
				{
					// Only whole chunks are counted here, so the last group can be smaller than
					// repeat. The leftover bytes are read by the remainder step below.
					int n = Math.Min(repeat, ((buffer.Length) - j * repeat * transferSize) / transferSize);
					byte[] writeBuffer = new byte[addressWidth * n];
					byte[] readBuffer = new byte[transferSize * n];
					for (int i = 0; i < n; i++)
					{
						for (int k = 0; k < addressWidth; k++)
						{
							writeBuffer[i * addressWidth + k] = (byte)(address + ((j * repeat + i) * transferSize) >> ((addressWidth - k - 1) * 8));
						}
					}
					if (!Adapter.Sequence(n, readSequences, writeBuffer, readBuffer))
						throw new IOException("Target error in reading");
					// Group j lands at offset j × repeat × transferSize in the result.
					Array.Copy(readBuffer, 0, buffer, j * repeat * transferSize, n * transferSize);
				}
			}

			//一度に読めない場合は、余りを読み出します。
			var remainSize = buffer.Length % transferSize;
			if (remainSize > 0)
			{
				byte[] addressBuffer = new byte[addressWidth];
				byte[] readBuffer = new byte[remainSize];
				for(int i = 0; i < addressWidth; i++)
				{
					// The remainder starts after the bytes already read in whole chunks, and its
					// address is encoded most significant byte first, as above.
					addressBuffer[i] = (byte)(address + buffer.Length - remainSize >> ((addressWidth - i - 1) * 8));
				}
				SequenceList readSequences = BuildReadSequence(remainSize);
				if (!Adapter.Sequence(1, readSequences, addressBuffer, readBuffer))
					throw new IOException("Target error in reading");
				readBuffer.CopyTo(buffer, buffer.Length - remainSize);
			}

			if (first > 0)
			{
				// The combined array has the original requested length, with the pre-boundary
				// bytes first.
				byte[] combined = new byte[size + first];
				result.CopyTo(combined, 0);
				buffer.CopyTo(combined, first);
				buffer = combined;
			}

			return buffer;
		}
		/// <summary>
		/// Register low byte + 1 takes the slave address and data bytes, and the low byte itself
		/// takes control values, each followed by a masked status poll. The list sends the slave
		/// address with direction bit 0, writes 0x03, polls and captures the status with ToBuffer.
		/// A loop then sends one byte per pass with control value 0x01, and a last byte follows
		/// with 0x05. The loop count of addressWidth + transferSize - 1, plus that last byte,
		/// equals one chunk's layout: width 2 and size 64 give 65 + 1 = 66 bytes.
		/// </summary>
		private SequenceList BuildWriteSequence(int transferSize)
		{
			var sequences = new SequenceList();

			int dataMask = 0x0F;
			// For Mini3Wire the poll mask becomes ~0x0F, so the poll tests every bit except the
			// low four.
			if (Application.Settings.Current.InterfaceType == RapidScope.Plugin.InterfaceType.Mini3Wire)
				dataMask = ~dataMask;

			// Writing chip peripheral address + 1
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, (Application.Settings.Current.PeripheralAddress & 0xFF) + 1);
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.TargetMemory, Application.Settings.Current.SlaveAddress << 1);
			// Writing chip peripheral address
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, Application.Settings.Current.PeripheralAddress & 0xFF);
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.TargetMemory, 0x03);
			// Check I2C status
			sequences.AddSequence(CommandSequence.Polling, DebugIfCommand.TargetMemory, 0x00, dataMask);
			// Writing data at Control Register
			sequences.AddSequence(CommandSequence.ToBuffer, DebugIfCommand.TargetMemory);
			// Writing Address
			sequences.AddLoopSequence((Application.Settings.Current.WordAddressWidth + 7) / 8 + transferSize - 1, 5);

			// Write MBR
			/* Writing chip peripheral address + Byte Counter */
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, (Application.Settings.Current.PeripheralAddress & 0xFF) + 1);
			// These five steps, from the data register select through the poll, form the loop
			// body. The loop consumes them, so the matching steps below it run only once, for the
			// final byte.
			sequences.AddSequence(CommandSequence.BufferTo, DebugIfCommand.TargetMemory);
			/* Writing chip peripheral address */
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, Application.Settings.Current.PeripheralAddress & 0xFF);
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.TargetMemory, 0x01);
			// Check I2C status
			sequences.AddSequence(CommandSequence.Polling, DebugIfCommand.TargetMemory, 0x00, dataMask);

			// Start Stop
			/* Writing chip peripheral address + Byte Counter */
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, (Application.Settings.Current.PeripheralAddress & 0xFF) + 1);
			sequences.AddSequence(CommandSequence.BufferTo, DebugIfCommand.TargetMemory);
			/* Writing chip peripheral address */
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, Application.Settings.Current.PeripheralAddress & 0xFF);
			// The final byte uses control value 0x05 instead of 0x01.
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.TargetMemory, 0x05);
			// Check I2C status
			sequences.AddSequence(CommandSequence.Polling, DebugIfCommand.TargetMemory, 0x00, dataMask);
			// End Sequence
			sequences.EndSequence();

			return sequences;
		}
		/// <summary>
		/// シーケンスを生成
		/// </summary>
		/// <param name="transferSize">一回のアクセスで読み出すデータ数</param>
		/// <returns>シーケンスリスト</returns>
		private SequenceList BuildReadSequence(int transferSize)
		{
			// statusMask is used for the polls after each data byte. Mini3Wire inverts it as well.
			int dataMask = 0x0F;
			int statusMask = 0x07;
			if (Application.Settings.Current.InterfaceType == RapidScope.Plugin.InterfaceType.Mini3Wire)
			{
				dataMask = ~dataMask;
				statusMask = ~statusMask;
			}

			var sequences = new SequenceList();

			// Writing chip peripheral address
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, (Application.Settings.Current.PeripheralAddress & 0xFF) + 1);
			// Direction bit 0: the word address must be written before reading.
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.TargetMemory, Application.Settings.Current.SlaveAddress << 1);
			// Writing chip peripheral address
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, Application.Settings.Current.PeripheralAddress & 0xFF);
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.TargetMemory, 0x03);
			// Check I2C status
			sequences.AddSequence(CommandSequence.Polling, DebugIfCommand.TargetMemory, 0x00, dataMask);

			// Only widths above 8 bits need the loop. With 8 bits or fewer, the five steps after
			// it run once and send the single address byte, and with 16 bits the loop runs them
			// twice.
			if (Application.Settings.Current.WordAddressWidth > 8)
			{
				// Writing data at Control Register
				// Writing Address
				sequences.AddLoopSequence((Application.Settings.Current.WordAddressWidth + 7) / 8, 5);
			}

			// Writing chip peripheral address
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, (Application.Settings.Current.PeripheralAddress & 0xFF) + 1);
			sequences.AddSequence(CommandSequence.BufferTo, DebugIfCommand.TargetMemory);
			// Writing chip peripheral address
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, Application.Settings.Current.PeripheralAddress & 0xFF);
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.TargetMemory, 0x01);
			// Check I2C status
			sequences.AddSequence(CommandSequence.Polling, DebugIfCommand.TargetMemory, 0x00, dataMask);

			// Writing chip peripheral address
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, (Application.Settings.Current.PeripheralAddress & 0xFF) + 1);
			// Setting the low bit selects the read direction for the repeated slave address.
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.TargetMemory, (Application.Settings.Current.SlaveAddress << 1) | 0x01);

			// Writing chip peripheral address
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, Application.Settings.Current.PeripheralAddress & 0xFF);
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.TargetMemory, 0x03);
			// Check I2C status
			sequences.AddSequence(CommandSequence.Polling, DebugIfCommand.TargetMemory, 0x00, dataMask);
			// Reading and Stop
			sequences.AddLoopSequence((transferSize - 1), 5);
			// Writing chip peripheral address
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, Application.Settings.Current.PeripheralAddress & 0xFF);
			// These five steps form the read loop body, which runs transferSize - 1 times. Each
			// pass writes 0x09, polls, then reads one byte into the read buffer.
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.TargetMemory, 0x09);
			// Check I2C status
			sequences.AddSequence(CommandSequence.Polling, DebugIfCommand.TargetMemory, 0x00, statusMask);
			// Reading
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, (Application.Settings.Current.PeripheralAddress & 0xFF) + 1);
			sequences.AddSequence(CommandSequence.ToBuffer, DebugIfCommand.TargetMemory);

			// Writing chip peripheral address
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, Application.Settings.Current.PeripheralAddress & 0xFF);
			// The last byte is read after control value 0x1D, so the list yields transferSize
			// bytes in total: 63 from the loop and 1 here for a 64-byte chunk.
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.TargetMemory, 0x1D);
			// Check I2C status
			sequences.AddSequence(CommandSequence.Polling, DebugIfCommand.TargetMemory, 0x00, statusMask);
			// Writing chip peripheral address
			sequences.AddSequence(CommandSequence.Write, DebugIfCommand.AddressLow, (Application.Settings.Current.PeripheralAddress & 0xFF) + 1);
			sequences.AddSequence(CommandSequence.ToBuffer, DebugIfCommand.TargetMemory);

			// End Sequence
			sequences.EndSequence();

			return sequences;
		}
    }
}
