using System;
using System.Collections.Generic;

namespace IxdeVio
{
    // 更新伺服器的 manifest.json
    public sealed class Manifest
    {
        public string Version = "";
        public List<MFile> Files = new List<MFile>();
        public List<string> Dirs = new List<string>();
        public List<string> Delete = new List<string>();
        public List<MPart> Parts = new List<MPart>(); // 依 Index 排序
        public long TotalSize;
        public bool HasLauncher;
        public string LauncherPath = "";

        // 不是 manifest 物件就丟例外，命令列回 ERROR、exit 2
        public static Manifest Parse(string text)
        {
            Dictionary<string, object> o = JsonMini.AsObj(JsonMini.Parse(text));
            if (o == null) throw new FetchException("manifest.json 不是 JSON 物件");
            Manifest m = new Manifest();
            m.Version = JsonMini.Str(o, "version", "");
            foreach (Dictionary<string, object> f in Objs(o, "files"))
            {
                MFile mf = new MFile();
                mf.Path = JsonMini.Str(f, "p", ""); mf.Size = JsonMini.Num(f, "s", 0);
                mf.Md5 = JsonMini.Str(f, "h", ""); mf.Part = JsonMini.Int(f, "b", -1);
                m.Files.Add(mf);
                m.TotalSize += mf.Size;
            }
            m.Dirs = Strs(o, "dirs");
            m.Delete = Strs(o, "delete");
            foreach (Dictionary<string, object> p in Objs(o, "parts"))
            {
                MPart mp = new MPart();
                mp.Index = JsonMini.Int(p, "i", 0); mp.Name = JsonMini.Str(p, "name", "");
                mp.Size = JsonMini.Num(p, "size", -1); mp.Md5 = JsonMini.Str(p, "md5", "");
                m.Parts.Add(mp);
            }
            m.Parts.Sort(delegate (MPart a, MPart b) { return a.Index.CompareTo(b.Index); });
            Dictionary<string, object> l = JsonMini.AsObj(o.ContainsKey("launcher") ? o["launcher"] : null);
            m.HasLauncher = l != null;
            m.LauncherPath = JsonMini.Str(l, "path", "");
            return m;
        }

        static List<Dictionary<string, object>> Objs(Dictionary<string, object> o, string key)
        {
            List<Dictionary<string, object>> r = new List<Dictionary<string, object>>();
            List<object> l = JsonMini.AsList(o.ContainsKey(key) ? o[key] : null);
            if (l != null) foreach (object x in l) { Dictionary<string, object> d = JsonMini.AsObj(x); if (d != null) r.Add(d); }
            return r;
        }

        static List<string> Strs(Dictionary<string, object> o, string key)
        {
            List<string> r = new List<string>();
            List<object> l = JsonMini.AsList(o.ContainsKey(key) ? o[key] : null);
            if (l != null) foreach (object x in l) { string s = x as string; if (s != null) r.Add(s); }
            return r;
        }
    }

    // manifest 的一個檔案：路徑、大小、md5、所在 part（沒有時為 -1）
    public sealed class MFile
    {
        public string Path = "";
        public long Size;
        public string Md5 = "";
        public int Part = -1;
    }

    // 壓縮包 part；Md5 空白時 Engine 改讀 parts.json
    public sealed class MPart
    {
        public int Index;
        public string Name = "";
        public long Size = -1;
        public string Md5 = "";
    }

    public sealed class Announcement
    {
        public string Id = "", Version = "", Title = "", Body = "", TsIso = "";
    }

    // install/update/repair 的結果摘要
    public sealed class SyncResult
    {
        public string Mode, Target, BaseUrl, Version;
        public int FileCount, Downloaded, Extracted, UpToDate;
        public long Wire, Resumed;
        public List<string> Deleted = new List<string>();
        public List<string> Errors = new List<string>();
        public double Seconds;
        public VerifyResult Verify;
    }

    public sealed class VerifyResult
    {
        public int Ok, Bad;
        public List<string> Problems = new List<string>();
        public List<string> BadFiles = new List<string>();
        public Dictionary<string, int> ByState = new Dictionary<string, int>();
    }

    public sealed class FetchException : Exception
    {
        public FetchException(string message) : base(message) { }
    }
}
