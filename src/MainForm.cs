/*
 * Builds the main window of a Windows disk-cleanup tool. The tool scans a fixed set of cache
 * folders and large per-user data folders, then empties the checked caches or moves the checked
 * data folders to another fixed drive. A moved folder is replaced with a directory junction, so
 * programs still find it at the old path. The heavy work runs on thread-pool tasks. `Log` and
 * `Busy` marshal back to the UI thread, and the `working` flag keeps a second scan or action from
 * starting while one runs. Every clean or move ends by queueing a fresh `Scan`, which rebuilds
 * both lists from disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DonMay {
    /// <summary>
    /// The two lists hold the items of the latest scan, and each `ListViewItem.Tag` points back to
    /// its `JunkItem` or `MoveItem`; the buttons read the checked rows and their tags rather than
    /// these fields.
    /// </summary>
    class MainForm : Form {
        FlowLayoutPanel drives;
        ListView junk, moves;
        ComboBox target;
        Button bScan, bClean, bMove, bBin;
        TextBox log;
        ProgressBar busy;
        List<JunkItem> junkItems = new List<JunkItem>();
        List<MoveItem> moveItems = new List<MoveItem>();
        /// <summary>
        /// True from `Busy(true)` until `Busy(false)` runs on the UI thread; `Scan` and the close
        /// prompt both consult it.
        /// </summary>
        bool working;

        public MainForm() {
            Text = "Dọn Máy Tuyết Phan";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(900, 720);
            MinimumSize = new Size(760, 620);
            BackColor = Color.White;
            Font = Brand.F(10);
            ForeColor = Brand.Ink;

            // The nine row styles match, in order, the nine controls added below: title, drive
            // panel, action bar, junk list, target bar, move list, log caption, log box and
            // footer. The three percentage rows share the leftover height among the two lists and
            // the log.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(18, 12, 18, 10) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            root.Controls.Add(new Label { Text = "Dọn Máy Tuyết Phan", Font = Brand.F(18, FontStyle.Bold), ForeColor = Brand.Blue, AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
            drives = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 6) };
            root.Controls.Add(drives);

            var bar = Bar();
            bScan = new Button { Text = "Quét máy" }; Style(bScan, true); bar.Controls.Add(bScan);
            bClean = new Button { Text = "Dọn rác đã chọn" }; Style(bClean, false); bar.Controls.Add(bClean);
            bBin = new Button { Text = "Dọn thùng rác" }; Style(bBin, false); bar.Controls.Add(bBin);
            busy = new ProgressBar { Style = ProgressBarStyle.Marquee, Width = 160, Visible = false, Margin = new Padding(8, 12, 0, 0) };
            bar.Controls.Add(busy);
            root.Controls.Add(bar);
            junk = new ListView(); Setup(junk, new[] { "Rác & bộ nhớ đệm (xoá an toàn, app tự tạo lại)", "Dung lượng" }, new[] { 560, 140 });
            root.Controls.Add(junk);

            var bar2 = Bar();
            bar2.Controls.Add(new Label { Text = "Chuyển dữ liệu nặng sang ổ:", AutoSize = true, Margin = new Padding(0, 14, 6, 0), Font = Brand.F(10, FontStyle.Bold) });
            target = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, Margin = new Padding(0, 10, 10, 0) };
            bar2.Controls.Add(target);
            bMove = new Button { Text = "Chuyển mục đã chọn" }; Style(bMove, false); bar2.Controls.Add(bMove);
            root.Controls.Add(bar2);

            moves = new ListView(); Setup(moves, new[] { "Dữ liệu (chuyển xong vẫn mở được như cũ)", "Dung lượng", "Đang nằm ở" }, new[] { 330, 110, 300 });
            root.Controls.Add(moves);

            root.Controls.Add(new Label { Text = "Nhật ký", Font = Brand.F(10, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 8, 0, 2) });
            log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Brand.BlueSoft, BorderStyle = BorderStyle.None, Font = Brand.F(9.5f) };
            root.Controls.Add(log);
            root.Controls.Add(new Label { Text = "Hỗ trợ: Zalo 0900 000 000   ·   Chỉ xoá rác/bộ nhớ đệm, không đụng tài liệu cá nhân. Dữ liệu được chép và kiểm tra đủ rồi mới xoá bản cũ.", ForeColor = Brand.Muted, AutoSize = true, Margin = new Padding(0, 6, 0, 0), Font = Brand.F(8.5f) });

            bScan.Click += (o, e) => Scan();
            bClean.Click += (o, e) => Clean();
            bMove.Click += (o, e) => MoveSelected();
            bBin.Click += (o, e) => EmptyBin();
            // Drives are shown first so the target combo box has entries before the first scan
            // finishes.
            Shown += (o, e) => { ShowDrives(); Scan(); };
            // Closing is only questioned while a task is running; answering anything but Yes
            // cancels the close.
            FormClosing += (o, e) => { if (working && MessageBox.Show("Tool đang chạy, tắt bây giờ có thể làm dở việc chuyển dữ liệu (bản gốc vẫn giữ nguyên). Vẫn tắt?", "Dọn Máy Tuyết Phan", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) e.Cancel = true; };
        }

        static FlowLayoutPanel Bar() { return new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 4, 0, 4), WrapContents = true }; }
        static void Style(Button b, bool primary) {
            b.AutoSize = true; b.Padding = new Padding(10, 4, 10, 4); b.Margin = new Padding(0, 6, 8, 0);
            b.FlatStyle = FlatStyle.Flat; b.Font = Brand.F(10, FontStyle.Bold);
            b.BackColor = primary ? Brand.Blue : Brand.BlueSoft; b.ForeColor = primary ? Color.White : Brand.Blue;
            b.FlatAppearance.BorderColor = Brand.Blue;
        }
        /// <summary>
        /// `widths` is indexed in step with `cols`, so it must have at least as many entries.
        /// </summary>
        static void Setup(ListView lv, string[] cols, int[] widths) {
            lv.View = View.Details; lv.CheckBoxes = true; lv.FullRowSelect = true; lv.Dock = DockStyle.Fill;
            lv.HeaderStyle = ColumnHeaderStyle.Nonclickable; lv.Font = Brand.F(10);
            for (int i = 0; i < cols.Length; i++) lv.Columns.Add(cols[i], widths[i]);
        }

        /// <summary>
        /// A call from a worker thread is re-posted with `BeginInvoke`, so worker messages are
        /// appended in the order they were queued and never block the worker.
        /// </summary>
        void Log(string s) {
            if (InvokeRequired) { BeginInvoke((Action)(() => Log(s))); return; }
            log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + s + Environment.NewLine);
        }

        /// <summary>
        /// Like `Log`, this re-posts itself to the UI thread. On switching off it calls
        /// `ShowDrives` after enabling the buttons, so the case with no other drive can disable the
        /// move button again.
        /// </summary>
        void Busy(bool on) {
            if (InvokeRequired) { BeginInvoke((Action)(() => Busy(on))); return; }
            working = on; busy.Visible = on;
            bScan.Enabled = bClean.Enabled = bMove.Enabled = bBin.Enabled = !on;
            if (!on) ShowDrives();
        }

        /// <summary>
        /// Rebuilds the drive panels and the target list from every ready fixed drive. The previous
        /// target is reselected by exact text. Because that text includes the free space, any
        /// change in free space loses the match and index 0 is chosen.
        /// </summary>
        void ShowDrives() {
            drives.Controls.Clear();
            string keep = target.SelectedItem as string;
            target.Items.Clear();
            foreach (DriveInfo d in DriveInfo.GetDrives()) {
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                // Percentage of the drive in use, e.g. 100 GB total with 25 GB free gives 75; it
                // is clamped to 0–100 before being set on the progress bar.
                double used = 100.0 * (d.TotalSize - d.AvailableFreeSpace) / d.TotalSize;
                // Less than 10 GiB free turns the drive's label red.
                bool low = d.AvailableFreeSpace < 10L * 1024 * 1024 * 1024;
                var p = new Panel { Width = 270, Height = 54, Margin = new Padding(0, 0, 12, 0) };
                p.Controls.Add(new Label { Text = "Ổ " + d.Name.TrimEnd('\\') + "  trống " + Disk.Gb(d.AvailableFreeSpace) + " / " + Disk.Gb(d.TotalSize), AutoSize = true, Location = new Point(0, 0), Font = Brand.F(10, FontStyle.Bold), ForeColor = low ? Brand.Red : Brand.Ink });
                p.Controls.Add(new ProgressBar { Value = (int)Math.Max(0, Math.Min(100, used)), Location = new Point(0, 26), Size = new Size(260, 16) });
                drives.Controls.Add(p);
                // Any drive whose name starts with C is never offered as a target; the entry text
                // begins with the two-character drive name, which `MoveSelected` cuts back out.
                if (!d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase)) target.Items.Add(d.Name.Substring(0, 2) + "  (trống " + Disk.Gb(d.AvailableFreeSpace) + ")");
            }
            // The placeholder has no colon, which is how `MoveSelected` recognises and rejects it.
            if (target.Items.Count == 0) { target.Items.Add("(máy không có ổ khác)"); bMove.Enabled = false; }
            int idx = keep == null ? -1 : target.Items.IndexOf(keep);
            target.SelectedIndex = idx >= 0 ? idx : 0;
        }

        /// <summary>
        /// Lists cache groups that can be emptied. Each group carries only the folders that exist
        /// right now, and a group with none is left out, so the list differs from machine to
        /// machine.
        /// </summary>
        static List<JunkItem> BuildJunk() {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var all = new List<JunkItem>();
            Action<string, string[]> add = delegate(string label, string[] dirs) {
                var it = new JunkItem { Label = label };
                foreach (string d in dirs) if (Directory.Exists(d)) it.Dirs.Add(d);
                if (it.Dirs.Count > 0) all.Add(it);
            };

            add("File tạm của Windows", new[] { Path.GetTempPath(), Path.Combine(win, "Temp") });

            string[][] browsers = {
                new[] { "Google Chrome", Path.Combine(local, @"Google\Chrome\User Data") },
                new[] { "Microsoft Edge", Path.Combine(local, @"Microsoft\Edge\User Data") },
                new[] { "Cốc Cốc", Path.Combine(local, @"CocCoc\Browser\User Data") },
                new[] { "Brave", Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data") }
            };
            foreach (string[] b in browsers) {
                var dirs = new List<string>();
                if (Directory.Exists(b[1])) {
                    // Only profile folders named `Default` or starting with `Profile ` are
                    // searched. Their four cache subfolders are added unchecked, and `add` drops
                    // the ones that do not exist.
                    foreach (string prof in SafeDirs(b[1])) {
                        string n = Path.GetFileName(prof);
                        if (n != "Default" && !n.StartsWith("Profile ")) continue;
                        dirs.Add(Path.Combine(prof, "Cache"));
                        dirs.Add(Path.Combine(prof, "Code Cache"));
                        dirs.Add(Path.Combine(prof, "GPUCache"));
                        dirs.Add(Path.Combine(prof, @"Service Worker\CacheStorage"));
                    }
                }
                add("Bộ nhớ đệm trình duyệt " + b[0], dirs.ToArray());
            }
            {
                var ff = new List<string>();
                // Every profile folder contributes its `cache2` subfolder; if the profiles folder
                // is missing or unreadable, `SafeDirs` yields nothing and the group is dropped.
                foreach (string prof in SafeDirs(Path.Combine(local, @"Mozilla\Firefox\Profiles"))) ff.Add(Path.Combine(prof, "cache2"));
                add("Bộ nhớ đệm trình duyệt Firefox", ff.ToArray());
            }

            add("Bộ nhớ đệm CapCut", new[] { Path.Combine(local, @"CapCut\User Data\Cache") });
            add("Bộ nhớ đệm Zalo (không phải tin nhắn, ảnh)", new[] { Path.Combine(roam, @"ZaloData\Cache"), Path.Combine(roam, @"ZaloData\Code Cache"), Path.Combine(roam, @"ZaloData\GPUCache") });
            add("Bộ nhớ đệm Microsoft Teams", new[] { Path.Combine(roam, @"Microsoft\Teams\Cache"), Path.Combine(roam, @"Microsoft\Teams\Service Worker\CacheStorage") });
            add("Bộ nhớ đệm npm (lập trình)", new[] { Path.Combine(local, "npm-cache") });
            add("Báo cáo lỗi & file crash", new[] { Path.Combine(local, "CrashDumps"), Path.Combine(local, @"Microsoft\Windows\WER") });
            add("File cập nhật Windows đã tải (cần quyền quản trị)", new[] { Path.Combine(win, @"SoftwareDistribution\Download") });
            return all;
        }

        /// <summary>
        /// Returns an empty array, rather than throwing, when the folder is missing or cannot be
        /// listed.
        /// </summary>
        static string[] SafeDirs(string p) { try { return Directory.Exists(p) ? Directory.GetDirectories(p) : new string[0]; } catch { return new string[0]; } }

        /// <summary>
        /// Lists data folders that may be moved. `Key` names the folder created on the target
        /// drive, and `Procs` names the processes to stop before moving. Folders that do not exist
        /// are removed, and each remaining item gets a status text.
        /// </summary>
        static List<MoveItem> BuildMoves() {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string docs = Disk.ShellFolder("Personal", Path.Combine(home, "Documents"));
            var all = new List<MoveItem>();
            all.Add(new MoveItem { Label = "Zalo (tin nhắn, ảnh, video, file nhận)", Key = "ZaloData", Path = Path.Combine(roam, "ZaloData"), Procs = new[] { "Zalo", "ZaloCall", "ZaloCap" } });
            all.Add(new MoveItem { Label = "Video ghi hình Zoom", Key = "Zoom", Path = Path.Combine(docs, "Zoom"), Procs = new[] { "Zoom", "ZoomWebHost", "CptHost", "aomhost64", "zWebview2Agent", "Zoom_launcher" } });
            all.Add(new MoveItem { Label = "Thư mục Downloads (file tải về)", Key = "Downloads", Path = Disk.ShellFolder("{374DE290-123F-4565-9164-39C4925E467B}", Path.Combine(home, "Downloads")), Procs = new string[0] });
            all.Add(new MoveItem { Label = "Thư mục Videos", Key = "Videos", Path = Disk.ShellFolder("My Video", Path.Combine(home, "Videos")), Procs = new string[0] });
            all.Add(new MoveItem { Label = "Thư mục Pictures (ảnh)", Key = "Pictures", Path = Disk.ShellFolder("My Pictures", Path.Combine(home, "Pictures")), Procs = new string[0] });
            all.Add(new MoveItem { Label = "Dự án CapCut", Key = "CapCutProjects", Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"CapCut\User Data\Projects"), Procs = new[] { "CapCut" } });
            all.RemoveAll(delegate(MoveItem m) { return !Directory.Exists(m.Path); });
            foreach (MoveItem m in all) {
                // A folder that is already a link, or that lies outside C:, gets a status other
                // than the C-drive text. Only items with the C-drive text are sized, checked or
                // moved later.
                if (Disk.IsLink(m.Path)) m.Where = "✅ Đã chuyển (đường tắt sang ổ khác)";
                else if (!m.Path.StartsWith("C:", StringComparison.OrdinalIgnoreCase)) m.Where = "✅ Đã ở ổ " + m.Path.Substring(0, 2);
                else m.Where = "Ổ C";
            }
            return all;
        }

        /// <summary>
        /// Does nothing while another task runs. It clears both lists at once, then computes folder
        /// sizes and the recycle-bin size on a worker thread, and fills the lists back on the UI
        /// thread.
        /// </summary>
        void Scan() {
            if (working) return;
            Busy(true);
            Log("Đang quét máy, chờ chút nhé...");
            junk.Items.Clear(); moves.Items.Clear();
            Task.Run(delegate() {
                List<JunkItem> j = BuildJunk();
                List<MoveItem> m = BuildMoves();
                foreach (JunkItem it in j) foreach (string d in it.Dirs) it.Size += Disk.DirSize(d);
                // Items not on C are given size 0 and shown with a dash, so they add nothing to
                // the movable total.
                foreach (MoveItem it in m) it.Size = it.Where == "Ổ C" ? Disk.DirSize(it.Path) : 0;
                long bin = Recycle.Size();
                BeginInvoke((Action)(delegate() {
                    junkItems = j; moveItems = m;
                    long junkTotal = 0, moveTotal = 0;
                    foreach (JunkItem it in j) {
                        // A junk group starts checked only when it holds more than 1 MiB (1048576
                        // bytes).
                        var li = new ListViewItem(new[] { it.Label, Disk.Gb(it.Size) }); li.Tag = it; li.Checked = it.Size > 1048576;
                        junk.Items.Add(li); junkTotal += it.Size;
                    }
                    foreach (MoveItem it in m) {
                        bool local = it.Where == "Ổ C";
                        // A data folder starts checked only when it is on C and larger than 1 GiB;
                        // folders already moved are drawn in green.
                        var li = new ListViewItem(new[] { it.Label, local ? Disk.Gb(it.Size) : "—", it.Where }); li.Tag = it; li.Checked = local && it.Size > 1024L * 1024 * 1024;
                        if (!local) li.ForeColor = Brand.Green;
                        moves.Items.Add(li);
                        if (local) moveTotal += it.Size;
                    }
                    Log("Quét xong. Rác dọn được: " + Disk.Gb(junkTotal) + " · Dữ liệu có thể chuyển khỏi ổ C: " + Disk.Gb(moveTotal) + " · Thùng rác: " + Disk.Gb(bin));
                    // The first three characters of the Windows folder path give its drive root,
                    // e.g. `C:\`, where the hibernation file is looked for; only a hint is logged.
                    string hiber = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows).Substring(0, 3), "hiberfil.sys");
                    if (File.Exists(hiber)) Log("Gợi ý: máy có file ngủ đông (hiberfil.sys). Nếu không dùng chế độ Ngủ đông, có thể tắt để lấy lại vài GB: mở CMD quyền quản trị, gõ  powercfg -h off");
                    Busy(false);
                }));
            });
        }

        /// <summary>
        /// Reads the checked junk groups on the UI thread, then empties their folders on a worker.
        /// </summary>
        void Clean() {
            var pick = new List<JunkItem>();
            foreach (ListViewItem li in junk.Items) if (li.Checked) pick.Add((JunkItem)li.Tag);
            if (pick.Count == 0) { Log("Chưa chọn mục rác nào."); return; }
            Busy(true);
            // Only C: is measured before and after, and a negative difference, caused by other
            // writes during the run, is shown as 0.
            long before = Disk.Free(@"C:\");
            Task.Run(delegate() {
                foreach (JunkItem it in pick) {
                    Log("Đang dọn: " + it.Label);
                    foreach (string d in it.Dirs) Disk.Empty(d);
                }
                long got = Disk.Free(@"C:\") - before;
                Log("✅ Dọn rác xong, ổ C có thêm " + Disk.Gb(Math.Max(0, got)) + ". (File đang được app dùng thì được bỏ qua, không sao cả.)");
                // `Busy(false)` is posted before `Scan`, so `working` is already false when the
                // queued `Scan` checks it.
                Busy(false);
                BeginInvoke((Action)Scan);
            });
        }

        /// <summary>
        /// Runs on the UI thread. It asks for confirmation with the bin's current size, then
        /// refreshes the drive panels.
        /// </summary>
        void EmptyBin() {
            long size = Recycle.Size();
            if (size <= 0) { Log("Thùng rác đang trống."); return; }
            if (MessageBox.Show("Xoá vĩnh viễn " + Disk.Gb(size) + " trong Thùng rác? Sau khi xoá sẽ KHÔNG khôi phục được.", "Dọn Máy Tuyết Phan", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            Recycle.Empty();
            Log("✅ Đã dọn thùng rác (" + Disk.Gb(size) + ").");
            ShowDrives();
        }

        /// <summary>
        /// Only checked items still on C are taken. The target drive must have room for what is not
        /// yet at the destination plus 2 GiB, and the user confirms before the worker moves each
        /// item in turn.
        /// </summary>
        void MoveSelected() {
            var pick = new List<MoveItem>();
            foreach (ListViewItem li in moves.Items) { MoveItem it = (MoveItem)li.Tag; if (li.Checked && it.Where == "Ổ C") pick.Add(it); }
            if (pick.Count == 0) { Log("Chưa chọn dữ liệu nào đang nằm trên ổ C."); return; }
            string sel = target.SelectedItem as string;
            // Rejects the no-other-drive placeholder, whose text has no colon.
            if (sel == null || sel.IndexOf(":") < 0) return;
            string drive = sel.Substring(0, 2);
            long need = 0, total = 0;
            // `Need` subtracts what an earlier run already copied, so a 30 GB item with 12 GB
            // already at the destination needs 18 GB; `total` is the full size, shown in the
            // prompt.
            foreach (MoveItem m in pick) { need += Need(m, drive); total += m.Size; }
            if (Disk.Free(drive + @"\") < need + 2L * 1024 * 1024 * 1024) {
                MessageBox.Show("Ổ " + drive + " không đủ chỗ: cần " + Disk.Gb(need) + " (cộng 2 GB dự phòng), ổ chỉ còn " + Disk.Gb(Disk.Free(drive + @"\")) + ". Bỏ bớt mục hoặc chọn ổ khác.", "Dọn Máy Tuyết Phan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var procs = new List<string>();
            // Only the first process name of each item is listed in the message, while `MoveOne`
            // stops every name in `Procs`.
            foreach (MoveItem m in pick) if (m.Procs.Length > 0) procs.Add(m.Procs[0]);
            string msg = "Chuyển " + pick.Count + " mục (" + Disk.Gb(total) + ") sang ổ " + drive + ".\n\n"
                + (procs.Count > 0 ? "Tool sẽ TẮT các app: " + string.Join(", ", procs.ToArray()) + ". Trong lúc chuyển, KHÔNG mở lại các app này.\n\n" : "")
                + "Dữ liệu được chép sang trước, kiểm tra đủ rồi mới xoá bản trên ổ C. Có thể mất vài phút đến vài chục phút.\n\nBắt đầu?";
            if (MessageBox.Show(msg, "Dọn Máy Tuyết Phan", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Busy(true);
            long before = Disk.Free(@"C:\");
            Task.Run(delegate() {
                // An error that MoveOne does not catch itself, such as a denied destination
                // folder, ends only that item, so the window is always released below.
                foreach (MoveItem m in pick) {
                    try { MoveOne(m, drive); }
                    catch (Exception ex) { Log("   ✖ " + m.Label + ": lỗi " + ex.Message); }
                }
                Log("Xong. Ổ C có thêm " + Disk.Gb(Math.Max(0, Disk.Free(@"C:\") - before)) + ".");
                Busy(false);
                BeginInvoke((Action)Scan);
            });
        }

        /// <summary>
        /// Kills each matching process and waits up to five seconds for it, ignoring failures such
        /// as a process that already exited. The final two-second pause gives released file handles
        /// time to close.
        /// </summary>
        static void Kill(string[] names) {
            foreach (string n in names) foreach (Process pr in Process.GetProcessesByName(n)) { try { pr.Kill(); pr.WaitForExit(5000); } catch { } }
            Thread.Sleep(2000);
        }
        static bool AnyRunning(string[] names) {
            foreach (string n in names) if (Process.GetProcessesByName(n).Length > 0) return true;
            return false;
        }

        /// <summary>
        /// The destination depends only on the drive, the user name and `Key`, so a repeated move
        /// of the same item lands in the same folder; `Need` and the robocopy resume rely on that.
        /// </summary>
        static string DstFor(MoveItem m, string drive) { return Path.Combine(drive + @"\", @"DU LIEU CHUYEN TU O C", Environment.UserName, m.Key); }
        /// <summary>
        /// Floors at 0, so a destination holding more than the source counts as needing nothing.
        /// </summary>
        static long Need(MoveItem m, string drive) { string dst = DstFor(m, drive); return Math.Max(0, m.Size - (Directory.Exists(dst) ? Disk.DirSize(dst) : 0)); }

        // Copy-verify-then-swap. The original is only deleted after the copy is verified.
        void MoveOne(MoveItem m, string drive) {
            // The original is renamed beside itself with a fixed suffix. That frees its path for
            // the junction while keeping the data on C until the junction is known to work.
            string dst = DstFor(m, drive);
            string bak = m.Path + "_cu_donmay";
            Log("▶ " + m.Label + ": " + Disk.Gb(m.Size) + " → " + dst);

            // If a process cannot be stopped, nothing has been copied or renamed yet.
            if (m.Procs.Length > 0) {
                Kill(m.Procs);
                if (AnyRunning(m.Procs)) { Log("   ✖ Không tắt được app. Tắt app bằng tay (cả biểu tượng dưới khay đồng hồ) rồi thử lại."); return; }
            }
            // The source is measured before copying, so the later size comparison uses the state
            // at copy time.
            long srcSize = Disk.DirSize(m.Path);
            Directory.CreateDirectory(dst);
            // /R:1 /W:1 keeps a "file in use" out of long retries; it is simply skipped.
            Log("   Đang chép... (đừng mở app trong lúc này)");
            // `/E` copies subfolders including empty ones. `/COPY:DAT` and `/DCOPY:T` keep data,
            // attributes and timestamps, and `/XJ` skips junctions inside the tree. `/MT:16`
            // copies with 16 threads, and the `/N*` switches silence the output. Files already
            // present and unchanged are skipped, which makes a retry fast.
            int code = Disk.Run("robocopy.exe", "\"" + m.Path + "\" \"" + dst + "\" /E /COPY:DAT /DCOPY:T /XJ /R:1 /W:1 /MT:16 /NP /NFL /NDL /NJH /NJS");
            // Robocopy exit codes of 8 and above report failed copies; lower codes only describe
            // what was copied or skipped.
            if (code >= 8) { Log("   ✖ Chép bị lỗi (mã " + code + "). Bản gốc vẫn nguyên trên ổ C."); return; }

            // If the app was reopened while we copied, it kept writing to the original.
            // Stop now, before anything is renamed, so the original stays untouched.
            if (m.Procs.Length > 0 && AnyRunning(m.Procs)) {
                Log("   ✖ App đã bị mở lại trong lúc chép, nên tool chưa đổi gì. Bản gốc vẫn nguyên. Tắt app rồi bấm chuyển lại (lần sau chép rất nhanh).");
                return;
            }

            // Verification. robocopy exit 0-7 means nothing failed; that is the real check.
            // The size comparison is kept as a second, independent check.
            long dstSize = Disk.DirSize(dst);
            if (dstSize < srcSize) { Log("   ✖ Bản chép chưa đủ (" + Disk.Gb(dstSize) + " / " + Disk.Gb(srcSize) + "). Bản gốc vẫn nguyên, bấm chuyển lại."); return; }

            // From here on, the original exists only under the backup name, so every failure path
            // below tries to put it back.
            try { Directory.Move(m.Path, bak); }
            catch (Exception ex) {
                Log("   ✖ Thư mục đang bị app khác dùng (" + ex.Message + "). Đóng cửa sổ thư mục/app đang mở rồi chuyển lại. Bản gốc vẫn nguyên.");
                return;
            }

            // Create the link. The most reliable way is to create it on a nonexistent
            // path, so nothing is in the way; if an antivirus or its shell hand-off
            // interferes, retry a few times after a short pause.
            string tried = null;
            // Repeats up to five times until the path is a link. Each pass tries two ways of
            // creating the junction, and a junction that exists but does not reach the destination
            // is removed so it does not count.
            for (int attempt = 0; attempt < 5 && !Disk.IsLink(m.Path); attempt++) {
                // A real folder at the old path means something recreated it after the rename. Its
                // contents are moved into the destination with `/MOVE`, and what is left is
                // deleted so the junction can be created there.
                if (Directory.Exists(m.Path)) {
                    if (m.Procs.Length > 0) Kill(m.Procs);
                    Disk.Run("robocopy.exe", "\"" + m.Path + "\" \"" + dst + "\" /E /MOVE /COPY:DAT /XJ /R:1 /W:1 /NP /NFL /NDL /NJH /NJS");
                    try { if (Directory.Exists(m.Path)) Directory.Delete(m.Path, true); } catch { }
                }
                tried = Disk.MakeJunction(m.Path, dst);
                if (Disk.IsLink(m.Path) && !Disk.LinkWorks(m.Path, dst)) { tried = "đường tắt không mở được"; Disk.RemoveLink(m.Path); }
                if (!Disk.IsLink(m.Path)) Disk.Run("cmd.exe", "/c mklink /J \"" + m.Path + "\" \"" + dst + "\"");
                if (Disk.IsLink(m.Path) && !Disk.LinkWorks(m.Path, dst)) { tried = "đường tắt không mở được"; Disk.RemoveLink(m.Path); }
                if (!Disk.IsLink(m.Path)) Thread.Sleep(1500);
            }
            // Checked once more after the loop, because the loop can also end after five attempts
            // without a working link.
            if (!Disk.IsLink(m.Path) || !Disk.LinkWorks(m.Path, dst)) {
                bool restored = false;
                Disk.RemoveLink(m.Path);
                // The backup is moved back only if nothing occupies the old path. Otherwise
                // `restored` stays false, and the log gives both the backup and the copy
                // locations.
                try { if (!Directory.Exists(m.Path)) { Directory.Move(bak, m.Path); restored = true; } } catch { }
                Log(restored
                    ? "   ✖ Không tạo được đường tắt (" + tried + ") nên đã trả lại như cũ. Bản gốc vẫn nguyên. Nếu máy có phần mềm diệt virus (360, Bkav, Kaspersky...), tạm tắt bảo vệ rồi bấm chuyển lại."
                    : "   ✖ Không tạo được đường tắt. Bản gốc an toàn ở " + bak + ", bản chép ở " + dst + ". Liên hệ Zalo 0900 000 000 để được hỗ trợ.");
                return;
            }
            // The backup is deleted only after the junction has been confirmed to work.
            Disk.Run("cmd.exe", "/c rd /s /q \"" + bak + "\"");
            Log("   ✅ Đã chuyển xong. App vẫn mở bình thường, dữ liệu giờ nằm ở " + dst);
        }
    }
}
