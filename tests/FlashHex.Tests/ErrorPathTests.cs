/*
 * Drives the form into its failure branches and checks the text it shows for each. The server's
 * accounts start empty, so until Grant is called for 4660 every lookup in work.php, work2.php and
 * work3.php misses. Rig(0xFFFFFF) gives a device with no serial, Rig(null) gives no COM7 at all,
 * and an empty firmware folder makes work.php answer error-no-firmware. Each Rig is disposed
 * before the next is made, since they share COM7, the proxy and conf.ini.
 */
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FlashHex.Tests
{
    // The error paths the jobs rest on.
    public class ErrorPathTests
    {
        [Fact]
        public void ProgrammerNotGrantedIsRefusedOnEveryTab()
        {
            using (Rig rig = new Rig())
            {
                // With no Grant the server answers 4660 with +++0+++ or error-deactivation, and
                // the run ends on the deactivated-programmer text.
                rig.Click("button_start");
                rig.WaitForThread("BaseThread");
                Assert.Equal("Программатор деактивирован (прошивка невозможна)", rig.Text("label_info"));

                rig.Get<TabControl>("tabControl1").SelectedIndex = 2;
                // The label starts as "..." and is filled only after the tab is selected, so the
                // test pumps until it changes; 4660 can only come from the programmer's own reply,
                // since the server gives none here.
                rig.WaitFor(() => rig.Text("label_InfoWR") != "...");
                Assert.Equal("Программатор деактивирован (прошивка невозможна)\nSERIAL = 4660", rig.Text("label_InfoWR"));

                rig.Get<TabControl>("tabControl1").SelectedIndex = 1;
                rig.Get<ComboBox>("comboBox_deviceGS").SelectedIndex = 0;
                rig.Click("button_GetSerialDevice");
                // work2.php with no account answers error-0, which the test expects to surface as
                // the no-rights message box.
                Assert.Equal(new[] { "У вас нет прав производить данную операцию" }, rig.Messages);
            }
        }

        [Fact]
        public void FlashingStopsOnADeviceWithoutSerialNoProgrammerOrNoFirmware()
        {
            using (Rig rig = new Rig(0xFFFFFF))
            {
                // Granted, yet the device reports FFFFFF, a device with no serial, so the run must
                // stop on the not-ready text.
                rig.Server.Grant(Rig.ProgrammerSerial, 1, 0);
                rig.Click("button_start");
                rig.WaitForThread("BaseThread");
                Assert.Equal("Прошиваемое устройство не готово для записи. Ошибка!", rig.Text("label_info"));
            }
            using (Rig rig = new Rig(null))
            {
                rig.Click("button_start");
                rig.WaitForThread("BaseThread");
                // With no COM7 the form finds no programmer.
                Assert.Equal("Программатор не найден", rig.Text("label_info"));

                // A big packet that no try gets through ends the write as failed, not as done.
                ArrayList packets = rig.Form.ConvertDSMasBigPacket(new[] { "000000000102030405060708" });
                // AllPacketsOnDevice runs on a worker while WaitFor keeps pumping this thread's
                // messages, so the label updates the worker hands to the form's thread can go
                // through.
                Thread worker = new Thread(() => rig.Form.AllPacketsOnDevice(packets, 1));
                worker.Start();
                rig.WaitFor(() => !worker.IsAlive);
                Assert.Equal("Ошибка записи.", rig.Text("label_info"));
            }
            // work.php answers error-no-firmware when <td>-<tpl>.hex is missing from the folder,
            // and the form is expected to report that as a connection error.
            using (Rig rig = new Rig(firmware: Directory.CreateDirectory("nofirmware").FullName))
            {
                rig.Server.Grant(Rig.ProgrammerSerial, 1, 0);
                rig.Click("button_start");
                rig.WaitFor(() => rig.Get<Button>("button_tdsel").Visible);
                rig.Get<ComboBox>("comboBox_typepl").SelectedIndex = 0;
                rig.Click("button_tdsel");
                rig.WaitForThread("BaseThread");
                Assert.Equal("Ошибка получения данных. Проверьте подключение к Интернету", rig.Text("label_info"));
                // The programmer writes image.bin only on a 14 that follows a 03 or data packets;
                // Rig deletes it first, so its absence means no such 14 came.
                Assert.False(File.Exists(rig.ImageFile));
            }
        }
    }
}
