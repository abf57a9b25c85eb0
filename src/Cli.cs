/*
 * Runs the launcher from the command line and maps each verb to an exit code. The verbs sizes,
 * setsize, getsize and config only read or write local files (launcher.json and the client's
 * user\system.ini) and return before the base-URL check. The verbs install, update, repair, verify
 * and announce go through Engine and need a non-empty base URL. Sync and verify results are
 * printed as a summary and can also be written to a JSON report file. WinSize holds the fixed
 * table of window sizes, filters it to the primary work area, and reads and writes the [video]
 * keys of system.ini.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace IxdeVio
{
    // 命令列模式：冒煙測試與運維用。--cli 由 Program.cs 轉進來。
    // 輸出印檔案數/流量/耗時/錯誤，--report 寫一份人能跑、機器能讀的報告。
    public static class Cli
    {
        /// <summary>
        /// Exit codes are 0 on success, 1 when verify finds bad files or a sync has errors, 2 on
        /// usage errors or exceptions, and 3 when setsize cannot write system.ini.
        /// </summary>
        public static int Run(string[] args, string exeDir)
        {
            // args[0] is the --cli switch, so the verb is at index 1 and options start at index 2;
            // a missing verb stays empty and ends in the usage message, or in the missing-baseUrl
            // error when no base URL is set.
            string verb = args.Length > 1 ? args[1] : "";
            string optBase = null, optDir = null, optLog = null, optReport = null;
            bool optResume = true;
            // Defaults are resume on and three retries.
            int optRetries = 3;
            string setSizeArg = null;
            for (int i = 2; i < args.Length; i++)
            {
                string a = args[i];
                // Value options take the next argument through ++i. If such an option is the last
                // argument, it falls through to the later branches: under setsize it can become
                // the size label, otherwise it is reported as unknown.
                if (a == "--base" && i + 1 < args.Length) optBase = args[++i];
                else if (a == "--install" && i + 1 < args.Length) optDir = args[++i];
                else if (a == "--log" && i + 1 < args.Length) optLog = args[++i];
                else if (a == "--report" && i + 1 < args.Length) optReport = args[++i];
                else if (a == "--no-resume") optResume = false;
                else if (a == "--retries" && i + 1 < args.Length) optRetries = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (verb == "setsize" && setSizeArg == null) setSizeArg = a;
                else { Console.Error.WriteLine("unknown arg: " + a); return 2; }
            }

            string cfgPath = Path.Combine(exeDir, "launcher.json");
            Cfg cfg = Cfg.Load(cfgPath, Path.Combine(exeDir, "client"));
            // Command-line overrides change cfg in memory only; they reach launcher.json only if a
            // later Save runs, as in setsize or getsize.
            if (optBase != null) cfg.BaseUrl = optBase;
            if (optDir != null) cfg.InstallDir = optDir;
            string logPath = optLog != null ? optLog : Path.Combine(exeDir, "launcher.log");
            Log lg = new Log(logPath);
            Engine engine = new Engine(cfg, lg);
            // The engine is built before the verb branches, so the local verbs also create the Log
            // and Engine even though they never use them.
            engine.Resume = optResume; engine.Retries = optRetries;

            // --- 解析度工具：不碰網路，只讀寫視窗大小（system.ini、launcher.json）---
            if (verb == "sizes")
            {
                // Unlike the picker list, sizes reports every entry of All and marks with a fits
                // flag whether it fits the current work area.
                Size wa = WinSize.WorkArea();
                var items = new List<object>();
                foreach (string[] s in WinSize.All)
                {
                    Dictionary<string, object> e = new Dictionary<string, object>();
                    e["label"] = s[0]; e["w"] = int.Parse(s[1], CultureInfo.InvariantCulture);
                    e["h"] = int.Parse(s[2], CultureInfo.InvariantCulture);
                    // Contains compares array references. That works because ForDesktop returns
                    // the same array instances it takes from All.
                    e["fits"] = WinSize.ForDesktop(wa).Contains(s);
                    items.Add(e);
                }
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["desktop"] = wa.Width + "x" + wa.Height;
                o["installDir"] = cfg.InstallDir; o["saved"] = cfg.WindowSize;
                o["ini"] = new Dictionary<string, object> {
                    {"fullScreen", WinSize.ReadIni(cfg.InstallDir, "fullScreen")},
                    {"scrWidth", WinSize.ReadIni(cfg.InstallDir, "scrWidth")},
                    {"scrHeight", WinSize.ReadIni(cfg.InstallDir, "scrHeight")},
                    {"pixel1024", WinSize.ReadIni(cfg.InstallDir, "pixel1024")}};
                o["sizes"] = items;
                Console.WriteLine(JsonMini.Write(o));
                return 0;
            }
            if (verb == "setsize")
            {
                if (setSizeArg == null) { Console.Error.WriteLine("usage: --cli setsize <label|WxH>"); return 2; }
                Size wa = WinSize.WorkArea();
                // The lookup goes through the fitting list first, but Find's last pass searches
                // All. A WxH label such as 1920x1080 can therefore be applied on a 1366x768 work
                // area even though it is not offered there.
                string[] s = WinSize.Find(WinSize.ForDesktop(wa), setSizeArg);
                if (s == null) { Console.Error.WriteLine("unknown size: " + setSizeArg); return 2; }
                // The ini file is written before launcher.json is saved, so when Apply fails the
                // saved label stays unchanged and the exit code is 3.
                string err = WinSize.Apply(cfg.InstallDir, s);
                if (err != null) { Console.Error.WriteLine("ERROR: " + err); return 3; }
                cfg.WindowSize = s[0]; cfg.Save(cfgPath);
                var rs = new Dictionary<string, object>();
                rs["ok"] = 1d; rs["label"] = s[0];
                rs["ini"] = Path.Combine(Path.Combine(cfg.InstallDir, "user"), "system.ini");
                rs["fullScreen"] = WinSize.ReadIni(cfg.InstallDir, "fullScreen");
                rs["scrWidth"] = WinSize.ReadIni(cfg.InstallDir, "scrWidth");
                rs["scrHeight"] = WinSize.ReadIni(cfg.InstallDir, "scrHeight");
                rs["pixel1024"] = WinSize.ReadIni(cfg.InstallDir, "pixel1024");
                Console.WriteLine(JsonMini.Write(rs));
                return 0;
            }
            if (verb == "getsize")
            {
                // 純唯讀（順便治癒不能跑的設定）：給測試一個不必開視窗、也不必解析 --report 的讀口
                Size wa = WinSize.WorkArea();
                List<string[]> shown = WinSize.ForDesktop(wa);
                string savedNow = cfg.WindowSize;
                // A saved label counts as healed when it is non-empty but no longer in the fitting
                // list. For example, on a 1920x1040 work area, 1920x1080 is excluded because
                // 1080+40 > 1040, so a saved "1920x1080 (16:9)" is replaced by Default, the second
                // entry "1024x768 (4:3)".
                string[] hit = WinSize.SanitizeSaved(savedNow, shown);
                string effective = hit != null ? hit[0] : WinSize.Default(shown)[0];
                bool healed = savedNow.Length > 0 && hit == null;
                // cfg.Dirty is read before WindowSize is assigned below, so baseUrlHealed reflects
                // the state left by Load and the overrides.
                bool baseHealed = cfg.Dirty;
                if (healed) cfg.WindowSize = effective;
                bool rewrite = cfg.Dirty || healed;     // 兩個值都治癒也只寫一次
                if (rewrite) cfg.Save(cfgPath);
                // 實際落盤的 launcher.json
                var onDisk = new Dictionary<string, object>();
                // The file is read back after the possible Save so the output shows what is
                // actually on disk. A missing file, parse failure or non-object root leaves
                // jsonOnDisk empty.
                try
                {
                    if (File.Exists(cfgPath))
                    {
                        var d = JsonMini.AsObj(JsonMini.Parse(
                            File.ReadAllText(cfgPath, Encoding.UTF8)));
                        if (d != null) { onDisk["baseUrl"] = JsonMini.Str(d, "baseUrl", ""); onDisk["installDir"] = JsonMini.Str(d, "installDir", ""); onDisk["windowSize"] = JsonMini.Str(d, "windowSize", ""); }
                    }
                }
                catch (Exception) { }
                var o = new Dictionary<string, object>();
                o["ok"] = 1d;
                o["desktop"] = wa.Width + "x" + wa.Height;
                o["saved"] = savedNow; o["effective"] = effective;
                o["savedStillOffered"] = hit != null;
                o["sizeHealed"] = healed;
                o["baseUrl"] = cfg.BaseUrl; o["baseUrlHealed"] = baseHealed;
                o["jsonRewritten"] = rewrite;
                o["jsonOnDisk"] = onDisk;
                o["installDir"] = cfg.InstallDir;
                o["ini"] = new Dictionary<string, object> {
                    {"fullScreen", WinSize.ReadIni(cfg.InstallDir, "fullScreen")},
                    {"scrWidth", WinSize.ReadIni(cfg.InstallDir, "scrWidth")},
                    {"scrHeight", WinSize.ReadIni(cfg.InstallDir, "scrHeight")},
                    {"pixel1024", WinSize.ReadIni(cfg.InstallDir, "pixel1024")}};
                Console.WriteLine(JsonMini.Write(o));
                return 0;
            }
            if (verb == "config")
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["baseUrl"] = cfg.BaseUrl; o["installDir"] = cfg.InstallDir;
                o["exeDir"] = exeDir; o["logPath"] = logPath;
                Console.WriteLine(JsonMini.Write(o));
                return 0;
            }

            // Only the network verbs reach this check, because the local verbs have already
            // returned.
            if (cfg.BaseUrl.Length == 0)
            {
                Console.Error.WriteLine("ERROR: no baseUrl (launcher.json or --base)");
                return 2;
            }

            SyncResult r = null;
            VerifyResult vv = null;
            int code = 0;
            try
            {
                if (verb == "install") r = engine.Install(true);
                else if (verb == "update") r = engine.Install(false);
                else if (verb == "repair") r = engine.Repair();
                else if (verb == "verify")
                {
                    Manifest source = engine.LoadManifest();
                    vv = engine.Verify(source);
                    Console.WriteLine("verify " + cfg.InstallDir + " v" + source.Version + ": " + vv.Ok + " ok, " + vv.Bad + " bad");
                    foreach (string p in vv.Problems) Console.WriteLine("  BAD " + p);
                    // verify exits with 1 as soon as any file is bad.
                    code = vv.Bad == 0 ? 0 : 1;
                }
                else if (verb == "announce")
                {
                    Announcement a = engine.LoadAnnouncement();
                    Console.WriteLine("id=" + a.Id + " version=" + a.Version + " ts=" + a.TsIso);
                    Console.WriteLine("title: " + a.Title);
                    Console.WriteLine("body:");
                    Console.WriteLine(a.Body);
                    code = 0;
                }
                else { Console.Error.WriteLine("usage: Launcher.exe --cli install|update|repair|verify|announce|config [--base URL] [--install DIR] [--log FILE] [--report FILE] [--no-resume] [--retries N]"); return 2; }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ERROR: " + ex.Message);
                lg.Say("ERROR: " + ex.Message);
                // On an exception the report holds only the base URL, the target directory and the
                // message, not partial results.
                if (optReport != null) WriteReport(optReport, ErrorReport(cfg, ex));
                return 2;
            }

            // install/update/repair 的結果摘要
            if (r != null)
            {
                Console.WriteLine("== " + r.Mode + " done: downloaded " + r.Downloaded + ", extracted " + r.Extracted
                    + ", uptodate " + r.UpToDate + ", deleted " + r.Deleted.Count + ", errors " + r.Errors.Count
                    + ", wire " + r.Wire + " bytes (" + r.Resumed + " resumed)");
                if (r.Verify != null)
                {
                    Console.WriteLine("== verify: " + r.Verify.Ok + " ok, " + r.Verify.Bad + " bad");
                    foreach (string p in r.Verify.Problems) Console.WriteLine("  BAD " + p);
                }
                // A sync counts as a success only when a verify result exists, has no bad files,
                // and there are no errors; a missing Verify result also gives 1.
                code = (r.Verify != null && r.Verify.Bad == 0 && r.Errors.Count == 0) ? 0 : 1;
            }
            if (optReport != null)
            {
                // A report is written only for sync or verify results; announce writes none.
                if (r != null) WriteReport(optReport, Report(cfg, r));
                else if (vv != null) WriteReport(optReport, VerifyReport(cfg, vv));
            }
            return code;
        }

        static Dictionary<string, object> ErrorReport(Cfg cfg, Exception e)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["baseUrl"] = cfg.BaseUrl; d["target"] = cfg.InstallDir; d["error"] = e.Message;
            return d;
        }

        static Dictionary<string, object> VerifyDict(VerifyResult v)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["ok"] = v.Ok; d["bad"] = v.Bad;
            List<object> list = new List<object>(); foreach (string s in v.Problems) list.Add(s);
            d["problems"] = list;
            return d;
        }

        static Dictionary<string, object> VerifyReport(Cfg cfg, VerifyResult v)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["baseUrl"] = cfg.BaseUrl; d["target"] = cfg.InstallDir;
            d["verify"] = VerifyDict(v);
            return d;
        }

        static Dictionary<string, object> Report(Cfg cfg, SyncResult r)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["mode"] = r.Mode; d["target"] = r.Target; d["baseUrl"] = r.BaseUrl;
            d["version"] = r.Version; d["fileCount"] = r.FileCount;
            d["downloaded"] = r.Downloaded; d["extracted"] = r.Extracted;
            d["uptodate"] = r.UpToDate; d["wire"] = r.Wire; d["resumedBytes"] = r.Resumed;
            List<object> deleted = new List<object>(); foreach (string s in r.Deleted) deleted.Add(s);
            d["deleted"] = deleted;
            List<object> errors = new List<object>(); foreach (string s in r.Errors) errors.Add(s);
            d["errors"] = errors; d["seconds"] = r.Seconds;
            if (r.Verify != null) d["verify"] = VerifyDict(r.Verify);
            return d;
        }

        static void WriteReport(string path, Dictionary<string, object> d)
        {
            // Taking the directory of the full path lets a bare or relative file name work, and it
            // creates any missing parent folders.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The report is written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, JsonMini.Write(d), new UTF8Encoding(false));
            Console.WriteLine("report -> " + path);
        }
    }

    public static class WinSize
    {
        /// <summary>
        /// Each entry is label, width, height as strings. The label is what launcher.json stores
        /// and what Find and SanitizeSaved match exactly. Order matters because Default takes index
        /// 1 of the filtered list and Find returns the first prefix match.
        /// </summary>
        public static readonly string[][] All = new string[][] {
            new string[] {"800x600 (出廠預設)", "800", "600"},
            new string[] {"1024x768 (4:3)", "1024", "768"},
            new string[] {"1024x1024 (1:1)", "1024", "1024"},
            new string[] {"1152x864 (4:3)", "1152", "864"},
            new string[] {"1280x720 (16:9)", "1280", "720"},
            new string[] {"1280x800 (16:10)", "1280", "800"},
            new string[] {"1280x1024 (5:4)", "1280", "1024"},
            new string[] {"1366x768 (16:9)", "1366", "768"},
            new string[] {"1600x900 (16:9)", "1600", "900"},
            new string[] {"1920x1080 (16:9)", "1920", "1080"},
        };

        // 預設值取可用清單的第二項（只有一項時取第一項）。
        public static string[] Default(List<string[]> shown)
        { return shown[shown.Count > 1 ? 1 : 0]; }

        // 存下來的那個名稱還在不在這台機器的可用清單裡；在才採用，不在就當沒存過。
        public static string[] SanitizeSaved(string label, List<string[]> shown)
        {
            // A null or empty saved label means no saved size, and the caller falls back to
            // Default.
            if (label == null || label.Length == 0) return null;
            foreach (string[] s in shown) if (s[0] == label) return s;
            return null;
        }

        // 全域清單中放得進工作區的項目，順序同 All。
        public static List<string[]> ForDesktop(Size wa)
        {
            List<string[]> fit = new List<string[]>();
            foreach (string[] s in All)
            {
                int w = int.Parse(s[1], CultureInfo.InvariantCulture);
                int h = int.Parse(s[2], CultureInfo.InvariantCulture);
                // Example: on a 1366x728 work area, 1366x768 needs 808 pixels of height and is
                // left out, while 1280x720 needs 760 and is also left out.
                if (w <= wa.Width && h + 40 <= wa.Height) // 視窗標題列 + 邊框另留 40px
                    fit.Add(s);
            }
            return fit;
        }

        // 讀主螢幕工作區；讀不到時當作 1024x768。
        public static Size WorkArea()
        {
            // Any exception from reading the screen, for example when no display is available,
            // falls back to 1024x768.
            try { return Screen.PrimaryScreen.WorkingArea.Size; }
            catch (Exception) { return new Size(1024, 768); }
        }

        public static string[] Find(List<string[]> list, string label)
        {
            // Find makes three passes. First an exact label match in the list, then a
            // case-insensitive prefix match in the list, so "1280" picks "1280x720 (16:9)" as the
            // first 1280 entry. Last comes a prefix match over all of All, used only when the
            // label contains an 'x' after its first character.
            foreach (string[] s in list) if (s[0] == label) return s;
            foreach (string[] s in list)
                if (s[0].StartsWith(label, StringComparison.OrdinalIgnoreCase)) return s;
            foreach (string[] s in All)
                if (label.IndexOf('x') > 0 && s[0].StartsWith(label, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        // 客戶端讀的是 <安裝目錄>\user\system.ini 的 [video] 區段。
        public static string Apply(string dir, string[] s)
        {
            // Errors come back as text rather than exceptions; null means every write succeeded.
            if (!Directory.Exists(dir)) return "installDir 不存在: " + dir;
            string user = Path.Combine(dir, "user");
            string ini = Path.Combine(user, "system.ini");
            try
            {
                if (!Directory.Exists(user)) Directory.CreateDirectory(user);
                // system.ini 不存在時先寫一份預設內容
                if (!File.Exists(ini)) File.WriteAllText(ini, IniTemplate, Encoding.ASCII);
                // fullScreen is always forced to 0. Using &= still runs every write even after an
                // earlier one fails, and then reports a single failure.
                bool ok = WritePrivateProfileStringA("video", "fullScreen", "0", ini);
                ok &= WritePrivateProfileStringA("video", "scrWidth", s[1], ini);
                ok &= WritePrivateProfileStringA("video", "scrHeight", s[2], ini);
                // pixel1024 is "1" when the width is at least 1000; for example 1024 gives "1" and
                // 800 gives "0".
                ok &= WritePrivateProfileStringA("video", "pixel1024",
                    int.Parse(s[1], CultureInfo.InvariantCulture) >= 1000 ? "1" : "0", ini);
                return ok ? null : "system.ini 寫入失敗: " + ini;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// ReadIni ignores sections and returns the first line that starts with key=
        /// (case-insensitive), trimmed. It returns an empty string when the file is missing, the
        /// key is absent or reading fails.
        /// </summary>
        public static string ReadIni(string dir, string key)
        {
            string ini = Path.Combine(Path.Combine(dir, "user"), "system.ini");
            if (!File.Exists(ini)) return "";
            try
            {
                foreach (string raw in File.ReadAllLines(ini))
                {
                    string l = raw.Trim();
                    if (l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                        return l.Substring(key.Length + 1).Trim();
                }
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>
        /// The ANSI variant of the Win32 profile API writes the key into the named section, which
        /// Apply relies on to update values in place.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern bool WritePrivateProfileStringA(string lpAppName, string lpKeyName,
            string lpString, string lpFileName);

        // system.ini 不存在時寫入的預設內容
        public const string IniTemplate =
            "[video]\r\ntexture=0\r\nanimation=1\r\ncameraRotate=1\r\ngroundMark=1\r\n" +
            "depth32=1\r\nquality=0\r\nfullScreen=0\r\npixel1024=1\r\n" +
            "[audio]\r\nmusicSound=5\r\nmusicEffect=10\r\n[gameOption]\r\nrunMode=0\r\nhelpMode=0\r\n";
    }
}
