/*
 * Entry point: applies process-wide HTTP settings, then runs console mode through Cli.Run when the
 * first argument is --cli, or otherwise opens MainForm on an STA thread. Both modes use the
 * executable's folder as their base directory.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace IxdeVio
{
    // WinForms 啟動器；--cli 走命令列模式（無視窗）。
    // 設定 launcher.json 放在執行檔旁邊。
    public static class Program
    {
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);

        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // Enables TLS 1.0, 1.1 and 1.2 for ServicePointManager-based connections; if the
                // runtime rejects the value, the default is kept.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception) { }
            // Allows up to eight concurrent connections per host instead of the lower default.
            ServicePointManager.DefaultConnectionLimit = 8;

            string exeDir = AppDomain.CurrentDomain.BaseDirectory;

            if (args.Length > 0 && args[0] == "--cli")
            {
                AttachConsole(-1); // 附到父行程主控台，輸出才看得到
                try
                {
                    // UTF-8 without a BOM, with AutoFlush, so each line appears at once; if this
                    // fails, the default writers stay in use.
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
                    Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
                }
                catch (Exception) { }
                // Cli.Run's return value becomes the process exit code; the window path always
                // returns 0.
                return Cli.Run(args, exeDir);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(exeDir));
            return 0;
        }
    }
}
