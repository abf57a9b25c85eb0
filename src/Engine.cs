/*
 * Downloads the files listed in a remote manifest into the configured install directory, checking
 * each one by size and MD5, and can later repair bad files. Install loads the manifest and uses
 * LocalState to find files that are not already correct. It then either downloads zip parts and
 * extracts the needed members, or downloads each file on its own. Every download goes through
 * Fetch into a ".dl.tmp" file under the ".partial" folder and is then moved into place by
 * AtomicPut. Repair runs Verify, downloads only the failing files again without resuming, and runs
 * Verify a second time. Cfg, Log, Resume, Retries and the Progress callback are shared by all of
 * these paths.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace IxdeVio
{
    public sealed class Engine
    {
        /// <summary>
        /// Sent as the User-Agent header on every request made by GetText and Fetch.
        /// </summary>
        public const string UA = "IxdeVio/1.0";
        /// <summary>
        /// Buffer size of 1 MiB, used for hashing, for streaming downloads and for extracting zip
        /// entries.
        /// </summary>
        private const int Chunk = 1024 * 1024;

        public Cfg Cfg;
        public Log Log;
        /// <summary>
        /// Called synchronously on the working thread through Report. Because Report swallows
        /// exceptions, a failing callback cannot stop a download.
        /// </summary>
        public Action<long, long, string> Progress; // (done,total,label), may be null
        /// <summary>
        /// Only Install reads this flag. Repair always passes false to Fetch, so a repair never
        /// resumes an old partial file.
        /// </summary>
        public bool Resume = true;
        /// <summary>
        /// Fetch makes up to Retries + 1 attempts. With 3, the fourth failed attempt throws a
        /// FetchException.
        /// </summary>
        public int Retries = 3;

        public Engine(Cfg cfg, Log log) { Cfg = cfg; Log = log; }

        private string Target { get { return Cfg.InstallDir; } }
        /// <summary>
        /// Staging folder inside the install directory. It holds ".dl.tmp" downloads, downloaded
        /// zip parts, ".ex.tmp" extraction stages, state.json and installed.json.
        /// </summary>
        private string Partial { get { return Path.Combine(Cfg.InstallDir, ".partial"); } }

        public static string UrlFor(string baseUrl, string rel)
        {
            string b = baseUrl.TrimEnd('/');
            string[] parts = rel.Replace('\\', '/').Split('/');
            StringBuilder sb = new StringBuilder(b);
            foreach (string p in parts) { sb.Append('/'); sb.Append(Uri.EscapeDataString(p)); }
            return sb.ToString();
        }

        /// <summary>
        /// Resolves rel against baseDir and throws a FetchException when the resolved path does not
        /// start with the root. For example, "../x" resolves outside the root and throws. The root
        /// is given a trailing separator, so a sibling folder whose name merely starts with the
        /// root's name does not pass the prefix test. An empty baseDir means the current directory.
        /// The result has no long-path prefix, so callers wrap it in LongPath.
        /// </summary>
        private static string Under(string baseDir, string rel)
        {
            string root = Path.GetFullPath(baseDir.Length == 0 ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new FetchException(rel + ": 路徑超出安裝目錄");
            return full;
        }

        /// <summary>
        /// Every file system call in this class goes through this method. Paths of 240 characters
        /// or fewer are returned fully resolved but without the prefix.
        /// </summary>
        public static string LongPath(string path)
        {
            // \\?\ prefix for absolute paths over 240 chars
            string full = Path.GetFullPath(path);
            if (full.Length > 240 && !full.StartsWith(@"\\?\")) full = @"\\?\" + full;
            return full;
        }

        /// <summary>
        /// Hashes the file in 1 MiB blocks, so memory use does not grow with file size. The result
        /// is lowercase hex and is compared to manifest values with ordinal equality, so manifest
        /// MD5s must also be lowercase.
        /// </summary>
        public static string Md5File(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = new FileStream(LongPath(path), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] buf = new byte[Chunk];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) md5.TransformBlock(buf, 0, n, null, 0);
                md5.TransformFinalBlock(buf, 0, 0);
                return Hex(md5.Hash);
            }
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so a 16-byte MD5 becomes a 32-character
        /// string.
        /// </summary>
        private static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private void Report(long done, long total, string label)
        {
            // Copying the delegate to a local means a concurrent reset of Progress to null between
            // the check and the call cannot cause a null invocation.
            Action<long, long, string> p = Progress;
            if (p != null) { try { p(done, total, label); } catch { } }
        }

        public string GetText(string url)
        {
            // Single attempt with no retry. A non-success status surfaces as a WebException to the
            // caller. The body is decoded as UTF-8.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = UA; req.Timeout = 60000; req.ReadWriteTimeout = 120000;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
        }

        public Manifest LoadManifest()
        {
            string url = UrlFor(Cfg.BaseUrl, "manifest.json");
            Log.Say("抓取 manifest.json: " + url);
            // Any network or parse failure propagates, which aborts Install or Repair before any
            // file is touched.
            string txt = GetText(url);
            Manifest m = Manifest.Parse(txt);
            // Size is logged in MiB with one decimal place. For example, a TotalSize of 5242880 is
            // logged as "5.0".
            Log.Say("manifest v" + m.Version + ": " + m.Files.Count + " 個檔案, " +
                    (m.TotalSize / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                    " MiB, " + m.Parts.Count + " 個 part");
            // A launcher entry is only logged. Nothing in this class downloads it.
            if (m.HasLauncher) Log.Say("manifest 內含 launcher{} (" + m.LauncherPath + ") - v1 啟動器不自動更新，忽略");
            return m;
        }

        public Announcement LoadAnnouncement()
        {
            string url = UrlFor(Cfg.BaseUrl, "announcement.json");
            string txt = GetText(url);
            // If the top-level JSON is not an object, the Announcement is returned with its fields
            // left at their defaults. Missing keys become empty strings.
            Dictionary<string, object> o = JsonMini.AsObj(JsonMini.Parse(txt));
            Announcement a = new Announcement();
            if (o != null)
            {
                a.Id = JsonMini.Str(o, "id", ""); a.Version = JsonMini.Str(o, "version", "");
                a.Title = JsonMini.Str(o, "title", ""); a.Body = JsonMini.Str(o, "body", "");
                a.TsIso = JsonMini.Str(o, "tsIso", "");
            }
            return a;
        }

        // ---- resumable, md5-verified download --------------------------------

        public long Fetch(string url, string tmp, long size, string md5, bool resume, Action<long, long> itemProg)
        {
            // Downloads url into tmp and returns the number of bytes received over the network
            // during this call. A negative size skips the length check, and a null or empty md5
            // skips the hash check. With resume set, an existing tmp is treated as an already
            // downloaded prefix. Otherwise the existing tmp is deleted first.
            Directory.CreateDirectory(LongPath(Path.GetDirectoryName(tmp)));
            long have = 0;
            if (File.Exists(LongPath(tmp)))
            {
                if (resume) have = new FileInfo(LongPath(tmp)).Length;
                else File.Delete(LongPath(tmp));
            }
            // A temp file longer than the expected size cannot be a valid prefix, so it is
            // discarded.
            if (size >= 0 && have > size) { File.Delete(LongPath(tmp)); have = 0; }
            MD5 md5c = MD5.Create();
            // The bytes already on disk are hashed first, so the incremental MD5 covers the whole
            // file once the new bytes are appended.
            if (have > 0)
            {
                using (FileStream fs = new FileStream(LongPath(tmp), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] b = new byte[Chunk]; int n;
                    while ((n = fs.Read(b, 0, b.Length)) > 0) md5c.TransformBlock(b, 0, n, null, 0);
                }
            }
            // wire counts bytes written across attempts, and have + wire is the offset for the
            // next request. Example: have 1000, and an attempt writes 500 before failing, so the
            // retry asks for the range starting at byte 1500.
            int attempt = 0; long wire = 0;
            for (;;)
            {
                attempt++;
                HttpWebResponse resp = null; Stream src = null; FileStream fs = null;
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.UserAgent = UA; req.Timeout = 60000; req.ReadWriteTimeout = 600000;
                    // AddRange with one value requests everything from that offset to the end.
                    if (have + wire > 0) req.AddRange(have + wire);
                    resp = (HttpWebResponse)req.GetResponse();
                    FileMode mode;
                    // A 200 reply to a range request carries the whole body, so the hash and
                    // counters restart and the file is overwritten.
                    if (have + wire > 0 && resp.StatusCode == HttpStatusCode.OK)
                    { // server ignored Range
                        have = 0; wire = 0; md5c = MD5.Create(); mode = FileMode.Create;
                    }
                    else if (have + wire > 0 && resp.StatusCode == HttpStatusCode.PartialContent) mode = FileMode.Append;
                    else mode = FileMode.Create;
                    src = resp.GetResponseStream();
                    fs = new FileStream(LongPath(tmp), mode, FileAccess.Write, FileShare.None);
                    byte[] buf = new byte[Chunk]; int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        md5c.TransformBlock(buf, 0, n, null, 0);
                        wire += n;
                        // The callback receives the absolute byte position in the file and the
                        // expected size, not the bytes of this attempt alone.
                        if (itemProg != null) itemProg(have + wire, size);
                    }
                    fs.Flush();
                    // The loop ends only after the response stream has been read to the end
                    // without an exception.
                    break;
                }
                catch (WebException e)
                {
                    HttpWebResponse er = e.Response as HttpWebResponse;
                    // A 416 on a resumed request means the stored prefix no longer fits the server
                    // copy. The file is deleted and the download restarts from zero with no sleep,
                    // though the attempt still counts toward Retries.
                    bool rangeBad = (er != null && er.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have + wire > 0);
                    if (rangeBad)
                    {
                        if (File.Exists(LongPath(tmp))) File.Delete(LongPath(tmp));
                        have = 0; wire = 0; md5c = MD5.Create();
                        if (attempt > Retries) throw new FetchException(url + ": 416 after retries");
                        continue;
                    }
                    if (attempt > Retries) throw new FetchException(url + ": " + e.Message);
                    // Linear backoff: 400, 800, then 1200 ms for attempts 1 to 3 with the default
                    // Retries.
                    Thread.Sleep(400 * attempt);
                }
                catch (IOException e)
                {
                    if (attempt > Retries) throw new FetchException(url + ": " + e.Message);
                    Thread.Sleep(400 * attempt);
                }
                finally
                {
                    // Closing here releases the write handle before the next attempt reopens the
                    // same file in Append mode.
                    if (fs != null) { try { fs.Close(); } catch { } }
                    if (src != null) { try { src.Close(); } catch { } }
                    if (resp != null) { try { resp.Close(); } catch { } }
                }
            }
            // The length on disk is checked before the hash, so a truncated download fails on size
            // without computing the MD5.
            long total = new FileInfo(LongPath(tmp)).Length;
            if (size >= 0 && total != size)
                throw new FetchException(url + ": size " + total + " != expected " + size);
            md5c.TransformFinalBlock(new byte[0], 0, 0);
            string got = Hex(md5c.Hash);
            // On a hash mismatch the temp file is deleted, so a later resume cannot build on bad
            // bytes.
            if (md5 != null && md5.Length > 0 && got != md5)
            {
                File.Delete(LongPath(tmp));
                throw new FetchException(url + ": md5 " + got + " != expected " + md5 + " (deleted partial)");
            }
            // Bytes resumed from disk are not included. Callers report those separately from rb.
            return wire;
        }

        /// <summary>
        /// When dest exists, File.Replace swaps in tmp in one step. If that throws, dest is deleted
        /// and tmp is moved instead. The destination directory is created first, because manifest
        /// paths can be nested.
        /// </summary>
        private static void AtomicPut(string tmp, string dest)
        {
            Directory.CreateDirectory(LongPath(Path.GetDirectoryName(dest)));
            if (File.Exists(LongPath(dest)))
            {
                try { File.Replace(LongPath(tmp), LongPath(dest), null, true); return; }
                catch { File.Delete(LongPath(dest)); }
            }
            File.Move(LongPath(tmp), LongPath(dest));
        }

        // ---- per-file state ---------------------------------------------------

        public string LocalState(MFile f, out long size, out string md5)
        {
            // Returns "missing", "unreadable", "wrongsize", "corrupt" or "ok". The out values are
            // filled only as far as the checks get. A path that Under rejects counts as
            // "unreadable". The cheap size comparison runs before hashing, so wrong-sized files
            // are never read.
            size = -1; md5 = null;
            string p;
            FileInfo fi;
            try { p = Under(Target, f.Path); fi = new FileInfo(LongPath(p)); if (!fi.Exists) return "missing"; }
            catch { return "unreadable"; }
            size = fi.Length;
            if (size != f.Size) return "wrongsize";
            try { md5 = Md5File(p); } catch { return "unreadable"; }
            if (md5 != f.Md5) return "corrupt";
            return "ok";
        }

        // ---- install (fresh install / whole-file update / resume) -------------

        public SyncResult Install(bool allowParts)
        {
            SyncResult res = new SyncResult();
            res.BaseUrl = Cfg.BaseUrl; res.Target = Target;
            DateTime t0 = DateTime.UtcNow;
            // The manifest is fetched before anything on disk changes, so a failed load leaves the
            // install as it was.
            Manifest man = LoadManifest();
            res.Version = man.Version; res.FileCount = man.Files.Count;

            Directory.CreateDirectory(LongPath(Target));
            Directory.CreateDirectory(LongPath(Partial));
            int dirsMade = 0;
            // Only directories that did not already exist are counted in dirsMade.
            foreach (string d in man.Dirs)
            {
                string dp = Under(Target, d);
                if (!Directory.Exists(LongPath(dp))) { Directory.CreateDirectory(LongPath(dp)); dirsMade++; }
            }
            Log.Say("建立目錄 " + dirsMade + " 個 (dirs[] 共 " + man.Dirs.Count + " 個)");

            // what still needs fetching: missing or md5-mismatched relative to manifest
            Dictionary<string, MFile> byPath = new Dictionary<string, MFile>();
            // Used to look up zip members by path. If a path appears twice in the manifest, the
            // later entry wins.
            foreach (MFile f in man.Files) byPath[f.Path] = f;
            List<MFile> todo = new List<MFile>();
            foreach (MFile f in man.Files)
            {
                long z; string m;
                // Any state other than "ok" queues the file, including "unreadable".
                if (LocalState(f, out z, out m) != "ok") todo.Add(f);
            }
            res.UpToDate = man.Files.Count - todo.Count;
            Log.Say("需要下載 " + todo.Count + " 個檔案，已有 " + res.UpToDate + " 個檔案是最新的");

            // Parts are used only when allowed, when the manifest lists parts, and when at least
            // half the files need fetching. With 100 files, 49 to fetch gives 98 < 100 and uses
            // files mode, while 50 to fetch uses parts.
            bool wantParts = allowParts && man.Parts.Count > 0 && !(todo.Count * 2 < man.Files.Count);
            res.Mode = wantParts ? "parts" : "files";
            Log.Say("模式: " + res.Mode + (wantParts ? " (首次安裝用 part 壓縮包)" : " (比對 md5 只抓異動檔案)"));

            Dictionary<string, MFile> todoByPath = new Dictionary<string, MFile>();
            foreach (MFile f in todo) todoByPath[f.Path] = f;

            if (wantParts)
            {
                long totalBytes = 0;
                List<MPart> parts = man.Parts;
                // If any part lacks an MD5, the whole list is replaced from parts.json and sorted
                // by index.
                bool need = false; foreach (MPart p in parts) if (p.Md5 == null || p.Md5.Length == 0) need = true;
                if (need)
                {
                    Log.Say("manifest parts[] 沒有 md5 - 改抓伺服器上的 parts.json");
                    Dictionary<string, object> px = JsonMini.AsObj(JsonMini.Parse(GetText(UrlFor(Cfg.BaseUrl, "parts.json"))));
                    List<object> pl = JsonMini.AsList(px["parts"]);
                    parts = new List<MPart>();
                    foreach (object o in pl)
                    {
                        Dictionary<string, object> po = JsonMini.AsObj(o);
                        MPart mp = new MPart();
                        mp.Index = JsonMini.Int(po, "i", 0); mp.Name = JsonMini.Str(po, "name", "");
                        mp.Size = JsonMini.Num(po, "size", -1); mp.Md5 = JsonMini.Str(po, "md5", "");
                        parts.Add(mp);
                    }
                    parts.Sort(delegate (MPart a, MPart b) { return a.Index.CompareTo(b.Index); });
                }
                // Parts with a negative size add nothing to the progress total.
                foreach (MPart mp in parts) totalBytes += Math.Max(0, mp.Size);
                long baseDone = 0;
                foreach (MPart part in parts)
                {
                    string outPart = Under(Partial, part.Name);
                    string tmp = outPart + ".dl.tmp";
                    // The temp file's length is measured before Fetch and recorded as resumed
                    // bytes for this part.
                    long rb = Resume && File.Exists(LongPath(tmp)) ? new FileInfo(LongPath(tmp)).Length : 0;
                    DateTime t1 = DateTime.UtcNow;
                    // bd fixes this part's starting offset for the progress delegate, because
                    // baseDone advances after Fetch returns.
                    long bd = baseDone;
                    long wire = Fetch(UrlFor(Cfg.BaseUrl, part.Name), tmp, part.Size, part.Md5, Resume,
                        delegate (long got, long tot) { Report(bd + got, totalBytes, "下載 " + part.Name); });
                    baseDone += Math.Max(part.Size, 0);
                    AtomicPut(tmp, outPart);
                    res.Wire += wire; if (rb > 0) res.Resumed += rb;
                    Log.Say(part.Name + " 完成 (" + new FileInfo(LongPath(outPart)).Length + " bytes, md5 ok, 續傳 " + rb +
                            " bytes) 耗時 " + (DateTime.UtcNow - t1).TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s");
                    // Marks this part as done in state.json before extraction starts.
                    WritePartState(part, true);
                    using (System.IO.Compression.ZipArchive za = System.IO.Compression.ZipFile.OpenRead(LongPath(outPart)))
                    {
                        foreach (System.IO.Compression.ZipArchiveEntry e in za.Entries)
                        {
                            string name = e.FullName.Replace('\\', '/');
                            // Directory entries, empty names and names containing ".." are
                            // skipped.
                            if (name.Length == 0 || name[name.Length - 1] == '/' || name.IndexOf("..", StringComparison.Ordinal) >= 0) continue;
                            MFile mf;
                            // Members not in the manifest are only warned about. Members already
                            // correct on disk are skipped, so valid files are not rewritten.
                            if (!byPath.TryGetValue(name, out mf)) { Log.Say("WARN 未預期的 zip 成員 " + part.Name + "!" + name); continue; }
                            if (!todoByPath.ContainsKey(name)) continue; // already correct
                            // A member found in a different part than the manifest says is
                            // recorded as an error but is still extracted.
                            if (mf.Part != -1 && mf.Part != part.Index) res.Errors.Add(name + ": manifest 說 part " + mf.Part + " 但在 " + part.Name);
                            string dest = Under(Target, name);
                            // Extraction goes to a staging copy under Partial, so the destination
                            // is replaced only after size and MD5 match.
                            string stage = Under(Partial, name) + ".ex.tmp";
                            Directory.CreateDirectory(LongPath(Path.GetDirectoryName(stage)));
                            using (MD5 md5c = MD5.Create())
                            using (Stream src = e.Open())
                            using (FileStream fs = new FileStream(LongPath(stage), FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                byte[] buf = new byte[Chunk]; int n; long total = 0;
                                while ((n = src.Read(buf, 0, buf.Length)) > 0) { fs.Write(buf, 0, n); md5c.TransformBlock(buf, 0, n, null, 0); total += n; }
                                md5c.TransformFinalBlock(buf, 0, 0);
                                // On a size or MD5 mismatch an error is recorded, the stage is
                                // removed, and the existing destination is left untouched.
                                if (total != mf.Size) { res.Errors.Add(name + ": 解出 " + total + " bytes, manifest 說 " + mf.Size); fs.Close(); File.Delete(LongPath(stage)); continue; }
                                if (Hex(md5c.Hash) != mf.Md5) { res.Errors.Add(name + ": 解出 md5 " + Hex(md5c.Hash) + " != manifest " + mf.Md5); fs.Close(); File.Delete(LongPath(stage)); continue; }
                            }
                            // Runs after the using block has closed the stage file, so the move
                            // does not hit an open handle.
                            AtomicPut(stage, dest);
                            res.Extracted++;
                        }
                    }
                    // Each zip is deleted once its members are extracted, so only one part at a
                    // time stays in Partial.
                    File.Delete(LongPath(outPart)); // full paths live under target now; parts were staging
                }
                // Counts files extracted, not parts downloaded.
                res.Downloaded = res.Extracted;
            }
            else
            {
                long totalBytes = 0;
                foreach (MFile f in todo) totalBytes += f.Size;
                long baseDone = 0;
                int n0 = 0;
                foreach (MFile f in todo)
                {
                    n0++;
                    long bd = baseDone;
                    Log.Say("[" + n0 + "/" + todo.Count + "] 下載 " + f.Path + " (" + f.Size + " bytes)");
                    // A failure on one file is recorded, and the loop goes on with the next file.
                    try
                    {
                        string tmp = Under(Partial, f.Path) + ".dl.tmp";
                        string dest = Under(Target, f.Path);
                        long rb = Resume && File.Exists(LongPath(tmp)) ? new FileInfo(LongPath(tmp)).Length : 0;
                        long wire = Fetch(UrlFor(Cfg.BaseUrl, f.Path), tmp, f.Size, f.Md5, Resume,
                            delegate (long got, long tot) { Report(bd + got, totalBytes, "下載 " + f.Path); });
                        AtomicPut(tmp, dest);
                        res.Downloaded++; res.Wire += wire; if (rb > 0) res.Resumed += rb;
                    }
                    catch (Exception e)
                    {
                        res.Errors.Add(f.Path + ": " + e.Message);
                        Log.Say("ERROR " + f.Path + ": " + e.Message);
                    }
                    // baseDone advances even after a failure, so later files report progress from
                    // their own starting offset.
                    baseDone += f.Size;
                }
            }

            // deletions listed by the manifest
            int del = 0, delGone = 0;
            // Paths rejected by Under or files that cannot be deleted only produce a warning.
            // Paths already absent are counted in delGone.
            foreach (string rel in man.Delete)
            {
                try
                {
                    string p = Under(Target, rel);
                    if (File.Exists(LongPath(p))) { File.Delete(LongPath(p)); del++; res.Deleted.Add(rel); }
                    else delGone++;
                }
                catch (Exception e) { Log.Say("WARN 無法刪除 " + rel + " (" + e.Message + ")"); }
            }
            Log.Say("delete[]: 移除 " + del + " 個, 不存在 " + delGone + " 個");

            // The manifest version is recorded even when some files failed. The final Verify
            // result shows how many are still bad.
            WriteInstalled(man);
            res.Verify = Verify(man);
            res.Seconds = (DateTime.UtcNow - t0).TotalSeconds;
            Log.Say("驗證: " + res.Verify.Ok + " ok, " + res.Verify.Bad + " bad, 耗時 " +
                    res.Seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s");
            return res;
        }

        // ---- repair: verify everything, re-download only what is bad ---------

        public SyncResult Repair()
        {
            SyncResult res = new SyncResult();
            res.Mode = "repair"; res.BaseUrl = Cfg.BaseUrl; res.Target = Target;
            DateTime t0 = DateTime.UtcNow;
            Manifest man = LoadManifest();
            res.Version = man.Version; res.FileCount = man.Files.Count;
            // Unlike Install, Repair does not create the install directory and refuses to run
            // without it.
            if (!Directory.Exists(LongPath(Target))) throw new FetchException("安裝目錄不存在: " + Target);
            Directory.CreateDirectory(LongPath(Partial));

            Log.Say("修復: 第一遍驗證所有檔案");
            VerifyResult v1 = Verify(man);
            Log.Say("第一遍: " + v1.Ok + " ok, " + v1.Bad + " 損毀 " + States(v1));

            List<MFile> needFix = new List<MFile>();
            Dictionary<string, bool> bad = new Dictionary<string, bool>();
            // needFix keeps manifest order, not the sorted order of BadFiles.
            foreach (string p in v1.BadFiles) bad[p] = true;
            foreach (MFile f in man.Files) if (bad.ContainsKey(f.Path)) needFix.Add(f);

            long totalBytes = 0; foreach (MFile f in needFix) totalBytes += f.Size;
            long baseDone = 0; int n0 = 0;
            foreach (MFile f in needFix)
            {
                n0++;
                long bd = baseDone;
                Log.Say("[" + n0 + "/" + needFix.Count + "] 重新下載 " + f.Path);
                try
                {
                    string tmp = Under(Partial, f.Path) + ".dl.tmp";
                    string dest = Under(Target, f.Path);
                    // Deleting the temp file together with passing resume false makes every repair
                    // download start from byte zero.
                    if (File.Exists(LongPath(tmp))) File.Delete(LongPath(tmp)); // stale partial from the bad copy
                    long wire = Fetch(UrlFor(Cfg.BaseUrl, f.Path), tmp, f.Size, f.Md5, false,
                        delegate (long got, long tot) { Report(bd + got, totalBytes, "修復 " + f.Path); });
                    AtomicPut(tmp, dest);
                    res.Downloaded++; res.Wire += wire;
                }
                catch (Exception e)
                {
                    res.Errors.Add(f.Path + ": " + e.Message);
                    Log.Say("ERROR " + f.Path + ": " + e.Message);
                }
                baseDone += f.Size;
            }

            Log.Say("修復: 第二遍驗證");
            // The second pass measures the outcome after the repair downloads, including any
            // downloads that failed.
            res.Verify = Verify(man);
            res.Seconds = (DateTime.UtcNow - t0).TotalSeconds;
            Log.Say("第二遍: " + res.Verify.Ok + " ok, " + res.Verify.Bad + " bad, 修好 " + res.Downloaded + " 個檔案");
            return res;
        }

        /// <summary>
        /// Formats per-state counts as text such as "(ok=10, corrupt=2)", in the dictionary's
        /// enumeration order.
        /// </summary>
        private static string States(VerifyResult v)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('(');
            bool first = true;
            foreach (KeyValuePair<string, int> kv in v.ByState)
            {
                if (!first) sb.Append(", "); first = false;
                sb.Append(kv.Key).Append('=').Append(kv.Value);
            }
            sb.Append(')');
            return sb.ToString();
        }

        // ---- verification -----------------------------------------------------

        public VerifyResult Verify(Manifest man)
        {
            // Checks every manifest file with LocalState and tallies the results by state.
            // Progress is reported every 50 files, so 120 files report at 50 and 100 only.
            // Problems and BadFiles receive the same paths and are sorted ordinally.
            VerifyResult v = new VerifyResult();
            int i = 0;
            foreach (MFile f in man.Files)
            {
                i++;
                long z; string m;
                string st = LocalState(f, out z, out m);
                int c;
                if (v.ByState.TryGetValue(st, out c)) v.ByState[st] = c + 1; else v.ByState[st] = 1;
                if (st == "ok") v.Ok++; else { v.Bad++; v.Problems.Add(f.Path); v.BadFiles.Add(f.Path); }
                if (i % 50 == 0) Report(i, man.Files.Count, "驗證檔案 " + i + "/" + man.Files.Count);
            }
            v.Problems.Sort(StringComparer.Ordinal);
            v.BadFiles.Sort(StringComparer.Ordinal);
            return v;
        }

        // ---- state files ------------------------------------------------------

        private void WritePartState(MPart part, bool done)
        {
            // Reads state.json, updates or adds the entry for this part by name, and writes the
            // file back. When done is false, "have" is stored as 0. Any failure is logged and
            // never thrown, so bookkeeping problems cannot stop an install.
            try
            {
                string sp = Path.Combine(Partial, "state.json");
                Dictionary<string, object> cur = null;
                if (File.Exists(LongPath(sp))) cur = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(LongPath(sp), Encoding.UTF8)));
                if (cur == null) cur = new Dictionary<string, object>();
                Dictionary<string, object> parts = JsonMini.AsObj(cur.ContainsKey("parts") ? cur["parts"] : null);
                if (parts == null) parts = new Dictionary<string, object>();
                Dictionary<string, object> e = new Dictionary<string, object>();
                e["have"] = done ? part.Size : 0; e["size"] = part.Size; e["done"] = done;
                parts[part.Name] = e;
                cur["parts"] = parts; cur["baseUrl"] = Cfg.BaseUrl;
                cur["updatedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
                File.WriteAllText(LongPath(sp), JsonMini.Write(cur), new UTF8Encoding(false));
            }
            catch (Exception e) { Log.Say("WARN 無法寫入 state.json: " + e.Message); }
        }

        private void WriteInstalled(Manifest man)
        {
            try
            {
                // Records the installed manifest version, the base URL and the file count in
                // Partial, where InstalledVersion reads it back.
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["version"] = man.Version; o["baseUrl"] = Cfg.BaseUrl; o["fileCount"] = man.Files.Count;
                o["installedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
                File.WriteAllText(LongPath(Path.Combine(Partial, "installed.json")), JsonMini.Write(o), new UTF8Encoding(false));
            }
            catch (Exception e) { Log.Say("WARN 無法寫入 installed.json: " + e.Message); }
        }

        /// <summary>
        /// Returns the recorded version, or an empty string when installed.json is absent,
        /// unreadable or has no version.
        /// </summary>
        public string InstalledVersion()
        {
            try
            {
                string p = Path.Combine(Partial, "installed.json");
                if (!File.Exists(LongPath(p))) return "";
                Dictionary<string, object> o = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(LongPath(p), Encoding.UTF8)));
                return JsonMini.Str(o, "version", "");
            }
            catch { return ""; }
        }
    }
}
