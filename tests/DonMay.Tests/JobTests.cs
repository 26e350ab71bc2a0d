/*
 * Tests the window's scan and move steps (BuildJunk, BuildMoves, DstFor, Need), which are private
 * static methods of MainForm called through reflection, and the Disk helpers they use. Each test
 * builds real files, folders and symbolic links, made through libc symlink, under the test's user
 * folders or a per-instance temporary folder. Dispose removes everything the test recorded.
 * Parallel runs are turned off for the assembly because tests share the same user folders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DonMay.Tests
{
    // The window's jobs, run through the methods it calls. The test command points HOME, the XDG
    // folders and TMPDIR at a temporary folder, so nothing here touches the user's own files.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Returns 0 on success; Link asserts that, so a test stops at the point where a link could
        /// not be made.
        /// </summary>
        [DllImport("libc")] static extern int symlink(string target, string link);

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own uniquely named
        /// folder.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "donmay-" + Guid.NewGuid().ToString("N"));
        readonly List<string> made = new List<string>();

        public JobTests() { Directory.CreateDirectory(tmp); }

        public void Dispose()
        {
            // Links are removed with File.Delete so their targets are kept; real folders are
            // removed with everything in them.
            foreach (string p in made) { if (Disk.IsLink(p)) File.Delete(p); else Directory.Delete(p, true); }
            Directory.Delete(tmp, true);
        }

        static object Call(string name, params object[] args)
        {
            // Finds a non-public static method by name; arguments and results are boxed, so
            // callers cast the result back.
            return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        // Makes a folder under a user folder and remembers it for removal.
        string UserDir(Environment.SpecialFolder root, string name)
        {
            string p = Path.Combine(Environment.GetFolderPath(root), name);
            // Recorded so Dispose removes the folder even if the test fails.
            Directory.CreateDirectory(p); made.Add(p);
            return p;
        }

        static string Write(string dir, string name, int bytes)
        {
            Directory.CreateDirectory(dir);
            string f = Path.Combine(dir, name);
            // Zero-filled, so each file's size equals the byte count passed in.
            File.WriteAllBytes(f, new byte[bytes]);
            return f;
        }

        string Link(string link, string target)
        {
            Assert.Equal(0, symlink(target, link));
            return link;
        }

        [Fact]
        public void Scan_lists_junk_folders_that_exist_with_their_size()
        {
            string npm = UserDir(Environment.SpecialFolder.LocalApplicationData, "npm-cache");
            // Sizes are counted through nested folders: 3000 bytes deep inside plus 500 at the top
            // gives 3500.
            Write(Path.Combine(npm, "_cacache", "content"), "a", 3000);
            Write(npm, "b", 500);

            List<JunkItem> junk = (List<JunkItem>)Call("BuildJunk");
            JunkItem it = junk.Single(j => j.Label == "Bộ nhớ đệm npm (lập trình)");
            Assert.Equal(new[] { npm }, it.Dirs);
            Assert.Equal(3500, it.Dirs.Sum(d => Disk.DirSize(d)));
            // Neither of the crash report folders exists, so that entry is not listed at all.
            Assert.DoesNotContain(junk, j => j.Label == "Báo cáo lỗi & file crash");
        }

        [Fact]
        public void Scan_takes_browser_caches_only_from_default_and_numbered_profiles()
        {
            string data = UserDir(Environment.SpecialFolder.LocalApplicationData, @"Google\Chrome\User Data");
            string def = Path.Combine(data, "Default", "Cache"), prof = Path.Combine(data, "Profile 2", "GPUCache");
            Directory.CreateDirectory(def); Directory.CreateDirectory(prof);
            // These folders also contain a Cache folder, but they are neither Default nor numbered
            // profiles, so they must be left out.
            Directory.CreateDirectory(Path.Combine(data, "System Profile", "Cache"));
            Directory.CreateDirectory(Path.Combine(data, "ShaderCache", "Cache"));

            JunkItem chrome = ((List<JunkItem>)Call("BuildJunk")).Single(j => j.Label == "Bộ nhớ đệm trình duyệt Google Chrome");
            Assert.Equal(new[] { def, prof }.OrderBy(s => s), chrome.Dirs.OrderBy(s => s));
        }

        [Fact]
        public void Scan_reports_a_linked_move_folder_as_moved_and_drops_a_missing_one()
        {
            string elsewhere = Path.Combine(tmp, "Downloads");
            Directory.CreateDirectory(elsewhere);
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // Downloads becomes a link to a folder in tmp; it is recorded so Dispose deletes only
            // the link.
            made.Add(Link(downloads, elsewhere));

            List<MoveItem> moves = (List<MoveItem>)Call("BuildMoves");
            Assert.Equal("✅ Đã chuyển (đường tắt sang ổ khác)", moves.Single(m => m.Key == "Downloads").Where);
            // No Videos folder exists in the test home, so that entry is not listed.
            Assert.DoesNotContain(moves, m => m.Key == "Videos");
        }

        [Fact]
        public void DirSize_adds_nested_files_and_skips_a_linked_subfolder()
        {
            string outside = Path.Combine(tmp, "outside");
            Write(outside, "big", 9000);
            string root = Path.Combine(tmp, "root");
            Write(root, "a", 100);
            Write(Path.Combine(root, "x", "y"), "b", 20);
            Link(Path.Combine(root, "link"), outside);

            // 100 + 20 = 120; the 9000 bytes behind the link are not counted.
            Assert.Equal(120, Disk.DirSize(root));
        }

        [Fact]
        public void Clean_empties_the_folder_keeps_it_and_spares_a_link_target()
        {
            string outside = Path.Combine(tmp, "outside");
            string kept = Write(outside, "keep", 10);
            string cache = Path.Combine(tmp, "cache");
            string ro = Write(cache, "readonly", 10);
            // A read-only file must still be removed.
            File.SetAttributes(ro, FileAttributes.ReadOnly);
            Write(Path.Combine(cache, "sub", "deeper"), "c", 10);
            Link(Path.Combine(cache, "link"), outside);

            // After emptying, the cache folder itself remains, the link inside it is gone and the
            // file it pointed to is kept.
            Disk.Empty(cache);

            Assert.True(Directory.Exists(cache));
            Assert.Empty(Directory.GetFileSystemEntries(cache));
            Assert.True(File.Exists(kept));
        }

        [Fact]
        public void Move_need_subtracts_what_an_earlier_attempt_copied_never_below_zero()
        {
            // A folder named D: under tmp serves as the destination drive root.
            string drive = Path.Combine(tmp, "D:");
            MoveItem item = new MoveItem { Key = "Zoom", Size = 5000 };
            string dst = (string)Call("DstFor", item, drive);
            Assert.StartsWith(drive, dst);
            // Need is Size minus what is already at the destination: 5000 − 0 = 5000, then 5000 −
            // 3000 = 2000, then 5000 − 7000 is held at 0.
            Assert.Equal(5000L, Call("Need", item, drive));
            Write(dst, "part", 3000);
            Assert.Equal(2000L, Call("Need", item, drive));
            Write(dst, "more", 4000);
            Assert.Equal(0L, Call("Need", item, drive));
        }

        [Fact]
        public void LinkWorks_compares_entry_counts_and_accepts_a_link_to_its_target()
        {
            string target = Path.Combine(tmp, "target");
            Write(target, "a", 5);
            string other = Path.Combine(tmp, "other");
            Directory.CreateDirectory(other);
            // The empty folder has 0 entries and the target has 1, so the counts differ and the
            // check fails.
            Assert.False(Disk.LinkWorks(other, target));

            string link = Link(Path.Combine(tmp, "link"), target);
            Assert.True(Disk.IsLink(link));
            Assert.False(Disk.IsLink(target));
            Assert.True(Disk.LinkWorks(link, target));
        }

        [Fact]
        public void Gb_divides_by_two_to_the_thirtieth()
        {
            CultureInfo was = Thread.CurrentThread.CurrentCulture;
            // Invariant culture makes the decimal separator a dot; 1610612736 / 2^30 = 1.5, shown
            // as "1.5 GB".
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try { Assert.Equal("1.5 GB", Disk.Gb(1610612736)); }
            finally { Thread.CurrentThread.CurrentCulture = was; }
        }
    }
}
