/*
 * Opens MainForm against a local Server and a temporary install directory, presses its buttons,
 * and checks window text, labels, dialog titles and files on disk. Open builds and shows the form,
 * and Click pumps messages until a predicate on the collected dialog titles holds. Tests that need
 * an installed game run the CLI install first and only then open the form.
 */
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
            // The form is shown before it is returned, so the tests can find and click its
            // controls; each caller disposes it through a using block.
            MainForm f = new MainForm(Util.Exe(inst, "", s.BaseUrl));
            f.Show();
            return f;
        }

        // 按下按鈕，處理訊息直到 done()；回傳期間跳出的對話框標題
        static List<string> Click(MainForm f, string button, System.Func<List<string>, bool> done)
        {
            List<string> dialogs = new List<string>();
            // The same dialogs list goes to Pump and to done, so a predicate such as d.Count > 0
            // ends the wait once the first dialog title is recorded.
            Util.Pump(() => Util.Find<Button>(f, button).PerformClick(), () => done(dialogs), dialogs);
            return dialogs;
        }

        [Fact]
        public void OpensWithAnnouncementAndStatusLine()
        {
            using (Server s = new Server(""))
            using (MainForm f = Open(s, Util.TempDir()))
            {
                Assert.Equal("夢之海盜王online啟動器", f.Text);
                Util.Pump(delegate { }, () => Util.Find<Label>(f, "伺服器維護公告") != null
                    && Util.Find<Label>(f, "公告: 伺服器維護公告 (a-001)") != null, new List<string>());
            }
        }

        [Fact]
        public void InstallButtonInstallsAndShowsSummary()
        {
            using (Server s = new Server(""))
            using (MainForm f = Open(s, Path.Combine(Util.TempDir(), "game")))
            {
                // The first dialog that appears is titled with the button's own text.
                Assert.Equal("安裝/更新", Click(f, "安裝/更新", d => d.Count > 0)[0]);
                Assert.NotNull(Util.Find<Label>(f, "版本：1.0"));
            }
        }

        [Fact]
        public void RepairButtonFixesCorruptFile()
        {
            using (Server s = new Server(""))
            {
                string inst = Util.TempDir(), map = Path.Combine(inst, "data", "地圖", "海港.map");
                // The CLI install must return 0, so the map exists before it is overwritten with
                // "broken".
                Assert.Equal(0, Util.Cli(Util.TempDir(), "install", "--base", s.BaseUrl, "--install", inst).Code);
                File.WriteAllText(map, "broken");
                using (MainForm f = Open(s, inst))
                {
                    Assert.Equal("修復", Click(f, "修復", d => d.Count > 0)[0]);
                    // After the repair, the local file must match the server's copy byte for byte.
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
                using (MainForm f = Open(s, inst))
                {
                    // 還沒安裝：警告對話框
                    Assert.Equal("進入遊戲", Click(f, "進入遊戲", d => d.Count > 0)[0]);

                    Assert.Equal(0, Util.Cli(Util.TempDir(), "install", "--base", s.BaseUrl, "--install", inst).Code);
                    string log = Path.Combine(inst, "game.log");
                    // Once installed, no dialog may appear, and the wait lasts until game.log has
                    // content.
                    Assert.Empty(Click(f, "進入遊戲", d => File.Exists(log) && new FileInfo(log).Length > 0));
                    Assert.Contains("started in " + inst, File.ReadAllText(log));
                    Assert.Equal("1024", WinSize.ReadIni(inst, "scrWidth"));
                }
            }
        }
    }
}
