/*
 * Runs a new MainForm in the Windows Forms message loop.
 */
using System;
using System.Windows.Forms;

namespace FlashHex2
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
