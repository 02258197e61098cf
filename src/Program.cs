/*
 * Starts the desktop window on an STA thread, with a state folder under the user's local
 * application data.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace AlterDesktop
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALTER Desktop");
            Application.Run(new MainWindow(state));
        }
    }
}
