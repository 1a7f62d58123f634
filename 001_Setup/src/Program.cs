/*
 * Entry point that dispatches on the first command-line argument. Install runs the Main form,
 * which performs the installation during its Load event, and Uninstall launches
 * WindowsDriverUninstaller.exe from this program's folder.
 */
using System;
using System.Windows.Forms;

using System.Diagnostics;
using System.IO;

namespace Setup
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // GetCommandLineArgs puts the executable path at index 0, so cmds[1] is the same word
            // as args[0]; no arguments or an unrecognized word ends the program without doing
            // anything.
            if (args.Length != 0)
            {
                string[] cmds = System.Environment.GetCommandLineArgs();
                if (cmds[1].CompareTo("Install") == 0)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Main());
                }
                else if (cmds[1].CompareTo("Uninstall") == 0)
                {
                    string clientpath = Application.StartupPath ;
                    // Failures to start the uninstaller, such as the file being missing, are
                    // swallowed and the program simply ends.
                    try
                    {                        
                        ProcessStartInfo info = new ProcessStartInfo();
                        info.FileName = Path.Combine(clientpath, "WindowsDriverUninstaller.exe");
                        Process.Start(info);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
