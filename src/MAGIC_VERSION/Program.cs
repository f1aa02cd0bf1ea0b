/*
 * Entry point: turns on visual styles and GDI text rendering, then runs MAGIC_VERSION0 until that
 * window closes.
 */
using System;
using System.Windows.Forms;

namespace MAGIC_VERSION
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MAGIC_VERSION0());
        }
    }
}
