using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeVio.Tests
{
    // 測試共用：暫存目錄、在行程內跑 Cli.Run 並收集輸出、替身更新伺服器、視窗操作。
    public static class Util
    {
        public static string Repo
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(d, "stubs", "update_server.py"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
                return d;
            }
        }

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "ixdevio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void CopyDir(string from, string to)
        {
            foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(to + d.Substring(from.Length));
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(f, to + f.Substring(from.Length), true);
        }

        // 放好 launcher.json 的啟動器目錄
        public static string Exe(string installDir, string windowSize, string baseUrl)
        {
            string exe = TempDir();
            File.WriteAllText(Path.Combine(exe, "launcher.json"), JsonMini.Write(new Dictionary<string, object> {
                { "baseUrl", baseUrl }, { "installDir", installDir }, { "windowSize", windowSize } }));
            return exe;
        }

        public sealed class Run
        {
            public int Code;
            public string Out, Err;
        }

        // 和 Program.Main 的 --cli 一樣呼叫 Cli.Run
        public static Run Cli(string exeDir, params string[] args)
        {
            List<string> a = new List<string>(args);
            a.Insert(0, "--cli");
            TextWriter o = Console.Out, e = Console.Error;
            StringWriter so = new StringWriter(), se = new StringWriter();
            Console.SetOut(so); Console.SetError(se);
            try
            {
                int code = IxdeVio.Cli.Run(a.ToArray(), exeDir);
                return new Run { Code = code, Out = so.ToString(), Err = se.ToString() };
            }
            finally { Console.SetOut(o); Console.SetError(e); }
        }

        public static Dictionary<string, object> Json(string path)
        {
            return JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(path)));
        }

        // 執行 start，再一直處理視窗訊息直到 done() 成立；期間跳出的對話框記下標題後關掉
        public static void Pump(Action start, Func<bool> done, List<string> dialogs)
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 100;
            t.Tick += delegate
            {
                List<Form> open = new List<Form>();
                foreach (Form f in Application.OpenForms) if (!(f is MainForm)) open.Add(f);
                foreach (Form f in open) { dialogs.Add(f.Text); f.Close(); }
            };
            t.Start();
            start(); // 對話框可能在 start 裡就跳出
            DateTime until = DateTime.UtcNow.AddSeconds(60);
            while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
            t.Stop();
            Assert.True(done(), "timed out");
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T && c.Text == text) return (T)c;
                T hit = Find<T>(c, text);
                if (hit != null) return hit;
            }
            return null;
        }
    }

    // 替身更新伺服器 (stubs/update_server.py)，伺服器目錄是 stubs/game 的暫存複本
    public sealed class Server : IDisposable
    {
        public readonly string Root = Util.TempDir();
        public readonly string BaseUrl;
        readonly Process p;

        public Server(string args)
        {
            Util.CopyDir(Path.Combine(Util.Repo, "stubs", "game"), Root);
            ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Util.Repo, "stubs", "update_server.py")
                + "\" --port 0 --root \"" + Root + "\" " + args);
            psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            p = Process.Start(psi);
            p.ErrorDataReceived += delegate { };
            p.BeginErrorReadLine();
            string line = p.StandardOutput.ReadLine(); // update server on http://127.0.0.1:PORT/ serving ...
            BaseUrl = line.Split(' ')[3].TrimEnd('/');
        }

        public void Dispose() { try { p.Kill(); } catch (Exception) { } }
    }
}
