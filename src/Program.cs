/*
 * Enables visual styles, then runs the main window until it is closed.
 */
using System;
using System.Windows.Forms;

namespace Telnolio.DelayLine.Desktop
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
