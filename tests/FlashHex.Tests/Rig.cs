/*
 * xUnit parallelism is switched off for the assembly because every test shares the same COM7 link,
 * the process-wide DefaultWebProxy, conf.ini and files in the working folder. The constructor
 * keeps an order: the server listens before its port is read for the proxy, and the COM7 link
 * exists before MainForm is made. A message box is any open form other than Form, read through its
 * private msgbox_text field. Dispose undoes the setup and copies conf/ back, so a test that
 * rewrites conf.ini leaves the next one the shipped files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FlashHex2;
using FlashServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlashHex.Tests
{
    // Hosts the flash server stand-in, runs the programmer stand-in under socat as COM7 in the
    // working folder, and drives the real MainForm: its controls, its message pump and the message
    // boxes it shows (closed at once, their texts kept in Messages).
    public sealed class Rig : IDisposable
    {
        /// <summary>
        /// 4660 is 0x1234; the Programmer reports it as its own serial, and tests grant and query
        /// the server under it.
        /// </summary>
        public const int ProgrammerSerial = 4660;
        public static readonly string ConfIni = Path.Combine(Application.StartupPath, "conf", "conf.ini");
        public readonly Server Server;
        /// <summary>
        /// A full path, because the Programmer, started through socat, writes the image there and
        /// tests read it back.
        /// </summary>
        public readonly string ImageFile = Path.GetFullPath("image.bin");
        public readonly List<string> Messages = new List<string>();
        public readonly MainForm Form;
        readonly Process programmer;
        /// <summary>
        /// A Forms timer ticks on this thread whenever messages are pumped, including inside a
        /// modal box's own loop, so a box opened during Click is closed and recorded before Click
        /// returns.
        /// </summary>
        readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };

        /// <summary>
        /// 7340033 is 0x700001, a device that already has a serial; null starts no programmer, so
        /// there is no COM7.
        /// </summary>
        public Rig(int? deviceSerial = 7340033, string firmware = "firmware")
        {
            CopyConf();
            // Port 0 lets the system choose a free port; Port reads the real one only after Start,
            // hence the order.
            Server = new Server(0, Path.GetFullPath(firmware));
            Server.Start();
            // Every WebRequest in the process, the form's and Fetch's, now goes to the server as a
            // proxy request, so flashserver.example never has to resolve.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Server.Port);
            File.Delete(ImageFile);
            // Stale files are removed so the wait below sees this socat's link and tests can
            // assert on a missing image.
            File.Delete("COM7");
            if (deviceSerial != null)
            {
                // Arguments: programmer serial, device serial, hardware byte 1, image path.
                programmer = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=COM7 EXEC:\"mono Programmer.exe " + ProgrammerSerial + " " + deviceSerial + " 1 " + ImageFile + "\"") { UseShellExecute = false });
                WaitFor(() => File.Exists("COM7"));
            }
            Form = new MainForm();
            Form.Show();
            closer.Tick += (sender, e) =>
            {
                // ToArray first, because closing a form changes Application.OpenForms while it is
                // being enumerated.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToArray())
                {
                    // Any other open form must have a msgbox_text field, or Field throws.
                    Messages.Add((string)Field(dialog, "msgbox_text"));
                    dialog.Close();
                }
            };
            closer.Start();
        }

        // The application's conf/ files, from the build output to where Application.StartupPath points.
        public static void CopyConf()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfIni));
            // The source is the conf folder under the working folder; existing files are
            // overwritten.
            foreach (string file in Directory.GetFiles("conf"))
            {
                File.Copy(file, Path.Combine(Path.GetDirectoryName(ConfIni), Path.GetFileName(file)), true);
            }
        }

        public static object Field(object owner, string name)
        {
            // Only private instance fields declared on the owner's runtime type are found; a wrong
            // name gives a null FieldInfo and an exception.
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public T Get<T>(string name)
        {
            return (T)Field(Form, name);
        }

        public string Text(string name)
        {
            return Get<Control>(name).Text;
        }

        public void Click(string button)
        {
            // PerformClick runs the handler on this thread and returns when it is done; work the
            // handler hands to another thread goes on after, hence WaitFor and WaitForThread.
            Get<Button>(button).PerformClick();
        }

        public void WaitFor(Func<bool> condition)
        {
            // Up to 60 seconds; a condition already true returns without pumping.
            DateTime until = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                // Pumping lets the form handle calls its workers hand to its thread and lets the
                // closer timer fire; without it a worker waiting on the form could never finish.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // Waits for the form's thread in the named field (BaseThread, StopThread) to end.
        public void WaitForThread(string field)
        {
            // The thread is read once; if it was never started, IsAlive is false and the wait ends
            // at once.
            Thread thread = Get<Thread>(field);
            WaitFor(() => !thread.IsAlive);
        }

        public string Fetch(string path)
        {
            // A new WebClient takes DefaultWebProxy, so this reaches the server, which uses only
            // the path and query.
            return new WebClient().DownloadString("http://flashserver.example/" + path);
        }

        public void Dispose()
        {
            // The form goes first, then the programmer and its link, then the server, and conf/ is
            // restored last.
            Form.Close();
            Form.Dispose();
            closer.Stop();
            if (programmer != null)
            {
                programmer.Kill();
                programmer.WaitForExit();
            }
            File.Delete("COM7");
            Server.Stop();
            CopyConf();
        }
    }
}
