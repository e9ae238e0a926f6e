/*
 * Checks the packet layer beneath flashing: how MainForm.ConvertDSMasBigPacket splits records into
 * numbered, length-prefixed packets closed by an XOR byte, how the form's acknowledgement check
 * and TranslatorInfo's echo check differ on a line that only echoes, and the byte order
 * GetSerialNumber reads. The echo test runs its own socat with cat as COM8, so it needs neither
 * Rig nor the Programmer.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ClassLibrary1;
using FlashHex2;
using Xunit;

namespace FlashHex.Tests
{
    // The packet rules the flashing rests on.
    public class PacketTests
    {
        [Fact]
        public void BigPacketsHoldAtMost120RecordsWithLengthSequenceAndXor()
        {
            // 250 records of 12 bytes each (eight hex digits of address, eight data bytes) split
            // as 120, 120 and 10, hence three packets.
            string[] records = Enumerable.Range(0, 250).Select(i => i.ToString("X8") + "0102030405060708").ToArray();
            using (MainForm form = new MainForm())
            {
                ArrayList packets = form.ConvertDSMasBigPacket(records);

                Assert.Equal(3, packets.Count);
                int record = 0;
                for (int p = 0; p < 3; p++)
                {
                    byte[] packet = (byte[])packets[p];
                    int count = p < 2 ? 120 : 10;
                    Assert.Equal(9 + 12 * count, packet.Length);
                    // For 120 records the packet is 9 + 1440 = 1449 bytes and the length field 7 +
                    // 1440 = 1447 = 05 A7, the packet length less 2, as the Programmer's framing
                    // expects; byte 6 is command 04 and byte 7 the sequence number from 1.
                    Assert.Equal(new byte[] { 0x1B, 0x53, (byte)((7 + 12 * count) >> 8), (byte)(7 + 12 * count), 0, 0, 4, (byte)(p + 1) }, packet.Take(8));
                    // The last byte must equal CalcCrc over bytes 2 to Length-2, the span the
                    // Programmer XORs before it takes an 04 or 05 packet.
                    Assert.Equal(packet[packet.Length - 1], new TranslatorInfo().CalcCrc(packet, 2, packet.Length - 3));
                    for (int r = 0; r < count; r++, record++)
                    {
                        Assert.Equal(records[record], BitConverter.ToString(packet, 8 + 12 * r, 12).Replace("-", ""));
                    }
                }
            }
        }

        // On a line that echoes what it is sent (socat and cat as COM8): the library's packet check
        // takes the echo, the form's big packet check wants the programmer's acknowledgement.
        [Fact]
        public void AnEchoPassesTheEchoCheckButDoesNotAcknowledgeABigPacket()
        {
            // Deleted so the wait below sees this socat's link, not a stale one.
            File.Delete("COM8");
            using (Process line = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=COM8 EXEC:cat") { UseShellExecute = false }))
            using (MainForm form = new MainForm())
            {
                while (!File.Exists("COM8"))
                {
                    Thread.Sleep(20);
                }
                TranslatorInfo echo = (TranslatorInfo)Rig.Field(form, "CurrTr");
                Assert.Equal(0, echo.InitComPort(8));

                // cat sends the packet straight back; that echo is not the eight-byte 1B 53 00 00
                // 04 <seq> 1B 45 acknowledgement, so -1 is expected.
                Assert.Equal(-1, form.OprosBigPacket((byte[])form.ConvertDSMasBigPacket(new[] { "000000000102030405060708" })[0], 1));
                // Lets the rest of the echo arrive, then drops it, or the next check would read
                // the big packet's bytes.
                Thread.Sleep(100);
                echo.ComPort.DiscardInBuffer();
                // A 16-byte packet with length field 0E (16 - 2) and command 03; the echo check is
                // expected to accept its echo and give 1.
                Assert.Equal(1, echo.OprosOnePacket(new byte[] { 0x1B, 0x53, 0x00, 0x0E, 0, 0, 0x03, 0, 0, 0, 0, 0, 0, 0, 0x1B, 0x45 }));
                echo.ComPort.Close();
                line.Kill();
                line.WaitForExit();
            }
        }

        [Fact]
        public void GetSerialNumberReadsTheSerialBigEndianAndTheKeyLittleEndian()
        {
            using (Rig rig = new Rig(0x123456))
            {
                TranslatorInfo programmer = new TranslatorInfo();
                Assert.Equal(1, programmer.FindTranslator(7));

                // The programmer answers 28 with 12 34 56 and then hardware byte 01; the serial is
                // the three bytes read big-endian, the key all four read little-endian: 01563412.
                Assert.Equal(new[] { 0x123456, 0x01563412 }, programmer.GetSerialNumber());
                programmer.ComPort.Close();
            }
        }
    }
}
