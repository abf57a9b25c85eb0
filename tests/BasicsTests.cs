using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace IxdeVio.Tests
{
    public class BasicsTests
    {
        [Fact]
        public void ConfigVerbPrintsSettingsWithOverrides()
        {
            string exe = Util.TempDir();
            File.WriteAllText(Path.Combine(exe, "launcher.json"), "{\"baseUrl\":\"http://a.test/x\",\"installDir\":\"\"}");
            Util.Run r = Util.Cli(exe, "config");
            Assert.Equal(0, r.Code);
            Dictionary<string, object> o = JsonMini.AsObj(JsonMini.Parse(r.Out));
            Assert.Equal("http://a.test/x", o["baseUrl"]);
            Assert.Equal(Path.Combine(exe, "client"), o["installDir"]);
            Assert.Equal(Path.Combine(exe, "launcher.log"), o["logPath"]);

            o = JsonMini.AsObj(JsonMini.Parse(Util.Cli(exe, "config", "--base", "http://b.test", "--install", "/g").Out));
            Assert.Equal("http://b.test", o["baseUrl"]);
            Assert.Equal("/g", o["installDir"]);
        }

        [Fact]
        public void JsonRoundTripAndMalformedText()
        {
            string text = "{\"s\":\"引號\\\" 斜線\\\\ 換行\\n tab\\t \\u00e9\\u4e2d\",\"n\":[1,-2.5,3e2,true,false,null],\"o\":{}}";
            Dictionary<string, object> o = JsonMini.AsObj(JsonMini.Parse(text));
            Assert.Equal("引號\" 斜線\\ 換行\n tab\t é中", o["s"]);
            Assert.Equal(new List<object> { 1d, -2.5, 300d, true, false, null }, JsonMini.AsList(o["n"]));
            string back = JsonMini.Write(o);
            Assert.Contains("引號", back);
            Assert.Equal(back, JsonMini.Write(JsonMini.Parse(back)));
            Assert.Equal("{\"i\":3,\"l\":5000000000,\"d\":0.5,\"c\":\"\\u0001\"}", JsonMini.Write(new Dictionary<string, object> {
                { "i", 3 }, { "l", 5000000000L }, { "d", 0.5 }, { "c", "\u0001" } }));
            // 型別不符或缺鍵時取預設值
            Assert.Equal(7, JsonMini.Int(o, "s", 7));
            Assert.Equal("d", JsonMini.Str(o, "n", "d"));
            Assert.Equal(-1L, JsonMini.Num(null, "n", -1));
            foreach (string bad in new[] { "", "{", "{\"a\":}", "[1,]", "\"abc", "tru", "{\"a\":1} x", "\"\\q\"" })
                Assert.ThrowsAny<Exception>(() => JsonMini.Parse(bad));
        }

        [Fact]
        public void ManifestDefaultsAndOrder()
        {
            Manifest m = Manifest.Parse("{\"version\":\"1.2\",\"files\":[{\"p\":\"a\",\"s\":10,\"h\":\"x\"},{\"p\":\"b\",\"s\":5,\"h\":\"y\",\"b\":1}]," +
                "\"parts\":[{\"i\":1,\"name\":\"part1.zip\",\"size\":9},{\"i\":0,\"name\":\"part0.zip\",\"size\":8,\"md5\":\"m\"}]}");
            Assert.Equal("1.2", m.Version);
            Assert.Equal(15, m.TotalSize);
            Assert.Equal(-1, m.Files[0].Part);
            Assert.Equal(1, m.Files[1].Part);
            Assert.Empty(m.Dirs);
            Assert.Empty(m.Delete);
            Assert.False(m.HasLauncher);
            Assert.Equal("part0.zip", m.Parts[0].Name);
            Assert.Equal("", m.Parts[1].Md5);
            Assert.True(Manifest.Parse("{\"launcher\":{\"path\":\"Launcher.exe\"}}").HasLauncher);
            Assert.ThrowsAny<Exception>(() => Manifest.Parse("[1,2]"));
        }

        [Fact]
        public void CfgLoadDefaultsAndHealsBaseUrl()
        {
            string d = Util.TempDir(), p = Path.Combine(d, "launcher.json");
            Cfg c = Cfg.Load(p, "/def");
            Assert.Equal("", c.BaseUrl); Assert.Equal("/def", c.InstallDir); Assert.Equal("", c.WindowSize);
            Assert.False(c.Dirty);

            File.WriteAllText(p, "not json");
            Assert.Equal("/def", Cfg.Load(p, "/def").InstallDir);

            File.WriteAllText(p, "{\"baseUrl\":\" example.test/up \",\"installDir\":\"/g\"}");
            c = Cfg.Load(p, "/def");
            Assert.Equal("http://example.test/up", c.BaseUrl);
            Assert.True(c.Dirty);
            c.SaveIfDirty(p);
            Assert.False(c.Dirty);
            c = Cfg.Load(p, "/def");
            Assert.Equal("http://example.test/up", c.BaseUrl); Assert.Equal("/g", c.InstallDir);
            Assert.False(c.Dirty);

            File.WriteAllText(p, "{\"baseUrl\":\"HTTPS://secure.test\"}");
            Assert.False(Cfg.Load(p, "/def").Dirty);
        }
    }
}
