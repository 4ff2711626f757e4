/*
 * Emulates a debug adapter in memory. Register and memory accesses land in byte arrays. Sequence
 * interprets the byte-coded step lists that SequenceList builds and turns each step into HostWrite
 * or HostRead calls on those arrays. It takes bytes in order from the caller's write buffer and
 * appends read results to a read buffer. Buffer transfers, Open and clock settings do nothing and
 * report success, and ProgrammerControl returns fake progress after a delay.
 */
using System;
using System.IO;

namespace Branoria.MtLoader.DebugAdapter
{
	class MockAdapter : IDebugAdapter
	{
		/// <summary>
		/// 64 KiB of target memory, indexed by the full 16-bit value from Address.
		/// </summary>
		readonly private byte[] targetMemory = new byte[65536];
		/// <summary>
		/// Both register files have 256 entries and are indexed by AddressLow alone.
		/// </summary>
		readonly private byte[] cpuRegister = new byte[256];
		readonly private byte[] debugRegister = new byte[256];
		/// <summary>
		/// Holds the last byte written for every other command, indexed by the command's numeric
		/// value, so that value must be below 8. Slots 2 and 3 also supply the address used for the
		/// arrays above.
		/// </summary>
		readonly private byte[] commands = new byte[8];
		/// <summary>
		/// Fake progress that accumulates across ProgrammerControl calls.
		/// </summary>
		private int progress;

		public void Dispose() { }

		public bool HostRead(DebugIfCommand command, out int data)
		{
			// Register reads use only the low address byte and memory reads use the 16-bit
			// address. Any other command reads back its last written byte. The result is always
			// true.
			switch (command)
			{
				case DebugIfCommand.CpuRegister:
					data = cpuRegister[AddressLow];
					break;
				case DebugIfCommand.DebugRegister:
					data = debugRegister[AddressLow];
					break;
				case DebugIfCommand.TargetMemory:
					data = targetMemory[Address];
					break;
				default:
					data = commands[(int)command];
					break;
			}
			return true;
		}

		public bool HostWrite(DebugIfCommand command, int data)
		{
			// Routes writes the same way as HostRead and keeps only the low byte, so writing 0x1FF
			// stores 0xFF.
			switch (command)
			{
				case DebugIfCommand.CpuRegister:
					cpuRegister[AddressLow] = (byte)data;
					break;
				case DebugIfCommand.DebugRegister:
					debugRegister[AddressLow] = (byte)data;
					break;
				case DebugIfCommand.TargetMemory:
					targetMemory[Address] = (byte)data;
					break;
				default:
					commands[(int)command] = (byte)data;
					break;
			}
			return true;
		}

		public bool Open()
		{
			return true;
		}

		public void SetDebugClock(uint clock) { }

		public bool Sequence(
			int repeat,
			SequenceList sequences,
			byte[] writeBuffer,
			byte[] readBuffer)
		{
			var wBuffer = new MemoryStream(writeBuffer);
			var rBuffer = new MemoryStream();

			// Each repeat may run at most 1024 steps before the rest of the list is cut off.
			Sequence(repeat, sequences, wBuffer, rBuffer, 1024);

			// GetBuffer returns the stream's whole backing array, which can be longer than the
			// data, so only Length bytes are copied. readBuffer must hold at least that many bytes
			// or BlockCopy throws.
			if (rBuffer.Length > 0)
				Buffer.BlockCopy(rBuffer.GetBuffer(), 0, readBuffer, 0, (int)rBuffer.Length);

			return true;
		}

