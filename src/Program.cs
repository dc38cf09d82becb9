/*
 * Starts the Windows Forms message loop with Form1, whose constructor begins the export
 * immediately.
 */
using System;
using System.Windows.Forms;

namespace GameDataJSON
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
