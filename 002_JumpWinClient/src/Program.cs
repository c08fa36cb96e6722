using System;
using System.Windows.Forms;

namespace JumpWinClient
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Starts the updater timer before any window exists; its first run fires at once on a
            // thread-pool thread.
            new UpdateCheck();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            StartupWindow sw = new StartupWindow();

            if (sw.ShouldRunThisInstance())
            {
                // With no form given, the message loop runs until Application.Exit is called.
                Application.Run();
            } // Else just let Main return so the program exits.
        }
    }
}
