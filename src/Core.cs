/*
 * Provides the groundwork for a disk-cleanup tool: brand text, colours and fonts; license
 * activation against a remote server; and Windows folder and recycle-bin helpers. At startup
 * EnsureActivated reads the code saved in the user's application-data folder and re-checks it
 * online through Call. If that check fails, it opens LicenseForm, which calls Call in activate
 * mode and stores the code with Save on success. The saved record links these steps across runs.
 * Disk sizes and empties folders, builds, verifies and removes directory junctions through raw
 * kernel32 calls, and runs hidden commands. Recycle queries and empties the recycle bin through
 * shell32.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DonMay
{
    // ---------------------------------------------------------------
    // THƯƠNG HIỆU + MÀU SẮC (một chỗ duy nhất, dễ chỉnh)
    // ---------------------------------------------------------------
    internal static class Brand
    {
        public const string Name  = "Dọn Máy Sao Mai";
        public const string Zalo = "Zalo 0900 000 000";
        // DONMAY_API, when set, points activation at another server (a stand-in on this machine).
        public static string Api { get { return Environment.GetEnvironmentVariable("DONMAY_API") ?? "https://don-may.example/api/activate"; } }

        /// <summary>
        /// Shared palette. Blue and Red are used by the license dialog for its heading, button and
        /// error text.
        /// </summary>
        public static readonly Color Blue     = Color.FromArgb(21, 101, 192);
        public static readonly Color BlueSoft = Color.FromArgb(227, 240, 253);
        public static readonly Color Ink      = Color.FromArgb(28, 37, 48);
        public static readonly Color Muted    = Color.FromArgb(96, 110, 125);
        public static readonly Color Green    = Color.FromArgb(46, 125, 50);
        public static readonly Color Red      = Color.FromArgb(192, 57, 43);

        /// <summary>
        /// Each call creates a new Font, and the control or caller that receives it owns it.
        /// </summary>
        public static Font F(float size, FontStyle st = FontStyle.Regular) { return new Font("Segoe UI", size, st); }
    }

    // ---------------------------------------------------------------
    // KÍCH HOẠT — đối chiếu mã với máy chủ
    // ---------------------------------------------------------------
    internal static class License
    {
        /// <summary>
        /// Per-user roaming folder that holds the single license record file named on the next
        /// line.
        /// </summary>
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DonMayTalreTia"); } }
        static string FileP { get { return Path.Combine(Dir, "ma.txt"); } }

        // Mã riêng cho MÁY NÀY: tách từ GUID Windows, băm để không lộ
        public static string DeviceId()
        {
            // Empty means the registry read failed or found no value, so the next fallback kicks
            // in.
            string id = "";
            try
            {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) id = Convert.ToString(k.GetValue("MachineGuid"));
            }
            catch { }
            // Fallback identity when MachineGuid is unavailable: machine name plus user name, so
            // two accounts on one PC get different ids.
            if (id == "") id = Environment.MachineName + "|" + Environment.UserName;
            using (SHA256 sha = SHA256.Create())
            {
                // A fixed prefix is hashed with the id so the raw GUID is never sent to the
                // server.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("donmay:" + id));
                // Only the first 16 of the 32 hash bytes are kept, giving "pc-" followed by 32
                // lowercase hex characters.
                return "pc-" + BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns the saved record split on '|', normally [code, UTC ticks of the last successful
        /// online check]. It returns null when the file is missing or unreadable, and read errors
        /// are swallowed.
        /// </summary>
        public static string[] Load()
        {
            try { if (File.Exists(FileP)) return File.ReadAllText(FileP).Split('|'); } catch { }
            return null;
        }

        /// <summary>
        /// Overwrites the record with the code and the current UTC tick count. This is the
        /// timestamp the 7-day offline grace in EnsureActivated measures from.
        /// </summary>
        public static void Save(string code)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FileP, code + "|" + DateTime.UtcNow.Ticks);
        }

        // Trả về thông báo lỗi; null = hợp lệ. netErr=true nghĩa là không gọi được máy chủ.
        public static string Call(string code, string mode, out bool netErr)
        {
            // Posts {code, deviceId, mode} as JSON and treats a reply with ok=true as success. Any
            // other reply yields its "message", or a default text when there is none.
            netErr = false;
            try
            {
                // Forces TLS 1.2 process-wide before the request, because older framework defaults
                // may not negotiate it.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                JavaScriptSerializer js = new JavaScriptSerializer();
                string body = js.Serialize(new Dictionary<string, string>
                    { { "code", code }, { "deviceId", DeviceId() }, { "mode", mode } });
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string txt = wc.UploadString(Brand.Api, body);
                    Dictionary<string, object> r = js.Deserialize<Dictionary<string, object>>(txt);
                    // "ok" must be present and convert to true, so a missing or false flag counts
                    // as a rejection.
                    if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"])) return null;
                    return r.ContainsKey("message") ? Convert.ToString(r["message"]) : "Mã không hợp lệ.";
                }
            }
            catch (WebException)
            {
                netErr = true;
                return "Không kết nối được máy chủ. Kiểm tra mạng Internet rồi thử lại.";
            }
            catch (Exception ex)
            {
                // Every non-web failure, including an unparsable reply, is also flagged as a
                // network error. EnsureActivated then treats it like an outage rather than a
                // rejection.
                netErr = true;
                return "Lỗi kết nối: " + ex.Message;
            }
        }

        // Kiểm tra lúc mở app. true = được dùng, false = phải nhập mã.
        public static bool EnsureActivated()
        {
            // A record is used only if it has a non-empty code. Otherwise the dialog is shown
            // directly.
            string[] rec = Load();
            if (rec != null && rec.Length >= 1 && rec[0] != "")
            {
                bool net;
                string res = Call(rec[0], "check", out net);
                if (res == null)            // máy chủ xác nhận mã hợp lệ
                {
                    Save(rec[0]);           // ghi nhận thời điểm kiểm tra online
                    return true;
                }
                // Offline grace: if the server was unreachable and the last successful check is
                // under 7 days old, start anyway. For example, a check 3 days ago passes, while
                // one 8 days ago falls through to the dialog.
                long last = 0;
                if (net && rec.Length >= 2 && long.TryParse(rec[1], out last) &&
                    (DateTime.UtcNow - new DateTime(last)).TotalDays < 7) return true; // sự cố mạng tạm thời
                // A real rejection shows the server's message before asking for a new code. A
                // network failure past the grace period goes straight to the dialog with no
                // message.
                if (!net)
                    MessageBox.Show(res, Brand.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Returns true only if the dialog closed with OK, which DoActivate sets after a
            // successful activation and Save.
            using (LicenseForm f = new LicenseForm()) return f.ShowDialog() == DialogResult.OK;
        }
    }

    /// <summary>
    /// Modal activation dialog. Enter triggers the button through AcceptButton, and the input is
    /// upper-cased as it is typed.
    /// </summary>
    internal class LicenseForm : Form
    {
        TextBox box = new TextBox();
        Label msg = new Label();
        Button go = new Button();

        public LicenseForm()
        {
            Text = Brand.Name + " – Kích hoạt";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 250);
            BackColor = Color.White;
            Font = Brand.F(10f, FontStyle.Regular);

            Label title = new Label { Text = Brand.Name, Font = Brand.F(16f, FontStyle.Bold),
                ForeColor = Brand.Blue, AutoSize = true, Location = new Point(24, 18) };
            Label sub = new Label { Text = "Nhập mã kích hoạt (dạng DM-XXXX-XXXX) để bắt đầu dùng.",
                ForeColor = Brand.Muted, AutoSize = true, Location = new Point(26, 58) };
            box.Location = new Point(26, 92); box.Width = 408; box.Font = Brand.F(14f, FontStyle.Bold);
            box.CharacterCasing = CharacterCasing.Upper; box.TextAlign = HorizontalAlignment.Center;
            go.Text = "Kích hoạt"; go.Location = new Point(26, 138); go.Size = new Size(408, 40);
            go.BackColor = Brand.Blue; go.ForeColor = Color.White; go.FlatStyle = FlatStyle.Flat;
            go.Font = Brand.F(11f, FontStyle.Bold);
            msg.Location = new Point(26, 186); msg.Size = new Size(408, 40); msg.ForeColor = Brand.Red;
            Label hint = new Label { Text = "Chưa có mã? Liên hệ " + Brand.Zalo,
                ForeColor = Brand.Muted, AutoSize = true, Location = new Point(26, 222) };

            Controls.AddRange(new Control[] { title, sub, box, go, msg, hint });
            AcceptButton = go;
            go.Click += delegate { DoActivate(); };
        }

        /// <summary>
        /// Validates locally, then runs the network call on a worker thread so the dialog stays
        /// responsive.
        /// </summary>
        void DoActivate()
        {
            string code = box.Text.Trim();
            if (code == "") { msg.Text = "Chị/anh nhập mã vào ô trên nhé."; return; }
            // Disabling the button stops a second request while the first is still pending. It is
            // re-enabled when the result arrives.
            go.Enabled = false; msg.ForeColor = Brand.Muted; msg.Text = "Đang kiểm tra mã...";
            System.Threading.Tasks.Task.Run(delegate
            {
                bool net;
                string err = License.Call(code, "activate", out net);
                // BeginInvoke returns to the UI thread, because controls and DialogResult must not
                // be touched from the worker thread.
                BeginInvoke((Action)delegate
                {
                    go.Enabled = true;
                    if (err == null) { License.Save(code); DialogResult = DialogResult.OK; Close(); }
                    else { msg.ForeColor = Brand.Red; msg.Text = err; }
                });
            });
        }
    }

    // ---------------------------------------------------------------
    // DỌN RÁC + DI CHUYỂN THƯ MỤC
    // ---------------------------------------------------------------
    internal class JunkItem
    {
        /// <summary>
        /// One cleanup entry: a label, the directories it covers, and a size in bytes.
        /// </summary>
        public string Label; public List<string> Dirs = new List<string>(); public long Size;
    }

    internal class MoveItem
    {
        public string Label; public string Key; public string Path; public string Where; public string[] Procs;
        public long Size;
    }

    // ---------------------------------------------------------------
    // TIỆN ÍCH Ổ ĐĨA / THƯ MỤC
    // ---------------------------------------------------------------
    internal static class Disk
    {
        const uint GENERIC_WRITE = 0x40000000;
        const uint OPEN_EXISTING = 3, FILE_BACKUP_SEMANTICS = 0x02000000, FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        const uint FSCTL_SET_REPARSE_POINT = 0x000900A4;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr sec, uint disp, uint flags, IntPtr tmpl);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(IntPtr h, uint code, byte[] inBuf, int inSize, IntPtr outBuf, int outSize, out int ret, IntPtr ov);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Any reparse point counts, including junctions and symbolic links. An unreadable or
        /// missing path returns false.
        /// </summary>
        public static bool IsLink(string p)
        {
            try { return (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0; }
            catch { return false; }
        }

        /// <summary>
        /// Iterative depth-first walk using an explicit stack, so deep trees cannot overflow the
        /// call stack. Unreadable files or folders are skipped, so the total may be partial.
        /// </summary>
        public static long DirSize(string p)
        {
            long t = 0; Stack<string> st = new Stack<string>(); st.Push(p);
            while (st.Count > 0)
            {
                string d = st.Pop();
                try
                {
                    foreach (FileInfo fi in new DirectoryInfo(d).EnumerateFiles()) { try { t += fi.Length; } catch { } }
                    // Reparse-point subfolders are not followed, so junction targets are not
                    // counted twice and link cycles cannot loop forever.
                    foreach (DirectoryInfo sd in new DirectoryInfo(d).EnumerateDirectories())
                        if ((sd.Attributes & FileAttributes.ReparsePoint) == 0) st.Push(sd.FullName);
                }
                catch { }
            }
            return t;
        }

        /// <summary>
        /// Deletes the contents but keeps the folder p itself. Items that fail to delete are
        /// silently left behind.
        /// </summary>
        public static void Empty(string p)
        {
            DirectoryInfo di;
            try { di = new DirectoryInfo(p); if (!di.Exists) return; } catch { return; }
            // Attributes are reset first so read-only or hidden files can be deleted.
            try { foreach (FileInfo fi in di.EnumerateFiles()) { try { fi.Attributes = FileAttributes.Normal; fi.Delete(); } catch { } } } catch { }
            try
            {
                foreach (DirectoryInfo sd in di.EnumerateDirectories())
                {
                    try
                    {
                        // A junction is removed as a link without recursing into it, so its
                        // target's files are left untouched. Real folders are emptied first,
                        // because Delete needs an empty directory.
                        if ((sd.Attributes & FileAttributes.ReparsePoint) != 0) sd.Delete();
                        else { Empty(sd.FullName); sd.Delete(); }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Link đường dẫn ổ cứng (junction) — .NET KHÔNG có sẵn API này nên phải tự dựng bộ mô tả
        public static string MakeJunction(string link, string target)
        {
            try
            {
                // The link must already exist as an empty directory before a reparse point can be
                // set on it.
                Directory.CreateDirectory(link);
                string sub = "\\??\\" + Path.GetFullPath(target).TrimEnd('\\');
                string disp = Path.GetFullPath(target).TrimEnd('\\');
                byte[] sb = Encoding.Unicode.GetBytes(sub), db = Encoding.Unicode.GetBytes(disp);
                // Reparse buffer: an 8-byte header (tag, data length, reserved), then four ushorts
                // giving the offsets and lengths of the two names, with the paths starting at byte
                // 16. Each name is followed by a 2-byte null that stays zero from array
                // initialisation. For target D:\X the substitute name \??\D:\X is 16 bytes and the
                // display name D:\X is 8, so len = 8+16+2+8+2 = 36 and the buffer is 44 bytes.
                int len = 8 + sb.Length + 2 + db.Length + 2, off = 16;
                byte[] d = new byte[8 + len];
                // Writes the reparse tag used for the directory junction written here.
                BitConverter.GetBytes(0xA0000003u).CopyTo(d, 0);
                BitConverter.GetBytes((ushort)len).CopyTo(d, 4);
                BitConverter.GetBytes((ushort)0).CopyTo(d, 8);
                BitConverter.GetBytes((ushort)sb.Length).CopyTo(d, 10);
                BitConverter.GetBytes((ushort)(sb.Length + 2)).CopyTo(d, 12);
                BitConverter.GetBytes((ushort)db.Length).CopyTo(d, 14);
                // The display name is placed after the substitute name and its null, at offset 16
                // + sb.Length + 2, matching the offset written into bytes 12–13.
                sb.CopyTo(d, off); db.CopyTo(d, off + sb.Length + 2);

                IntPtr h = CreateFile(link, GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING,
                    FILE_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
                // On failure the empty folder created above is removed so no plain directory is
                // left in the link's place.
                if (h == new IntPtr(-1)) { int openErr = Marshal.GetLastWin32Error(); try { Directory.Delete(link); } catch { } return "mở thư mục lỗi " + openErr; }
                int ret; bool ok = DeviceIoControl(h, FSCTL_SET_REPARSE_POINT, d, d.Length, IntPtr.Zero, 0, out ret, IntPtr.Zero);
                // The error is read before CloseHandle, which could overwrite the thread's
                // last-error value.
                int err = Marshal.GetLastWin32Error();
                CloseHandle(h);
                if (!ok) { try { Directory.Delete(link); } catch { } return "lỗi " + err; }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Checks that the link and the target list the same number of entries and that the first
        /// file inside can be opened. Two empty folders also pass.
        /// </summary>
        public static bool LinkWorks(string link, string target)
        {
            try
            {
                string[] a = Directory.GetFileSystemEntries(link), b = Directory.GetFileSystemEntries(target);
                if (a.Length != b.Length) return false;
                // break leaves the loop after opening only the first file.
                foreach (string f in Directory.GetFiles(link)) { using (File.OpenRead(f)) { break; } }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deleting a junction non-recursively removes only the link, not the target's contents.
        /// </summary>
        public static void RemoveLink(string link)
        {
            try { if (IsLink(link)) Directory.Delete(link, false); } catch { }
            // Fallback through the shell's rd command if the link survives the first attempt.
            // Without /s, rd removes only the link.
            if (IsLink(link)) Run("cmd.exe", "/c rd \"" + link + "\"");
        }

        /// <summary>
        /// Divides by 2^30 to one decimal place. For example, 1610612736 bytes gives 1.5 GB. The
        /// decimal separator follows the current culture.
        /// </summary>
        public static string Gb(long b) { return (b / 1073741824.0).ToString("0.0") + " GB"; }

        /// <summary>
        /// Returns 0 on any error, which cannot be told apart from a full drive.
        /// </summary>
        public static long Free(string root)
        {
            try { return new DriveInfo(root).AvailableFreeSpace; } catch { return 0; }
        }

        /// <summary>
        /// Starts the process hidden and blocks the calling thread until it exits, then returns its
        /// exit code.
        /// </summary>
        public static int Run(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args)
            {
                CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden
            };
            using (Process pr = Process.Start(psi))
            {
                pr.WaitForExit();
                return pr.ExitCode;
            }
        }

        /// <summary>
        /// Reads the user's shell-folder value unexpanded, then expands it, so a value such as
        /// %USERPROFILE%\Downloads becomes an absolute path. It returns fallback if the key or
        /// value is missing or empty, or on error.
        /// </summary>
        public static string ShellFolder(string valueName, string fallback)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
                {
                    // A missing value comes back as null rather than throwing, and so does a value
                    // that is not a string.
                    string v = k == null ? null : k.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    if (!string.IsNullOrEmpty(v)) return Environment.ExpandEnvironmentVariables(v);
                }
            }
            catch { }
            return fallback;
        }
    }

    // Dung lượng + làm rỗng THÙNG RÁC
    internal static class Recycle
    {
        /// <summary>
        /// The packing must match the native struct: packed in a 32-bit process (Pack = 4 gives the
        /// same offsets), 8-byte aligned in a 64-bit one. cbSize must be set before the call or the
        /// query fails.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        struct SHQUERYRBINFO64 { public int cbSize; public long i64Size; public long i64NumItems; }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHQueryRecycleBin(string root, ref SHQUERYRBINFO info);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHQueryRecycleBin(string root, ref SHQUERYRBINFO64 info);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHEmptyRecycleBin(IntPtr hwnd, string root, uint flags);

        public static long Size()
        {
            // The struct layout is chosen at run time by pointer size, because the native struct's
            // offsets differ between 32- and 64-bit processes.
            if (IntPtr.Size == 8)
            {
                SHQUERYRBINFO64 info64 = new SHQUERYRBINFO64();
                info64.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO64));
                // A null root queries the recycle bins of all drives. Any non-zero HRESULT is
                // reported as size 0.
                return SHQueryRecycleBin(null, ref info64) != 0 ? 0 : info64.i64Size;
            }
            SHQUERYRBINFO info = new SHQUERYRBINFO();
            info.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO));
            return SHQueryRecycleBin(null, ref info) != 0 ? 0 : info.i64Size;
        }

        /// <summary>
        /// Empties the recycle bins of all drives. The result code is ignored, so a failure is not
        /// reported.
        /// </summary>
        public static void Empty()
        {
            SHEmptyRecycleBin(IntPtr.Zero, null, 7u); // NOCONFIRMATION | NOPROGRESSUI | NOSOUND — im lặng
        }
    }
}
