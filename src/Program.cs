/*
 * Starts the app with per-monitor DPI awareness and visual styles, then runs the main form's
 * message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace MelvoTor
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
