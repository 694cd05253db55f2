/*
 * Tests the device layer on raw bytes: STBL packet checks, CDES splitting and reassembly of
 * messages, GAP advertising entries, and VSM transfer-initiate and record decoding. Buffers are
 * built by hand or from the matching Encode methods and then altered one field at a time. A nested
 * collection runs a whole transfer from a record file through Dongle_Stand_In over its
 * pseudo-terminal to BT_Modem, both complete and canceled by the monitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Device_Interface;
using Device_Stand_In;
using Vet_Data;
using Xunit;

namespace VetDataCapture.Tests
{
	public class DeviceInterfaceTests
	{
		/// <summary>
		/// Get_Fake_Modem runs only when no instance exists, so a modem left by an earlier test is
		/// kept.
		/// </summary>
		public DeviceInterfaceTests()
		{
			// CDES logs through the modem made last.
			if (BT_Modem.m_instance == null)
			{
				BT_Modem.Get_Fake_Modem();
			}
		}

		/// <summary>
		/// Layout: byte 0 index, byte 1 count, byte 2 data length, data from byte 3, checksum in
		/// byte 19, 20 bytes in all; data over 16 bytes makes Array.Copy throw.
		/// </summary>
		private static byte[] Packet(byte index, byte count, byte[] data, byte checksum)
		{
			var buffer = new byte[20];
			buffer[0] = index;
			buffer[1] = count;
			buffer[2] = (byte)data.Length;
			Array.Copy(data, 0, buffer, 3, data.Length);
			buffer[19] = checksum;
			return buffer;
		}

		[Fact]
		public void StblPacketRejectsWrongSizeLengthChecksumAndIndex()
		{
			byte sum = 0;
			// 0x10 + 0x20 + 0xD0 = 0x100, which is zero in a byte; with 0xD1 the sum is 0x101, and
			// that packet is rejected. A 19-byte buffer is rejected for its size.
			Assert.NotNull(STBL_Packet.RX_Factory(Packet(1, 1, new byte[] { 0x10, 0x20 }, 0xD0), ref sum));
			Assert.Null(STBL_Packet.RX_Factory(new byte[19], ref sum));
			Assert.Null(STBL_Packet.RX_Factory(Packet(1, 1, new byte[] { 0x10, 0x20 }, 0xD1), ref sum));

			var tooLong = Packet(1, 1, new byte[0], 0);
			// A length byte of 17 exceeds the 16-byte data field.
			tooLong[2] = 17;
			Assert.Null(STBL_Packet.RX_Factory(tooLong, ref sum));

			// sum is passed by ref and may carry a value over from earlier calls, so it is reset;
			// 0x10 + 0xF0 again gives 0x100, leaving only index 0 and index 3 of 2 to cause the
			// rejection.
			sum = 0;
			Assert.Null(STBL_Packet.RX_Factory(Packet(0, 1, new byte[] { 0x10 }, 0xF0), ref sum));
			sum = 0;
			Assert.Null(STBL_Packet.RX_Factory(Packet(3, 2, new byte[] { 0x10 }, 0xF0), ref sum));
		}

		[Fact]
		public void CdesReassemblesAMessageOverSixteenBytes()
		{
			var message = Enumerable.Range(1, 40).Select(i => (byte)(i * 7)).ToArray();
			var packets = CDES.Encode(message);
			// 40 bytes are split into three packets.
			Assert.Equal(3, packets.Length);

			var cdes = new CDES();
			byte[] output = null;
			// Only the first packet of the message returns true; output stays null until the last
			// packet completes the message.
			Assert.True(cdes.Decode(packets[0].Buffer, out output));
			Assert.Null(output);
			Assert.False(cdes.Decode(packets[1].Buffer, out output));
			Assert.False(cdes.Decode(packets[2].Buffer, out output));
			Assert.Equal(message, output);
		}

		[Fact]
		public void CdesDropsAMessageWithACorruptOrOutOfOrderPacket()
		{
			var message = Enumerable.Range(1, 40).Select(i => (byte)i).ToArray();
			var packets = CDES.Encode(message);
			var cdes = new CDES();
			byte[] output;

			// Packet 1 is skipped, so no message is produced; the next run starts again at packet
			// 0 but flips a data byte in packet 1.
			cdes.Decode(packets[0].Buffer, out output);
			cdes.Decode(packets[2].Buffer, out output);
			Assert.Null(output);

			var corrupt = (byte[])packets[1].Buffer.Clone();
			corrupt[5] ^= 0xFF;
			cdes.Decode(packets[0].Buffer, out output);
			cdes.Decode(corrupt, out output);
			cdes.Decode(packets[2].Buffer, out output);
			Assert.Null(output);
		}

		[Fact]
		public void GapParserReadsTheCompleteNameAndStopsAtATruncatedEntry()
		{
			var name = Encoding.ASCII.GetBytes("VSM\0");
			// Each entry is a length byte covering type and data, then the type: a flags entry (2,
			// 0x01, 0x06) and a complete-local-name entry (type 0x09) whose trailing NUL is
			// dropped from the result.
			var data = new byte[] { 2, 0x01, 0x06, (byte)(name.Length + 1), 0x09 }.Concat(name).ToArray();
			Assert.Equal("VSM", GAP_Advertise_Body_Parser.Read_Complete_Local_Name(data));

			// Length 9 promises eight more bytes, but only 'V' follows, so only the flags entry is
			// read and no name is found.
			var truncated = new byte[] { 2, 0x01, 0x06, 9, 0x09, (byte)'V' };
			Assert.Single(GAP_Advertise_Body_Parser.Read_Entries(truncated));
			Assert.Null(GAP_Advertise_Body_Parser.Read_Complete_Local_Name(truncated));
		}

		[Fact]
		public void VsmTransferInitiateIsCheckedForSizeChecksumRevisionAndCount()
		{
			var vsm = new VSM_Transfer_Protocol();
			VSM_Transfer_Protocol.VSM_Transfer_Initiate_Data data;
			Assert.True(vsm.Decode_Transfer_Initiate(VSM_Transfer_Protocol.Encode_Transfer_Initiate(300), out data));
			Assert.Equal(300, data.number_of_records);

			var badChecksum = VSM_Transfer_Protocol.Encode_Transfer_Initiate(12);
			// Byte 6 is raised by one; a 6-byte buffer is refused for its size.
			badChecksum[6]++;
			Assert.False(vsm.Decode_Transfer_Initiate(badChecksum, out data));
			Assert.False(vsm.Decode_Transfer_Initiate(new byte[6], out data));

			var revision = VSM_Transfer_Protocol.Encode_Transfer_Initiate(12);
			revision[5] = 4;
			revision[6]--;
			Assert.False(vsm.Decode_Transfer_Initiate(revision, out data));

			// Starting from an encoding of 960, byte 2 is raised and byte 6 lowered by one each;
			// the decoder must refuse the result.
			var tooMany = VSM_Transfer_Protocol.Encode_Transfer_Initiate(960);
			tooMany[2]++;
			tooMany[6]--;
			Assert.False(vsm.Decode_Transfer_Initiate(tooMany, out data));
		}

		[Fact]
		public void VsmDecodesRecordFieldsInTheirUnitsAndDropsAnUnknownType()
		{
			var vsm = new VSM_Transfer_Protocol();
			var records = new List<Record3>();
			vsm.VSM_Record += (handle, raw) => records.Add(raw.Generate_Record());
			// Little-endian fields as asserted below: bytes 2–5 give 16 seconds after the Unix
			// epoch, byte 6 value 1 gives Large, then systolic 120, diastolic 80, mean 93, heart
			// rate 0x012C = 300, SpO2 97, temperature 0x0181 = 385 tenths = 38.5 °C, error 2.
			var record = new byte[] { 3, 3, 0x10, 0, 0, 0, 1, 120, 0, 80, 0, 93, 0, 0x2C, 0x01, 97, 0x81, 0x01, 2 };

			// After only the first 10 bytes no record comes out; Decode holds the partial input
			// until the rest arrives.
			vsm.Decode(record.Take(10).ToArray());
			Assert.Empty(records);
			vsm.Decode(record.Skip(10).ToArray());

			var decoded = Assert.Single(records);
			Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 16, DateTimeKind.Utc), decoded.Timestamp);
			Assert.Equal(AnimalClassification.Large, decoded.AnimalType);
			Assert.Equal((120, 80, 93, 300, 97), (decoded.Systolic, decoded.Diastolic, decoded.MeanArterialPressure, decoded.HR, decoded.SpO2));
			Assert.Equal(38.5m, decoded.CelsiusTemperature);
			Assert.Equal(2, decoded.ErrorData);

			// A leading type byte of 9 makes the record unknown, so no second record is added.
			vsm.Decode(new byte[] { 9 }.Concat(record).ToArray());
			Assert.Single(records);
		}

		[Collection("Modem")]
		public class ModemTests
		{
			private static (List<(int Received, int Total)> Progress, Record3[] Records, Report_Complete_Code Code) TransferThroughStandIn(Record3[] records, int cancelAfter)
			{
				var standIn = new Dongle_Stand_In(records, cancelAfter);
				var path = standIn.Open();
				new Thread(standIn.Serve) { IsBackground = true }.Start();
				Environment.SetEnvironmentVariable("VSM_MODEM_PORT", path);
				var modem = BT_Modem.Get_First();
				try
				{
					Assert.Equal(path, modem.Com_Port);
					var progress = new List<(int, int)>();
					var done = new ManualResetEventSlim();
					Record3[] received = null;
					var code = Report_Complete_Code.Normal;
					modem.Register_Callbacks(
						total => progress.Add((0, total)),
						(count, total) => progress.Add((count, total)),
						(result, complete) => { received = result; code = complete; done.Set(); },
						() => { });

					modem.Start_Device_Scan();
					Thread.Sleep(200);
					var device = modem.Stop_Device_Scan().Single(d => d.name == Dongle_Stand_In.MONITOR_NAME);
					Assert.True(modem.Connect(device));
					Assert.True(done.Wait(10000));
					return (progress, received, code);
				}
				finally
				{
					modem.Dispose();
					standIn.Close();
					Environment.SetEnvironmentVariable("VSM_MODEM_PORT", null);
				}
			}

			[Fact]
			public void RealModemReceivesTheRecordsOfARecordFileThroughTheStandIn()
			{
				var records = Record_Master.Read_Records("fake_data.bin");
				var result = TransferThroughStandIn(records, -1);

				Assert.Equal(Report_Complete_Code.Normal, result.Code);
				Assert.Equal(records, result.Records);
				Assert.Equal((0, records.Length), result.Progress.First());
				Assert.Equal((records.Length, records.Length), result.Progress.Last());
			}

			[Fact]
			public void TransferCancelledByTheMonitorEndsCanceledWithTheRecordsSoFar()
			{
				var records = Record_Master.Read_Records("fake_data.bin");
				// With a cancel after 5 records, the completion reports Canceled with exactly the
				// first five records of the file.
				var result = TransferThroughStandIn(records, 5);

				Assert.Equal(Report_Complete_Code.Canceled, result.Code);
				Assert.Equal(records.Take(5), result.Records);
			}
		}
	}
}