		/// <summary>
		/// Runs the list repeat times and returns the total number of list bytes consumed, which
		/// the Loop case uses to jump past a loop body. sequenceMax limits steps, not bytes, per
		/// pass. count keeps the AddressTo running value across repeats.
		/// </summary>
		private int Sequence(
			int repeat,
			SequenceList sequences,
			MemoryStream writeBuffer,
			MemoryStream readBuffer,
			int sequenceMax)
		{
			int count = 0;
			int sequenceCount = 0;

			for (int r = 0; r < repeat; r++)
			{
				int n = 0;
				for (int s = 0; (s < sequenceMax) && (n < sequences.Size); s++)
				{
					// The step kind sits in the low nibble and the command in the high nibble, so
					// 0x35 splits into kind 5 and command 3.
					CommandSequence seq = (CommandSequence)(sequences.Buffer[n] & 0x0F);
					DebugIfCommand com = (DebugIfCommand)(sequences.Buffer[n] / 0x10);
					switch (seq)
					{
						// Write carries one operand byte. AddressTo, Error, Polling and Loop carry
						// two. The others carry none, which matches what AddSequence stores.
						case CommandSequence.Write:
							HostWrite(com, sequences.Buffer[n + 1]);
							n += 2;
							break;
						case CommandSequence.BufferTo:
							var wp = writeBuffer.Position;
							// Takes the next unread byte of the caller's write buffer, so the
							// buffer must be laid out in the order the steps reach it. Once the
							// stream is used up, ReadByte gives -1, which HostWrite stores as
							// 0xFF.
							int data = writeBuffer.ReadByte();
							HostWrite(com, data);
							n += 1;
							break;
						case CommandSequence.AddressTo:
							int accessSize = sequences.Buffer[n + 1];
							int offset = sequences.Buffer[n + 2];
							// Writes the running count shifted right by 8 times the first operand,
							// then adds the second operand to the count.
							HostWrite(com, count >> (8 * accessSize));
							count += offset;
							n += 3;
							break;
						case CommandSequence.Read:
							HostRead(com, out data);
							n += 1;
							break;
						case CommandSequence.ToBuffer:
							HostRead(com, out data);
							// Only ToBuffer appends to readBuffer, so the caller's read buffer
							// needs one byte for each ToBuffer step executed.
							readBuffer.WriteByte((byte)data);
							n += 1;
							break;
						case CommandSequence.Error:
							{
								int data2 = sequences.Buffer[n + 1];
								int mask = sequences.Buffer[n + 2];
								HostRead(com, out data);
								n += 3;
								// Example: a read of 0x25 with mask 0x0F passes against 0x05 but
								// throws against 0x00.
								if ((data & mask) != data2)
								{
									throw new ApplicationException(string.Format("MockAdapter Error: {0} & {1} != {2}", data, mask, data2));
								}
							}
							break;
						case CommandSequence.Polling:
							{
								int data2 = sequences.Buffer[n + 1];
								int mask = sequences.Buffer[n + 2];
								HostRead(com, out data);
								n += 3;
								// Reads once and goes on to the next step whether or not the
								// masked value matches.
								if ((data & mask) != data2)
								{
									break;
								}
							}
							break;
						case CommandSequence.Loop:
							// The operands give the repeat count and the number of following steps
							// that form the body. The body runs through a nested call on a copy
							// that starts after the Loop entry and is limited to loopSize steps. s
							// advances by loopSize so the body counts against sequenceMax. n jumps
							// by the bytes the body used so the outer pass resumes after it. Count
							// 3 with size 5 runs the next five steps three times.
							int loopCount = sequences.Buffer[n + 1];
							int loopSize = sequences.Buffer[n + 2];
							int used = 0;
							n += 3;
							for (int m = 0; m < loopCount; m++)
							{
								used = Sequence(1, sequences.Skip(n), writeBuffer, readBuffer, loopSize);
							}
							s += loopSize;
							n += used;
							break;
						case CommandSequence.End:
							// Ends this pass. The next repeat starts again at the list's first
							// byte.
							n = sequences.Size;
							break;
					}
				}
				sequenceCount += n;
			}
			return sequenceCount;
		}

		public bool WriteBuffer(byte[] buffer, int offset, int sizeToWrite)
		{
			return true;
		}

		public bool ReadBuffer(byte[] buffer)
		{
			return true;
		}

		public int ProgrammerControl(ProgrammerControlCode conrolCode, int address)
		{
			// Each call waits 100 ms and adds 5000. The two read codes reset progress and return
			// 0, while other codes return 5000, 10000 and so on.
			System.Threading.Thread.Sleep(100);
			progress += 5000;
			switch (conrolCode)
			{
				case ProgrammerControlCode.ReadProgramData:
					progress = 0;
					break;
				case ProgrammerControlCode.ReadProtocolData:
					progress = 0;
					break;
			}
			return progress;
		}
		/// <summary>
		/// Slots 2 and 3 combine low byte first, so 0x34 and 0x12 give 0x1234.
		/// </summary>
		private int Address { get => commands[2] + (commands[3] * 256); }
		private int AddressLow { get => commands[2]; }
	}
}
