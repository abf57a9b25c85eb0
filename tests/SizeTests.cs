using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace IxdeVio.Tests
{
    // 視窗大小：桌面是 README 指令的 Xvfb 1280x1024
    public class SizeTests
    {
        [Fact]
        public void SetSizeWritesIniAndSavesLabel()
        {
            string inst = Util.TempDir(), exe = Util.Exe(inst, "", "");
            Assert.Equal(0, Util.Cli(exe, "setsize", "1152x864 (4:3)").Code);
            Assert.Equal("1152", WinSize.ReadIni(inst, "scrWidth"));
            Assert.Equal("1", WinSize.ReadIni(inst, "pixel1024"));

            Util.Run r = Util.Cli(exe, "setsize", "800x6");
            Assert.Equal(0, r.Code);
            string ini = File.ReadAllText(Path.Combine(inst, "user", "system.ini"));
            Assert.Contains("[video]\r\ntexture=0\r\n", ini);
            Assert.Contains("fullScreen=0\r\npixel1024=0\r\nscrWidth=800\r\nscrHeight=600\r\n[audio]\r\nmusicSound=5\r\n", ini);
            Assert.Equal("800x600 (出廠預設)", JsonMini.Str(Util.Json(Path.Combine(exe, "launcher.json")), "windowSize", ""));
            Assert.Contains("\"scrHeight\":\"600\"", r.Out);
        }

        [Fact]
        public void SetSizeErrorsLeaveConfigAlone()
        {
            string exe = Util.Exe(Path.Combine(Util.TempDir(), "none"), "", ""), cfg = Path.Combine(exe, "launcher.json");
            string before = File.ReadAllText(cfg);
            Assert.Equal(2, Util.Cli(exe, "setsize", "999x9").Code);
            Assert.Equal(3, Util.Cli(exe, "setsize", "1024x768").Code);  // 沒有安裝目錄
            Assert.Equal(before, File.ReadAllText(cfg));
        }

        [Fact]
        public void GetSizeHealsSizeAndBaseUrlOnce()
        {
            string exe = Util.Exe(Util.TempDir(), "1920x1080 (16:9)", " 127.0.0.1:9/up");
            Dictionary<string, object> o = JsonMini.AsObj(JsonMini.Parse(Util.Cli(exe, "getsize").Out));
            Assert.Equal("1280x1024", o["desktop"]);
            Assert.Equal("1024x768 (4:3)", o["effective"]);
            Assert.Equal(true, o["sizeHealed"]);
            Assert.Equal(true, o["baseUrlHealed"]);
            Assert.Equal(true, o["jsonRewritten"]);
            Dictionary<string, object> disk = JsonMini.AsObj(o["jsonOnDisk"]);
            Assert.Equal("http://127.0.0.1:9/up", disk["baseUrl"]);
            Assert.Equal("1024x768 (4:3)", disk["windowSize"]);

            o = JsonMini.AsObj(JsonMini.Parse(Util.Cli(exe, "getsize").Out));
            Assert.Equal(false, o["jsonRewritten"]);
            Assert.Equal(true, o["savedStillOffered"]);
        }

        [Fact]
        public void WindowDropDownWritesIniAndConfig()
        {
            string inst = Util.TempDir(), exe = Util.Exe(inst, "1920x1080 (16:9)", "");
            using (MainForm f = new MainForm(exe))
            {
                // 存的大小已不再提供：換成預設並存檔
                Assert.Equal("1024x768 (4:3)", JsonMini.Str(Util.Json(Path.Combine(exe, "launcher.json")), "windowSize", ""));
                ComboBox cb = Util.Find<ComboBox>(f, "1024x768 (4:3)");
                Assert.Equal(5, cb.Items.Count);
                cb.SelectedIndex = 4;
                Assert.Equal("1280", WinSize.ReadIni(inst, "scrWidth"));
                Assert.Equal("800", WinSize.ReadIni(inst, "scrHeight"));
                Assert.Equal("1280x800 (16:10)", JsonMini.Str(Util.Json(Path.Combine(exe, "launcher.json")), "windowSize", ""));
            }
        }
    }
}
