/*
 * Runs each user job end to end: a click on the real form talks to the Programmer process over
 * COM7 and to the Server through the proxy. The test then checks the form's controls, the Server's
 * counters read back through work3.php, and the image the programmer saved. Grant sets the stocks
 * each test starts from, so the figures asserted at the end are those stocks after the job's
 * requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ClassLibrary1;
using Xunit;

namespace FlashHex.Tests
{
    // One test a job, through the real form, the programmer stand-in and a granted server stand-in.
    public class JobTests
    {
        [Fact]
        public void RemoteFlashingWritesTheServersFirmware()
        {
            using (Rig rig = new Rig())
            {
                // Three firmware downloads, no serial requests.
                rig.Server.Grant(Rig.ProgrammerSerial, 3, 0);
                rig.Click("button_start");
                rig.WaitFor(() => rig.Get<Button>("button_tdsel").Visible);
                Assert.False(rig.Get<Button>("button_tdsel").InvokeRequired, "Continue must be a window of the form's thread, or nobody can click it");
                rig.Get<TabControl>("tabControl1").SelectedIndex = 2;
                // While the run holds the programmer, the Information tab shows the
                // information-error text instead of figures.
                Assert.Equal("Ошибка получения информации", rig.Text("label_InfoWR"));
                Assert.False(rig.Get<Button>("button_GetSerialDevice").Enabled, "the programmer is the run's until it ends");
                rig.Get<TabControl>("tabControl1").SelectedIndex = 0;
                rig.Click("button_tdsel");
                // With no board type chosen, Continue only shows a message and the run keeps
                // waiting, so the same click can be repeated below.
                Assert.Equal(new[] { "Вы не выбрали тип платы!" }, rig.Messages);
                // The fetch at the end asks for td=1&tpl=1 and expects the same records, so this
                // choice must lead to firmware/1-1.hex in Rig's firmware folder.
                rig.Get<ComboBox>("comboBox_typepl").SelectedIndex = 1;
                rig.Click("button_tdsel");
                rig.WaitForThread("BaseThread");

                Assert.Equal("Успешно завершено", rig.Text("label_info"));
                Assert.True(rig.Get<Button>("button_GetSerialDevice").Enabled);
                Assert.False(rig.Get<ComboBox>("comboBox_typedev").Visible);
                // A full-width progress panel means the bar reached its end.
                Assert.Equal(rig.Get<Panel>("panel_progressbase").Width, rig.Get<Panel>("panel_progress").Width);
                // Stock 3 became 2, serials untouched and served 1: exactly one work.php answer
                // carried firmware, since the iga check never changes the counts.
                Assert.Equal("2|0|1", rig.Fetch("work3.php?op=3&s=4660"));
                // This fetch downloads again (stock drops to 1 after the assert above) and keeps
                // the part between the first and second "+++", the records joined with <br>.
                string records = rig.Fetch("work.php?sn=0&spk=0&snp=4660&td=1&tpl=1").Split(new[] { "+++" }, StringSplitOptions.None)[1];
                // The programmer appends each data packet's bytes from 8 up to the XOR byte,
                // skipping a packet whose sequence number equals the previous one's, and saves
                // them on 14, so the image is the records back to back; both sides are compared as
                // uppercase hex without separators.
                Assert.Equal(records.Replace("<br>", ""), BitConverter.ToString(File.ReadAllBytes(rig.ImageFile)).Replace("-", ""));
            }
        }

        [Fact]
        public void StopWhileChoosingTheDeviceResetsTheWindow()
        {
            using (Rig rig = new Rig())
            {
                rig.Server.Grant(Rig.ProgrammerSerial, 3, 0);
                rig.Click("button_start");
                rig.WaitFor(() => rig.Get<Button>("button_tdsel").Visible);
                // Stop is clicked while the form waits for the board choice.
                rig.Click("button_stop");
                rig.WaitForThread("StopThread");

                Assert.False(rig.Get<ComboBox>("comboBox_typedev").Visible);
                Assert.False(rig.Get<ComboBox>("comboBox_typepl").Visible);
                Assert.False(rig.Get<Button>("button_tdsel").Visible);
                Assert.Equal("", rig.Text("label_bigstep"));
                // "3|0|0": nothing was downloaded, so the stop came before any firmware request
                // that counts.
                Assert.Equal("3|0|0", rig.Fetch("work3.php?op=3&s=4660"));
            }
        }

        [Fact]
        public void SerialNumberIsWrittenIntoTheProgrammer()
        {
            using (Rig rig = new Rig(0xFFFFFF))
            {
                // No firmware stock, five serial requests; the device starts without a serial.
                rig.Server.Grant(Rig.ProgrammerSerial, 0, 5);
                rig.Get<TabControl>("tabControl1").SelectedIndex = 1;
                rig.Click("button_GetSerialDevice");
                Assert.Equal(new[] { "Необходимо выбрать тип устройства, для которого запрашивается серийный номер" }, rig.Messages);
                // The serial 0x700001 read back below is the server's counter for t other than
                // "0", so this choice sends such a t.
                rig.Get<ComboBox>("comboBox_deviceGS").SelectedIndex = 1;
                rig.Click("button_GetSerialDevice");

                // Last, because the first entry is the no-device-type message from the click
                // before.
                Assert.Equal("Серийник установлен во временное хранилище! Теперь следует прошить устройство.", rig.Messages.Last());
                // The server's op=2 call lowers the stock from 5 to 4 and answers "4", which the
                // label ends with.
                Assert.EndsWith(Environment.NewLine + "Осталось запросов серийного номера: 4", rig.Text("label_infopsn"));
                TranslatorInfo programmer = new TranslatorInfo();
                Assert.Equal(1, programmer.FindTranslator(7));
                // The programmer keeps what command 0A writes, so reading 0x700001 back shows the
                // form wrote the server's first serial into the device.
                Assert.Equal(0x700001, programmer.GetSerialNumber()[0]);
                programmer.ComPort.Close();
            }
        }

        [Fact]
        public void InformationTabShowsTheServersFigures()
        {
            using (Rig rig = new Rig())
            {
                rig.Server.Grant(Rig.ProgrammerSerial, 5, 7);
                rig.Get<TabControl>("tabControl1").SelectedIndex = 2;
                rig.WaitFor(() => rig.Text("label_InfoWR") != "...");

                // work3.php answers "5|7|0" (stock, serial stock, served); the label lists served
                // first, then the two stocks, then the programmer serial.
                Assert.Equal("Прошивка: 0\nЗапас прошивок: 5\nЗапас запросов серийного номера: 7\nSN: 4660", rig.Text("label_InfoWR"));
            }
        }

        [Fact]
        public void BaseProcessFlashesTheLocalHexFile()
        {
            using (Rig rig = new Rig())
            {
                // Two data records, four bytes at 0x10 and six at 0x20, then the end record.
                File.WriteAllLines("1.hex", new[] { ":0400100001020304E2", ":06002000AABBCCDDEEFFDF", ":00000001FF" });
                // Deleted so the lines checked below come from this run alone.
                File.Delete("on.txt");
                // BaseProcess runs off the form's thread, as in a real run, while WaitFor pumps
                // this one.
                Thread worker = new Thread(rig.Form.BaseProcess);
                worker.Start();
                rig.WaitFor(() => !worker.IsAlive);

                Assert.Equal("Успешно завершено", rig.Text("label_info"));
                string[] dump = File.ReadAllLines("on.txt");
                // One line per four-byte block: 0x10, 0x20 and 0x24.
                Assert.Equal(3, dump.Length);
                // Each byte is written in hex with no leading zero and a trailing space; the 10
                // before 1B 45 equals the XOR of 04 00 10 01 02 03 04.
                Assert.Equal("1B 53 0 0 4 0 10 1 2 3 4 10 1B 45 ", dump[0]);
                // Each block is a two-byte big-endian address and four bytes; 0x26 and 0x27, not
                // set by the file, come out as FF.
                Assert.Equal(new byte[] { 0x00, 0x10, 1, 2, 3, 4, 0x00, 0x20, 0xAA, 0xBB, 0xCC, 0xDD, 0x00, 0x24, 0xEE, 0xFF, 0xFF, 0xFF }, File.ReadAllBytes(rig.ImageFile));
            }
        }
    }
}
