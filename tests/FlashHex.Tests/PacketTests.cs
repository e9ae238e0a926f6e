using System;
using System.Collections;
using System.Linq;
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
                    Assert.Equal(new byte[] { 0x1B, 0x53, (byte)((7 + 12 * count) >> 8), (byte)(7 + 12 * count), 0, 0, 4, (byte)(p + 1) }, packet.Take(8));
                    Assert.Equal(packet[packet.Length - 1], new TranslatorInfo().CalcCrc(packet, 2, packet.Length - 3));
                    for (int r = 0; r < count; r++, record++)
                    {
                        Assert.Equal(records[record], BitConverter.ToString(packet, 8 + 12 * r, 12).Replace("-", ""));
                    }
                }
            }
        }

        [Fact]
        public void GetSerialNumberReadsTheSerialBigEndianAndTheKeyLittleEndian()
        {
            using (Rig rig = new Rig(0x123456))
            {
                TranslatorInfo programmer = new TranslatorInfo();
                Assert.Equal(1, programmer.FindTranslator(7));

                Assert.Equal(new[] { 0x123456, 0x01563412 }, programmer.GetSerialNumber());
                programmer.ComPort.Close();
            }
        }
    }
}
