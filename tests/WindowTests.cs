using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace IxdeVio.Tests
{
    // 主視窗在 Xvfb 上開啟，按鈕照使用者的方式按下
    public class WindowTests
    {
        static MainForm Open(Server s, string inst)
        {
            string exe = Util.TempDir();
            File.WriteAllText(Path.Combine(exe, "launcher.json"), JsonMini.Write(new Dictionary<string, object> {
                { "baseUrl", s.BaseUrl }, { "installDir", inst } }));
            MainForm f = new MainForm(exe);
            f.Show();
            return f;
        }

        static List<string> Click(MainForm f, string button, System.Func<bool> done)
        {
            List<string> dialogs = new List<string>();
            Util.Find<Button>(f, button).PerformClick();
            Util.Pump(done, dialogs);
            return dialogs;
        }

        [Fact]
        public void OpensWithAnnouncementAndStatusLine()
        {
            using (Server s = new Server(""))
            using (MainForm f = Open(s, Util.TempDir()))
            {
                Assert.Equal("夢之海盜王online啟動器", f.Text);
                Util.Pump(() => Util.Find<Label>(f, "伺服器維護公告") != null
                    && Util.Find<Label>(f, "公告: 伺服器維護公告 (a-001)") != null, new List<string>());
            }
        }

        [Fact]
        public void InstallButtonInstallsAndShowsSummary()
        {
            using (Server s = new Server(""))
            using (MainForm f = Open(s, Path.Combine(Util.TempDir(), "game")))
            {
                List<string> dialogs = Click(f, "安裝/更新", () => Util.Find<Label>(f, "版本：1.0") != null);
                Util.Pump(() => dialogs.Count > 0, dialogs);
                Assert.Equal("安裝/更新", dialogs[0]);
            }
        }

        [Fact]
        public void RepairButtonFixesCorruptFile()
        {
            using (Server s = new Server(""))
            {
                string inst = Util.TempDir(), map = Path.Combine(inst, "data", "地圖", "海港.map");
                Assert.Equal(0, Util.Cli(Util.TempDir(), "install", "--base", s.BaseUrl, "--install", inst).Code);
                File.WriteAllText(map, "broken");
                using (MainForm f = Open(s, inst))
                {
                    List<string> dialogs = new List<string>();
                    Util.Find<Button>(f, "修復").PerformClick();
                    Util.Pump(() => dialogs.Count > 0, dialogs);
                    Assert.Equal("修復", dialogs[0]);
                    Assert.Equal(File.ReadAllText(Path.Combine(s.Root, "data", "地圖", "海港.map")), File.ReadAllText(map));
                }
            }
        }

        [Fact]
        public void PlayWritesSizeAndStartsGame()
        {
            using (Server s = new Server(""))
            {
                string inst = Util.TempDir();
                Assert.Equal(0, Util.Cli(Util.TempDir(), "install", "--base", s.BaseUrl, "--install", inst).Code);
                using (MainForm f = Open(s, inst))
                {
                    List<string> dialogs = Click(f, "進入遊戲", () => File.Exists(Path.Combine(inst, "game.log")));
                    Assert.Empty(dialogs);
                    Assert.Contains("started in " + inst, File.ReadAllText(Path.Combine(inst, "game.log")));
                    Assert.Equal("1024", WinSize.ReadIni(inst, "scrWidth"));
                }
            }
        }
    }
}
