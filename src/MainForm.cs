/*
 * Builds the launcher window and connects it to the Cfg, Log and Engine objects that the
 * constructor creates. Install and Repair run on a thread-pool thread through RunSync. Engine
 * progress callbacks and Log lines are passed back to the UI thread with BeginInvoke before any
 * control is touched. The busy flag is set and cleared only on the UI thread, and it stops a
 * second operation or a game launch from starting while one is running. The window-size drop-down
 * is filled from WinSize against the desktop work area, and the chosen entry is written into the
 * install directory on every change and again just before the game starts.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace IxdeVio
{
    // 主視窗：背景圖 + 頂部標題列 + 左側公告面版 + 底部狀態列/按鈕。
    // 檔案（寫在 launcher 旁邊，可改）：bg.png/bg.jpg 背景、icon.ico 圖示。
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Folder that holds the launcher; launcher.json, launcher.log, the background images and
        /// icon.ico are all looked up relative to it.
        /// </summary>
        private readonly string exeDir;
        private readonly Cfg cfg;
        private readonly Log log;
        private readonly Engine engine;
        /// <summary>
        /// True while RunSync has an operation in flight; only UI-thread code reads or writes it,
        /// so no lock is used.
        /// </summary>
        private bool busy;

        private PictureBox bgBox;
        private Label titleLabel;
        private Label verLabel;
        private Label statusLabel;
        private ProgressBar bar;
        private Button bInstall, bRepair, bPlay;
        private Label labSize;
        private ComboBox cbSize;

        private Panel annPanel;
        private Label annTitle;
        private RichTextBox annBody;
        private string cfgPath = "";
        // 目前視窗可用解析度 ["label","w","h"]，依顯示器工作區過濾而來，與下拉項目順序一致
        private System.Collections.Generic.List<string[]> shownSizes = new System.Collections.Generic.List<string[]>();

        // 色票（亮色系，文字用深色）
        private static readonly Color PanelLight = Color.FromArgb(233, 242, 250);   // 標題列與底部面版
        private static readonly Color PanelLighter = Color.FromArgb(243, 249, 254); // 公告面版
        private static readonly Color Ink = Color.FromArgb(16, 42, 74);
        private static readonly Color InkSoft = Color.FromArgb(88, 104, 124);

        /// <summary>
        /// Order matters here: cfg and log must exist before Engine is built, and the Progress and
        /// Line hooks are attached before BuildUi runs.
        /// </summary>
        public MainForm(string exeDir)
        {
            this.exeDir = exeDir;
            this.cfgPath = Path.Combine(exeDir, "launcher.json");
            cfg = Cfg.Load(cfgPath, Path.Combine(exeDir, "client"));
            // Writes launcher.json on first run; a failed write is ignored, so the launcher still
            // opens with the values Cfg.Load returned.
            if (!File.Exists(cfgPath)) { try { cfg.Save(cfgPath); } catch (Exception) { } }
            log = new Log(Path.Combine(exeDir, "launcher.log"));
            engine = new Engine(cfg, log);
            engine.Progress = OnProgress;
            log.Line += OnLogLine;
            BuildUi();
            // FillSizes may replace a saved window size that is no longer offered and mark the
            // config dirty, so this save must come after BuildUi.
            cfg.SaveIfDirty(cfgPath);
        }

        static Font PickFont(float size, FontStyle style)
        {
            // The first family in the preference order that is installed wins; with none
            // installed, the system default font is used.
            string[] pref = { "Microsoft JhengHei", "PMingLiU", "SimSun", "Segoe UI" };
            using (var col = new System.Drawing.Text.InstalledFontCollection())
            {
                // Preferences form the outer loop and installed families the inner one, so
                // preference order decides; with both SimSun and Segoe UI installed, SimSun is
                // chosen.
                foreach (string p in pref)
                    foreach (FontFamily f in col.Families)
                        if (f.Name == p) return new Font(f.Name, size, style);
            }
            return new Font(SystemFonts.DefaultFont.Name, size, style);
        }

        /// <summary>
        /// Tries bg.png, then bg.jpg, then bg.jpeg, and returns the first one that decodes; an
        /// unreadable file is logged and the next name is tried, and null means no usable image.
        /// </summary>
        Image LoadBg()
        {
            string[] names = { "bg.png", "bg.jpg", "bg.jpeg" };
            foreach (string nm in names)
            {
                string path = Path.Combine(exeDir, nm);
                if (!File.Exists(path)) continue;
                try
                {
                    // Opened read-only with FileShare.Read so other readers are not blocked while
                    // the image is decoded; the usings then release the file.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (Image im = Image.FromStream(fs))
                        return new Bitmap(im); // 複製一份，串流關閉後圖仍可用
                }
                catch (Exception ex)
                {
                    log.Say("WARN 背景圖讀取失敗 " + nm + ": " + ex.Message);
                }
            }
            return null;
        }

        void BuildUi()
        {
            // Every Location and Size below is a fixed pixel value that assumes a 720-pixel-wide
            // client area; AutoScaleMode.None keeps them from being rescaled.
            AutoScaleMode = AutoScaleMode.None;
            Text = "夢之海盜王online啟動器";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = PickFont(9f, FontStyle.Regular);

            string iconPath = Path.Combine(exeDir, "icon.ico");
            if (File.Exists(iconPath))
            {
                try { Icon = new Icon(iconPath); }
                catch (Exception ex) { log.Say("WARN icon.ico 讀取失敗: " + ex.Message); }
            }

            Image bg = LoadBg();
            int clientW = 720;
            int clientH = 516;
            if (bg != null)
            {
                // Height follows the image aspect ratio at the fixed width of 720, clamped to
                // 430..700; a 1920x1080 image gives round(720*1080/1920) = 405, which is raised to
                // 430.
                clientH = (int)Math.Round(clientW * (double)bg.Height / bg.Width);
                if (clientH < 430) clientH = 430;
                if (clientH > 700) clientH = 700;
            }
            ClientSize = new Size(clientW, clientH);

            // 頂部：標題 + 版本號
            Panel top = new Panel();
            top.Dock = DockStyle.Top; top.Height = 48; top.BackColor = PanelLight;
            Controls.Add(top);

            titleLabel = new Label();
            titleLabel.Text = "夢之海盜王online啟動器";
            titleLabel.Font = PickFont(15f, FontStyle.Bold);
            titleLabel.ForeColor = Ink;
            titleLabel.BackColor = Color.Transparent;
            titleLabel.AutoSize = false;
            titleLabel.Location = new Point(12, 11);
            titleLabel.Size = new Size(470, 28);
            top.Controls.Add(titleLabel);

            verLabel = new Label();
            verLabel.Text = "版本：未安裝";
            verLabel.ForeColor = InkSoft;
            verLabel.AutoSize = false;
            verLabel.TextAlign = ContentAlignment.MiddleRight;
            verLabel.Location = new Point(480, 15);
            verLabel.Size = new Size(228, 20);
            top.Controls.Add(verLabel);

            // 底部面版（狀態列 + 按鈕）
            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom; bottom.Height = 78; bottom.BackColor = PanelLight;
            Controls.Add(bottom);

            statusLabel = new Label();
            statusLabel.Text = "就緒";
            statusLabel.ForeColor = Ink;
            statusLabel.AutoSize = false;
            statusLabel.Location = new Point(12, 8);
            statusLabel.Size = new Size(696, 18);
            bottom.Controls.Add(statusLabel);

            // 視窗大小下拉：依目前桌面工作區去掉太大的項目
            labSize = new Label();
            labSize.Text = "視窗大小";
            labSize.ForeColor = InkSoft;
            labSize.AutoSize = false;
            labSize.TextAlign = ContentAlignment.MiddleLeft;
            labSize.Location = new Point(10, 36); labSize.Size = new Size(58, 22);
            bottom.Controls.Add(labSize);

            cbSize = new ComboBox();
            cbSize.DropDownStyle = ComboBoxStyle.DropDownList;
            cbSize.Location = new Point(70, 35); cbSize.Size = new Size(150, 24);
            // 使用者一改就立刻套用並寫回遊戲目錄，不必先安裝/更新
            cbSize.SelectedIndexChanged += (s, ev) => ApplyWindowSize(false);
            // Fills the list and picks the first selection; it writes to statusLabel, so that
            // label must be created first.
            FillSizes();
            bottom.Controls.Add(cbSize);

            bar = new ProgressBar();
            bar.Location = new Point(230, 34); bar.Size = new Size(204, 26);
            // A range of 0..1000 lets OnProgress show progress in tenths of a percent.
            bar.Minimum = 0; bar.Maximum = 1000;
            bottom.Controls.Add(bar);

            bInstall = new Button();
            bInstall.Text = "安裝/更新";
            bInstall.Location = new Point(444, 32); bInstall.Size = new Size(96, 30);
            // Install and Repair both go through RunSync, so the work leaves the UI thread and the
            // busy flag blocks overlapping runs.
            bInstall.Click += (s, ev) => RunSync("安裝/更新", () => engine.Install(true));
            bottom.Controls.Add(bInstall);

            bRepair = new Button();
            bRepair.Text = "修復";
            bRepair.Location = new Point(548, 32); bRepair.Size = new Size(64, 30);
            bRepair.Click += (s, ev) => RunSync("修復", () => engine.Repair());
            bottom.Controls.Add(bRepair);

            bPlay = new Button();
            bPlay.Text = "進入遊戲";
            bPlay.Location = new Point(620, 32); bPlay.Size = new Size(88, 30);
            bPlay.Click += (s, ev) => Play();
            bottom.Controls.Add(bPlay);

            // 中間：背景圖
            bgBox = new PictureBox();
            bgBox.Dock = DockStyle.Fill;
            bgBox.SizeMode = PictureBoxSizeMode.Zoom;
            bgBox.BackColor = Color.FromArgb(150, 190, 215);
            if (bg != null) bgBox.Image = bg;
            Controls.Add(bgBox);
            bgBox.BringToFront(); // 最後停靠，填滿上下面版之間的區域

            // 公告欄：左側浮動面板
            int annH = clientH - top.Height - bottom.Height;
            int annW = 430; int annX = 12;
            annPanel = new Panel();
            annPanel.BackColor = PanelLighter;
            annPanel.BorderStyle = BorderStyle.FixedSingle;
            bgBox.Controls.Add(annPanel); // 是背景的子控制項，永遠貼在背景圖上層
            annPanel.Location = new Point(annX, 12);
            annPanel.Size = new Size(annW, annH - 24);

            annTitle = new Label();
            annTitle.Text = "公告";
            annTitle.Font = PickFont(11f, FontStyle.Bold);
            annTitle.ForeColor = Ink;
            annTitle.AutoSize = false;
            annPanel.Controls.Add(annTitle);
            annTitle.Location = new Point(10, 8);
            annTitle.Size = new Size(annW - 24, 24);

            annBody = new RichTextBox();
            annBody.ReadOnly = true;
            annBody.BorderStyle = BorderStyle.None;
            annBody.BackColor = PanelLighter;
            annBody.ForeColor = Color.FromArgb(32, 44, 60);
            annBody.Font = PickFont(9.5f, FontStyle.Regular);
            annBody.Text = "讀取中…";
            annBody.ScrollBars = RichTextBoxScrollBars.Vertical;
            annBody.DetectUrls = false;
            annPanel.Controls.Add(annBody);
            annBody.Location = new Point(10, 34);
            // The body sits under the title: its width is annW - 24 = 406, and its height is the
            // panel height minus 46 (a 34-pixel top offset plus a 12-pixel bottom margin).
            annBody.Size = new Size(annW - 24, annPanel.Height - 46);
            annBody.BringToFront();

            // 顯示目前安裝版本
            string v = engine.InstalledVersion();
            // An empty string from InstalledVersion leaves the not-installed text in place.
            if (v.Length > 0) verLabel.Text = "版本：" + v;
        }

        void OnLogLine(string msg)
        {
            // Log.Line may be raised on any thread, so the status text is set through BeginInvoke.
            // Lines logged before the window handle exists are dropped, and a BeginInvoke failure,
            // such as while the form is closing, is swallowed.
            MethodInvoker m = delegate { statusLabel.Text = msg; };
            if (IsHandleCreated)
            {
                try { BeginInvoke(m); }
                catch (Exception) { }
            }
        }

        // 進度回呼（可能來自背景執行緒）→ 回 UI 執行緒更新進度條與狀態
        void OnProgress(long done, long total, string label)
        {
            MethodInvoker m = delegate
            {
                if (total > 0)
                {
                    // Progress is converted to a 0..1000 value: done = 30 MiB and total = 120 MiB
                    // gives 250, a quarter of the bar. It is clamped to 0..1000 in case done runs
                    // past total.
                    long v = done * 1000 / total;
                    if (v < 0) v = 0;
                    if (v > 1000) v = 1000;
                    bar.Value = (int)v;
                    statusLabel.Text = label + "  "
                        + (done / (1024.0 * 1024.0)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                        + " / " + (total / (1024.0 * 1024.0)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                        + " MiB";
                }
                else
                {
                    // With an unknown or zero total, only the label is shown and the bar keeps its
                    // last value.
                    statusLabel.Text = label;
                }
            };
            // Without a handle there is no UI thread to marshal to, so the update is skipped.
            if (!IsHandleCreated) return;
            try { BeginInvoke(m); }
            catch (Exception) { }
        }

        void SetBusy(bool b)
        {
            // Clears and restores all three buttons together; the drop-down stays enabled
            // throughout.
            busy = b;
            bInstall.Enabled = !b;
            bRepair.Enabled = !b;
            bPlay.Enabled = !b;
        }

        // 在背景執行緒跑同步作業，跑完回 UI 結果摘要
        void RunSync(string what, Func<SyncResult> fn)
        {
            // Re-entry guard: a click while an operation is running does nothing.
            if (busy) return;
            SetBusy(true);
            bar.Value = 0;
            statusLabel.Text = what + " 開始…";
            // fn runs on a pool thread. Its result or exception message is kept in locals and
            // handed to the UI thread, which is the only place where controls are touched.
            ThreadPool.QueueUserWorkItem(delegate
            {
                SyncResult res = null;
                string err = null;
                try
                {
                    res = fn();
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                    log.Say("ERROR " + what + ": " + ex.Message);
                }
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // busy is cleared first, before any message box below blocks the UI
                        // thread, so the buttons come back at once.
                        SetBusy(false);
                        // 作業結束後重抓公告
                        RefreshAnnouncement();
                        string v = engine.InstalledVersion();
                        if (v.Length > 0) verLabel.Text = "版本：" + v;
                        // On failure res is null, so the method must return here before res is
                        // read.
                        if (err != null)
                        {
                            bar.Value = 0;
                            statusLabel.Text = what + " 失敗：" + err;
                            MessageBox.Show(this, err, what + " 失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        // Wire bytes are shown in MiB with one decimal; when Verify is null, the
                        // ok and bad counts are shown as '?'.
                        string sum = what + " 完成：下載 " + res.Downloaded + " 個檔案 ("
                            + (res.Wire / (1024.0 * 1024.0)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                            + " MiB)，驗證 " + (res.Verify != null ? res.Verify.Ok.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?")
                            + " ok / " + (res.Verify != null ? res.Verify.Bad.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?")
                            + " bad";
                        statusLabel.Text = sum;
                        // A warning box lists each recorded error and each corrupted file when
                        // there are errors or bad files; otherwise the summary is shown in a plain
                        // information box.
                        if (res.Errors.Count > 0 || (res.Verify != null && res.Verify.Bad > 0))
                        {
                            System.Text.StringBuilder d = new System.Text.StringBuilder(sum + "\n");
                            foreach (string e in res.Errors) d.Append("錯誤: " + e + "\n");
                            if (res.Verify != null)
                                foreach (string e in res.Verify.Problems) d.Append("損毀: " + e + "\n");
                            MessageBox.Show(this, d.ToString(), what + " 有問題", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                        {
                            MessageBox.Show(this, sum, what, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    });
                }
                catch (Exception) { }
            });
        }

        // 在背景執行緒載入公告，回 UI 執行緒顯示
        void RefreshAnnouncement()
        {
            // Runs when the form is first shown and again after every RunSync. Each call queues
            // its own load, so when two calls overlap, whichever finishes last sets the panel.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string title, body;
                try
                {
                    Announcement r = engine.LoadAnnouncement();
                    title = r.Title; body = r.Body;
                    log.Say("公告: " + r.Title + " (" + r.Id + ")");
                }
                catch (Exception ex)
                {
                    // On failure the panel shows a fixed title with the exception message as its
                    // body, so it does not stay on the loading text.
                    title = "無法取得公告"; body = ex.Message;
                    log.Say("WARN 公告讀取失敗: " + ex.Message);
                }
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        annTitle.Text = title;
                        // 設定內容後捲回開頭
                        annBody.Text = body;
                        annBody.SelectionStart = 0;
                        annBody.ScrollToCaret();
                    });
                }
                catch (Exception) { }
            });
        }

        // 解析度下拉：依桌面工作區過濾，放不下的項目不列出並記錄
        void FillSizes()
        {
            // shownSizes and the combo items are built in the same order, and ApplyWindowSize
            // relies on that order to map an index back to its entry.
            Size wa = WinSize.WorkArea();
            shownSizes = WinSize.ForDesktop(wa);
            cbSize.Items.Clear();
            foreach (string[] s in shownSizes) cbSize.Items.Add(s[0]);
            foreach (string[] s in WinSize.All)
                if (!shownSizes.Contains(s))
                    log.Say("視窗大小 " + s[0] + " 超過桌面 " + wa.Width + "x" + wa.Height + "，已隱藏");
            // Starts from WinSize.Default; a saved value that SanitizeSaved matches to a shown
            // entry replaces it. A non-empty saved value with no match is replaced by the default
            // and marked dirty, and the constructor's SaveIfDirty then stores it; an empty saved
            // value keeps the default without marking dirty.
            int idx = shownSizes.IndexOf(WinSize.Default(shownSizes));
            string[] saved = WinSize.SanitizeSaved(cfg.WindowSize, shownSizes);
            if (saved != null) idx = shownSizes.IndexOf(saved);
            else if (cfg.WindowSize.Length > 0)
            {
                log.Say("儲存的視窗大小 " + cfg.WindowSize + " 已不再提供，改用 " + shownSizes[idx][0]);
                cfg.WindowSize = shownSizes[idx][0];
                cfg.Dirty = true;
            }
            cbSize.SelectedIndex = idx;
            statusLabel.Text = "視窗大小：" + shownSizes[idx][0];
        }

        // 把下拉目前的解析度寫入遊戲目錄，立刻生效，不必等安裝
        void ApplyWindowSize(bool quiet)
        {
            // With quiet false (a user change), the size is written into the install directory and
            // also saved in launcher.json; with quiet true, only the install directory is written.
            // A write error is logged and returns before the config is touched.
            int i = cbSize.SelectedIndex;
            // shownSizes 與下拉項目順序一致
            if (i < 0 || i >= shownSizes.Count) return;
            string[] s = shownSizes[i];
            string err = WinSize.Apply(cfg.InstallDir, s);
            if (err != null)
            {
                log.Say("ERROR 視窗大小寫入失敗: " + err);
                return;
            }
            if (quiet) return; // 遊戲啟動前：只寫入遊戲目錄，不另存設定
            cfg.WindowSize = s[0];
            try { cfg.Save(cfgPath); } catch (Exception) { }
            log.Say("視窗大小 -> " + s[0]);
            statusLabel.Text = "視窗大小：" + s[0];
        }

        // 啟動遊戲：優先 進入遊戲.bat → 進入遊戲(網外).bat → system\Game.exe
        void Play()
        {
            ApplyWindowSize(true); // 遊戲啟動前無論如何先寫入選定的視窗大小
            if (busy) return;
            string dir = cfg.InstallDir;
            // A missing install directory stops here with a warning before any launch target is
            // searched for.
            if (!Directory.Exists(dir))
            {
                MessageBox.Show(this, "尚未安裝遊戲：" + dir, "進入遊戲", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string target = Path.Combine(dir, "進入遊戲.bat");
            if (!File.Exists(target)) target = Path.Combine(dir, "進入遊戲(網外).bat");
            if (!File.Exists(target)) target = Path.Combine(dir, Path.Combine("system", "Game.exe"));
            if (!File.Exists(target))
            {
                MessageBox.Show(this, "找不到遊戲執行檔於 " + dir, "進入遊戲", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // UseShellExecute lets the .bat candidates run through the shell, and the working
                // directory is the install folder, so relative paths used by the target resolve
                // from there.
                ProcessStartInfo psi = new ProcessStartInfo(target);
                psi.WorkingDirectory = dir;
                psi.UseShellExecute = true;
                Process.Start(psi);
                log.Say("啟動遊戲: " + target);
                statusLabel.Text = "已啟動: " + Path.GetFileName(target);
            }
            catch (Exception ex)
            {
                log.Say("ERROR 啟動失敗: " + ex.Message);
                MessageBox.Show(this, ex.Message, "進入遊戲 失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            // The first announcement load waits until the form is shown, so the handle exists and
            // RefreshAnnouncement's BeginInvoke has a target.
            base.OnShown(e);
            log.Say("啟動器開啟 (baseUrl=" + cfg.BaseUrl + ", installDir=" + cfg.InstallDir + ")");
            RefreshAnnouncement();
        }
    }
}
