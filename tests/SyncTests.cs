using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace IxdeVio.Tests
{
    // install/update/repair/verify/announce 對替身更新伺服器，經由 Cli.Run
    public class SyncTests
    {
        static readonly string[] GameFiles = { "readme.txt", "data/items.csv", "data/地圖/海港.map", "scripts/start.lua", "system/Game.exe" };

        static Util.Run Sync(Server s, string inst, string verb, params string[] more)
        {
            List<string> a = new List<string> { verb, "--base", s.BaseUrl, "--install", inst, "--report", Path.Combine(inst + ".r", "r.json") };
            a.AddRange(more);
            return Util.Cli(Util.TempDir(), a.ToArray());
        }

        static Dictionary<string, object> Report(string inst) { return Util.Json(Path.Combine(inst + ".r", "r.json")); }

        static void SameAsServer(Server s, string inst)
        {
            foreach (string p in GameFiles)
                Assert.Equal(File.ReadAllBytes(Path.Combine(s.Root, p)), File.ReadAllBytes(Path.Combine(inst, p)));
        }

        [Fact]
        public void InstallFromPartsAndFromPartsJson()
        {
            using (Server s = new Server(""))
            {
                string inst = Path.Combine(Util.TempDir(), "game");
                Util.Run r = Sync(s, inst, "install");
                Assert.Equal(0, r.Code);
                Dictionary<string, object> rep = Report(inst);
                Assert.Equal("parts", rep["mode"]);
                Assert.Equal(5d, rep["extracted"]);
                Assert.Equal(0d, JsonMini.AsObj(rep["verify"])["bad"]);
                Assert.Equal("1.0", JsonMini.Str(Util.Json(Path.Combine(inst, ".partial", "installed.json")), "version", ""));
                SameAsServer(s, inst);
            }
            using (Server s = new Server("--no-part-md5"))
            {
                string exe = Util.TempDir(), inst = Path.Combine(exe, "client");
                Assert.Equal(0, Util.Cli(exe, "install", "--base", s.BaseUrl).Code);
                Assert.Contains("parts.json", File.ReadAllText(Path.Combine(exe, "launcher.log")));
                SameAsServer(s, inst);
            }
        }

        [Fact]
        public void UpdateFetchesOnlyChangedAndDeletes()
        {
            using (Server s = new Server("--delete old.dat --version 1.1"))
            {
                string inst = Util.TempDir();
                Assert.Equal(0, Sync(s, inst, "install").Code);
                File.AppendAllText(Path.Combine(s.Root, "data", "items.csv"), "4,盾,50\n");
                File.WriteAllText(Path.Combine(inst, "old.dat"), "x");
                Util.Run r = Sync(s, inst, "update");
                Assert.Equal(0, r.Code);
                Dictionary<string, object> rep = Report(inst);
                Assert.Equal("files", rep["mode"]);
                Assert.Equal(1d, rep["downloaded"]);
                Assert.Equal(4d, rep["uptodate"]);
                Assert.Equal(new List<object> { "old.dat" }, JsonMini.AsList(rep["deleted"]));
                Assert.False(File.Exists(Path.Combine(inst, "old.dat")));
                SameAsServer(s, inst);
            }
        }

        [Fact]
        public void ResumeContinuesPartialOrStartsOver()
        {
            using (Server s = new Server(""))
            {
                byte[] part = new WebClient().DownloadData(s.BaseUrl + "/part0.zip");
                long total = part.Length + new WebClient().DownloadData(s.BaseUrl + "/part1.zip").Length;
                // 前半段是對的：Range 續傳
                string inst = Util.TempDir();
                Directory.CreateDirectory(Path.Combine(inst, ".partial"));
                string tmp = Path.Combine(inst, ".partial", "part0.zip.dl.tmp");
                File.WriteAllBytes(tmp, new List<byte>(part).GetRange(0, 100).ToArray());
                Assert.Equal(0, Sync(s, inst, "install").Code);
                Assert.Equal(100d, Report(inst)["resumedBytes"]);
                Assert.Equal((double)(total - 100), Report(inst)["wire"]);
                SameAsServer(s, inst);

                // --no-resume 從頭抓
                inst = Util.TempDir();
                Directory.CreateDirectory(Path.Combine(inst, ".partial"));
                File.WriteAllBytes(Path.Combine(inst, ".partial", "part0.zip.dl.tmp"), new byte[100]);
                Assert.Equal(0, Sync(s, inst, "install", "--no-resume").Code);
                Assert.Equal(0d, Report(inst)["resumedBytes"]);
                Assert.Equal((double)total, Report(inst)["wire"]);

                // 暫存檔已和 part 一樣大：伺服器回 416，刪掉重抓
                inst = Util.TempDir();
                Directory.CreateDirectory(Path.Combine(inst, ".partial"));
                File.WriteAllBytes(Path.Combine(inst, ".partial", "part0.zip.dl.tmp"), new byte[part.Length]);
                Assert.Equal(0, Sync(s, inst, "install").Code);
                Assert.Equal((double)total, Report(inst)["wire"]);
                SameAsServer(s, inst);
            }
            // 連線在半途斷掉：重試從已寫入的位元組接著抓
            using (Server s = new Server("--drop 100"))
            {
                string inst = Util.TempDir();
                Assert.Equal(0, Sync(s, inst, "install").Code);
                SameAsServer(s, inst);
            }
        }

        [Fact]
        public void RepairFetchesBadFilesThenVerifyIsClean()
        {
            using (Server s = new Server(""))
            {
                string inst = Util.TempDir();
                Assert.Equal(0, Sync(s, inst, "install").Code);
                File.WriteAllText(Path.Combine(inst, "data", "地圖", "海港.map"), "broken");
                File.Delete(Path.Combine(inst, "readme.txt"));
                Util.Run r = Sync(s, inst, "repair");
                Assert.Equal(0, r.Code);
                Assert.Equal(2d, Report(inst)["downloaded"]);
                Assert.Equal(0, Sync(s, inst, "verify").Code);
                SameAsServer(s, inst);
            }
        }

        [Fact]
        public void VerifyReportsCorruptFile()
        {
            using (Server s = new Server(""))
            {
                string inst = Util.TempDir();
                Assert.Equal(0, Sync(s, inst, "install").Code);
                byte[] b = File.ReadAllBytes(Path.Combine(inst, "data", "items.csv"));
                b[0] ^= 1; // 大小不變，md5 不同
                File.WriteAllBytes(Path.Combine(inst, "data", "items.csv"), b);
                Util.Run r = Sync(s, inst, "verify");
                Assert.Equal(1, r.Code);
                Assert.Contains("  BAD data/items.csv", r.Out);
                Assert.Equal(1d, JsonMini.AsObj(Report(inst)["verify"])["bad"]);
            }
        }

        [Fact]
        public void AnnouncePrintsTitleAndBody()
        {
            using (Server s = new Server(""))
            {
                Util.Run r = Util.Cli(Util.TempDir(), "announce", "--base", s.BaseUrl);
                Assert.Equal(0, r.Code);
                Assert.Contains("title: 伺服器維護公告", r.Out);
                Assert.Contains("維護期間無法登入", r.Out);
            }
        }

        [Fact]
        public void MissingOrUnreachableServerIsAnError()
        {
            Assert.Equal(2, Util.Cli(Util.TempDir(), "install").Code);

            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            string inst = Util.TempDir(), rep = Path.Combine(inst, "err.json");
            Util.Run r = Util.Cli(Util.TempDir(), "install", "--base", "http://127.0.0.1:" + port, "--install", inst, "--report", rep);
            Assert.Equal(2, r.Code);
            Assert.StartsWith("ERROR: ", r.Err);
            Assert.Contains("error", Util.Json(rep).Keys);
        }
    }
}
