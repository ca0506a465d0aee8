/*
 * Drives a firmware download over a serial port with a polling state machine built on YMODEM
 * framing: SOH/STX blocks, block-number complements and CRC-16. Each pass of DoTransfer's loop
 * moves the bytes waiting on the port into a queue, and the current state then consumes from that
 * queue. The states wait for a banner, send an update command, wait for a ready text and a start
 * byte, send a header block, then send 1024-byte blocks one per accepted ACK, and finish with EOT.
 * The packet builders frame the data and ComputeCRC fills their last two bytes. Progress goes to
 * the caller's BackgroundWorker, and 30 seconds without a send ends the loop with false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace YMODEM
{
    class YModem
    {
		/// <summary>
		/// Stages of DoTransfer's loop; state_after_ack holds the stage that follows the next
		/// accepted ACK.
		/// </summary>
		public enum State
		{
			WaitForDebugScreenReady,
			WaitForDebugScreenReady2,
			Idle,
			WaitForInitializationReady,
			WaitForInitiation,
			WaitForAck,
			Transfering,
			EndTransfer,
			WaitForEndTransferReply,
			EndBatchTransfer,
			WaitForEndBatchTransferReply,
			SendTerminator,
			Exit
		}

		public class ProgressEventArgs : EventArgs
		{
			public int TotalBytes { get; set; }
			public int BytesSoFar { get; set; }
			public int RetriesSoFar { get; set; }
			public string transferString { get; set; }
		}

		#region Properties

		private SerialPort _port;
		#endregion

		/// <summary>
		/// Nothing here opens or configures the port; that is left to the caller.
		/// </summary>
		public YModem(SerialPort port)
		{
			_port = port;
		}

		/// <summary>
		/// Blocks the calling thread until the loop ends, and returns true only when the device
		/// answers the final EOT. ReportProgress throws unless bw has WorkerReportsProgress set.
		/// </summary>
		public bool SendFile(bool restartAfterTransfer, string filename, byte[] bytes, BackgroundWorker bw)
        { 
				return DoTransfer(restartAfterTransfer, filename, bytes, bw);
		}

		private bool DoTransfer(bool restartAfterTransfer, string filename, byte[] bytes, BackgroundWorker bw)
		{
			State state = State.WaitForDebugScreenReady;
			State state_after_ack = State.Idle;
			byte[] last_packet_sent = null;
			int bytesSent = 0;
			int packetNumber = 1;
			string file = Path.GetFileName(filename);
			bool transferDone = false;
			bool transferSuccessful = false;
			bool crcMode = false;
			// timeOfEvent is reset on each send, so the timeout measures 30 seconds since the last
			// transmission. The initial wait for the banner also counts against it.
			DateTime timeOfEvent = DateTime.Now;
			TimeSpan timeout = TimeSpan.FromSeconds(30);
			Queue<byte> q = new Queue<byte>();

			bool wait = false;
			int retries = 0;
			while (!transferDone)
			{
				// Moves everything the driver holds into q on each pass, so the states can match
				// text that arrived across several reads.
				if (_port.IsOpen && _port.BytesToRead > 0)
				{
					byte[] data = new byte[_port.BytesToRead];
					_port.Read(data, 0, data.Length);
					foreach (byte d in data)
						q.Enqueue(d);
				}

				switch (state)
				{
					case State.WaitForDebugScreenReady:
						// Slides a 20-byte window along the queue one byte at a time until it
						// starts with twenty '=' characters; with fewer than 20 bytes it waits for
						// the next pass. On a match, the rest of the screen is dropped from both
						// the port and the queue, so it is not taken as a reply to the command
						// sent next.
						while (q.Count >= 20)
						{
							var test = new string(Encoding.ASCII.GetChars(q.ToArray()));
							if (test.Substring(0, 20).Equals("===================="))
							{
								Thread.Sleep(10);
                                _port.DiscardInBuffer();
                                q.Clear();
								state = State.Idle;
								break;
							}
							else
							{
								q.Dequeue();
							}
						}
						break;
					case State.WaitForDebugScreenReady2:
						while (q.Count >= 7)
						{
							string test = new string(Encoding.ASCII.GetChars(q.ToArray()));
							test = test.Substring(0, 7);
							if(test.Contains("Updating RCD Firmware... %"))
							{
								break;
							}
							if(test.Contains("[20;55H"))
							{
								Thread.Sleep(10);
								_port.DiscardInBuffer();
								q.Clear();
								state = State.Idle;
								break;
							}
							q.Dequeue();
						}
						break;
					case State.Idle:
						Thread.Sleep(250);
						// Sends FUPDN when restartAfterTransfer is true and FUPDL otherwise, each
						// followed by CRLF.
						if(restartAfterTransfer)
						{
                            Send(_port, "FUPDN");
						}
						else
						{
                            Send(_port, "FUPDL");
						}
						state = State.WaitForInitializationReady;
						break;
					case State.WaitForInitializationReady:
						// "start image download" is exactly 20 characters, so it matches only once
						// the phrase sits at the head of the queue. Bytes after it stay queued for
						// WaitForInitiation, which drops everything up to the start byte.
						while (q.Count >= 20)
						{
							string test = new string(Encoding.ASCII.GetChars(q.ToArray()));
							if (test.Substring(0, 20).Contains("start image download"))
							{
								Thread.Sleep(10);
								state = State.WaitForInitiation;
								break;
							}
							q.Dequeue();
						}
						break;
						
					case State.WaitForInitiation:
						while (q.Count >= 1)
						{
							
							// Any other byte is discarded. A match sends header block 0 and queues
							// Transfering as the stage that follows its ACK.
							if (q.Peek() == 'C')
							{
								q.Dequeue();
								last_packet_sent = BuildHeaderPacket(file, bytes.Length);
								Send(_port, last_packet_sent);
								timeOfEvent = DateTime.Now;
								state_after_ack = State.Transfering;
								state = State.WaitForAck;
								break;
							}
							q.Dequeue();
							wait = true;
						}
						break;

					case State.WaitForAck:
						var packetSize = crcMode ? 1 : 2;    // 1 byte once in CRC mode, 2 (ACK and 'C') before
						if (q.Count >= packetSize)
						{
							byte b = q.Peek();
							if (b == 6)    // ACK
							{
								q.Dequeue();
								Trace.WriteLine("Received an ACK");

								// Before crcMode is set, the header's ACK must be followed by 'C'.
								// If another byte follows, the ACK is consumed but not accepted,
								// so the state stays WaitForAck and the stray byte is examined on
								// a later pass.
								bool ackAccepted = true;

								// enter crc mode?
								if (!crcMode)
								{
									if (q.Peek() == 'C')
									{
										Trace.WriteLine("Received 'C' crc indicator");
										q.Dequeue();
										crcMode = true;
									}
									else
									{
										Trace.WriteLine(string.Format("Received a '{0}' byte when not expected ", q.Peek()));
										ackAccepted = false;
									}
								}

								if (ackAccepted)
								{
									last_packet_sent = null;
									state = state_after_ack;
									state_after_ack = State.Idle;
								}
							}
							else if (b == 21)    // NACK
							{
								Trace.WriteLine("Received a NACK");
								q.Dequeue();
								// A NACK resends the same block, so bytesSent and packetNumber,
								// which Transfering already advanced, still match what the device
								// will acknowledge.
								Send(_port, last_packet_sent);
								timeOfEvent = DateTime.Now;
								retries++;
							}
							else if (b == 24)    // CAN
							{
								Trace.WriteLine("Received a CAN");
								q.Clear();
                                state = State.Exit;    // ends the loop on the next pass with false
							}
							else
							{
								Trace.WriteLine(string.Format("Received {0} bytes of unknown data", q.Count));
								q.Clear();
							}
							// bytesSent counts whole 1024-byte blocks once sent, so it is capped at
							// the image's size; for example, one block of a 4096-byte image reports 25.
							int percent = (int)(Math.Min(bytesSent, bytes.Length) * 100f / bytes.Length);
							bw.ReportProgress(percent, "Downloading Image to UPS - " + percent.ToString() + "%");
						}
						else
						{
							wait = true;
						}
						break;

					case State.Transfering:
						// A short final chunk is zero-padded by BuildTransferPacket. For example,
						// a 2500-byte image goes out as blocks 1, 2 and 3 at offsets 0, 1024 and
						// 2048. After the third, bytesSent is 3072, which is not below 2500, so
						// the next accepted ACK leads to EndTransfer.
						var packet = BuildTransferPacket(bytes, bytesSent, 1024, packetNumber);
						
                        last_packet_sent = packet;
						state = State.WaitForAck;

						bytesSent += 1024;
						packetNumber++;

						if (bytesSent < bytes.Length)
							state_after_ack = State.Transfering;
						else
							state_after_ack = State.EndTransfer;

						Send(_port, packet);
						timeOfEvent = DateTime.Now;
						break;

					case State.EndTransfer:
						Send(_port, (byte)4);    // EOT
						timeOfEvent = DateTime.Now;
						state = State.WaitForEndTransferReply;
						break;

					case State.WaitForEndTransferReply:
						if (q.Count >= 1)
						{
							byte b = q.Peek();
							if (b == 6 || b == 21)    // ACK or NACK
							{
								q.Dequeue();
								Trace.WriteLine("Received an EOT (N)ACK");
								q.Clear();
                                _port.ReadExisting();
								// Both an ACK and a NACK to EOT count as success. The queue and
								// the driver buffer are emptied first, so no stale bytes remain on
								// the port.
								transferSuccessful = true;
								transferDone = true;
								return transferSuccessful;
							}
							else
							{
								Trace.WriteLine(string.Format("Received {0} bytes of unknown data", q.Count));
								q.Clear();
							}
						}
						break;
					case State.Exit:
						transferDone = true;
						break;
					default:
						break;
				}

				// The check runs on every pass; wait adds a 50 ms pause only after passes that
				// found too little input.
				if ((DateTime.Now - timeOfEvent) > timeout)
				{
					transferSuccessful = false;
					transferDone = true;
				}
				else if (wait)
				{
					Thread.Sleep(50);
					wait = false;
				}
			}
			return transferSuccessful;
		}

		/// <summary>
		/// Sends a string to the file transfer program of the device you're connected to.
		/// </summary>
		private void Send(SerialPort port, string data, bool addCRLF = true)
		{
			var bytes = Encoding.ASCII.GetBytes(data + (addCRLF ? "\r\n" : string.Empty));
			port.Write(bytes, 0, bytes.Length);
		}

		private void Send(SerialPort port, byte[] data)
		{
			Trace.WriteLine(string.Format("Sending {0} Byte{1}", data.Length, data.Length == 1 ? "" : "s"));
			port.Write(data, 0, data.Length);
		}

		private void Send(SerialPort port, byte data)
		{
			Trace.WriteLine("Sending a single byte");
			port.Write(new byte[] { data }, 0, 1);
		}
		
      
		/// <summary>
		/// Builds a 133-byte block 0: SOH, 0, 0xFF, the name, a zero byte, the decimal size, then
		/// zeros. For example, "a.bin" of 2048 bytes puts the name at indices 3..7, 0 at 8 and
		/// "2048" at 9..12.
		/// </summary>
		private byte[] BuildHeaderPacket(string filename, int fileSize)
		{
            byte[] ret = new byte[128 + 5];

			ret[0] = 1;     // SOH
			ret[1] = 0;     // packet 0 for the file header
			ret[2] = 0xFF;

			// make sure to add zero's at the end so old file names are overwritten
			byte[] file = Encoding.ASCII.GetBytes(filename);
			Array.Copy(file, 0, ret, 3, file.Length);

			byte[] file_size = Encoding.ASCII.GetBytes(fileSize.ToString());
			Array.Copy(file_size, 0, ret, 3 + file.Length + 1, file_size.Length);

			// The CRC covers the 128 payload bytes at indices 3..130 and is stored high byte first
			// in indices 131 and 132.
			var crc = ComputeCRC(ret, 3, ret.Length - 2);

			ret[ret.Length - 2] = (byte)(crc >> 8);
			ret[ret.Length - 1] = (byte)(crc & 0xFF);

			return ret;
		}

		private byte[] BuildTransferPacket(byte[] fileData, int offset, int chunkSize, int packetNumber)
		{
			// A 1024-byte chunk gives a 1029-byte STX frame, and 128 gives an SOH frame; any other
			// size throws.
			byte[] ret = new byte[chunkSize + 5];

			switch (chunkSize)
			{
				case 1024:
					ret[0] = 2;     // STX
					break;
				case 128:
					ret[0] = 1;     // SOH
					break;
				default:
					throw new InvalidOperationException(string.Format("Bad chunk size of {0}", chunkSize));
			}

			// The block number wraps: packetNumber 256 gives 0x00 with complement 0xFF, and 257
			// gives 0x01 with 0xFE.
			byte blockNumber = (byte)(packetNumber & 0xFF);
			byte blockNumberComplement = (byte)~blockNumber;
			ret[1] = blockNumber;
			ret[2] = blockNumberComplement;

			// Fill the packet with data bytes
			for (var i = offset; i < offset + chunkSize && i < fileData.Length; i++)
				ret[i - offset + 3] = fileData[i];

			var packet_crc = ComputeCRC(ret, 3, ret.Length - 2);
			ret[ret.Length - 2] = (byte)(packet_crc >> 8);
			ret[ret.Length - 1] = (byte)(packet_crc & 0xFF);

			return ret;
		}

		/// <summary>
		/// Uses the same frame as the header with an empty payload: block 0, complement 0xFF, 128
		/// zero bytes and their CRC.
		/// </summary>
		private byte[] BuildTerminatorPacket()
		{
			byte[] ret = new byte[128 + 5];

			ret[0] = 1;     // SOH
			ret[1] = 0x00;
			ret[2] = 0xFF;

			var crc = ComputeCRC(ret, 3, ret.Length - 2);

			ret[ret.Length - 2] = (byte)(crc >> 8);
			ret[ret.Length - 1] = (byte)(crc & 0xFF);

			return ret;
		}

		/// <summary>
		/// Shifts the eight bits of c, most significant first, into the low end of the register,
		/// reading each one as it reaches bit 8 after a left shift of c. Whenever a 1 leaves the
		/// top bit, polynomial 0x1021 is XORed in.
		/// </summary>
		private ushort UpdateCRC(ushort c, ushort startCRC)
		{
			UInt32 l_crc = startCRC;

			for (var i = 8; --i >= 0;)
			{
				if ((l_crc & 0x8000) != 0)
				{
					l_crc = (ushort)((l_crc << 1) + ((((c = (ushort)(c << 1)) & 0x100) != 0) ? 1u : 0u));
					l_crc ^= 0x1021;
				}
				else
				{
					l_crc = (ushort)((l_crc << 1) + ((((c = (ushort)(c << 1)) & 0x100) != 0) ? 1u : 0u));
				}
			}
			return (ushort)(l_crc & 0xFFFF);
		}

		private ushort ComputeCRC(byte[] input, int startIndex, int endIndex)
		{
			// Feeding two zero bytes after the data pushes the register's contents through, which
			// gives the XMODEM-style CRC-16. For example, the single byte 0x01 leaves 0x0001; the
			// first zero byte shifts it to 0x0100, and the second shifts a 1 out of the top on its
			// last step, giving 0x1021.
			ushort crc = 0;    // initial value

			var index = startIndex;

			while (index < endIndex)
			{
				crc = UpdateCRC(input[index], crc);
				index++;
			}

			// Add in the two zeroes for the CRC byte field.
			crc = UpdateCRC(0, crc);
			crc = UpdateCRC(0, crc);

			return crc;
		}
    }
}
