/*
 * Installs, checks and reverts a file patch in a game directory, driven either by a Windows Forms
 * window or by command-line switches that write their result to a log beside the executable. Patch
 * files come from an embedded zip named "payload", whose manifest lists each entry's path, MD5 and
 * size; inspection, install, restore and self-check all compare MD5 digests of entries and on-disk
 * files against it. Install backs up each replaced file, records every change, and on failure
 * replays those records in reverse to roll back. Restore copies the backups back, and a bounded
 * breadth-first search locates the game directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DearHanhuaPatch
{
    /// <summary>
    /// All patch logic lives here as static members; the only shared mutable state is
    /// SkipEnvironment, which the --files-only switches set before Headless runs.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Expected lowercase hex MD5 digests. TargetFontMd5 decides whether a font copy counts as
        /// the patched one in Inspect, Apply, Restore and ExistingFontPath, while the other three
        /// are only printed by ResourceCheck.
        /// </summary>
        internal const string TargetExecMd5 = "baaec141606daa1ffae74135f5ba1036";
        internal const string TargetUifMd5 = "25190c396f0e596de11787bacbb71b64";
        internal const string TargetWinmmMd5 = "0e261fe017a5af2c87f0f56ad61588bd";
        internal const string TargetFontMd5 = "2aa099c7bb7a51eae4534c446b493075";
        internal const string FontFileName = "NotoSansSC-VF.ttf";
        /// <summary>
        /// GameRegKey holds the FontFace, InstallDir and FullScreen values that Apply sets and
        /// restores on rollback; FontRegKey is read under both HKCU and HKLM but written only under
        /// HKCU.
        /// </summary>
        internal const string GameRegKey = @"Software\light\Dear My Friend Complete version";
        internal const string FontRegKey = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";
        internal const string FontRegValue = "Noto Sans SC (TrueType)";
        /// <summary>
        /// Folder inside the game directory that holds all backups; Inspect reports its existence
        /// as BackupExists and Restore refuses to run without it.
        /// </summary>
        internal const string BackupDirName = "_hanhua_backup";

        /// <summary>
        /// When true, Apply skips the per-user font copy and both registry writes, and Restore
        /// skips removing FontFace.
        /// </summary>
        internal static bool SkipEnvironment;

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length >= 1 && args[0] == "--check")
                return ResourceCheck();
            if (args.Length >= 2 && args[0] == "--status")
                return StatusCli(args[1]);
            if (args.Length >= 1 && args[0] == "--detect")
                return DetectCli();
            if (args.Length >= 3 && args[0] == "--apply" && args[2] == "--files-only")
            {
                SkipEnvironment = true;
                return Headless(args[1], true);
            }
            if (args.Length >= 3 && args[0] == "--restore" && args[2] == "--files-only")
            {
                SkipEnvironment = true;
                return Headless(args[1], false);
            }
            if (args.Length >= 2 && args[0] == "--apply")
                return Headless(args[1], true);
            if (args.Length >= 2 && args[0] == "--restore")
                return Headless(args[1], false);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args.Length >= 1 ? args[0] : null));
            return 0;
        }

        /// <summary>
        /// Returns the digest as 32 lowercase hex characters, two per byte via "x2", matching the
        /// lowercased manifest values so plain string equality can compare them.
        /// </summary>
        internal static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] h = md5.ComputeHash(data);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Streams the file through MD5 instead of loading it whole, giving the same lowercase hex
        /// form; it throws for a missing or locked file, so callers check File.Exists first or
        /// catch.
        /// </summary>
        internal static string Md5File(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (MD5 md5 = MD5.Create())
            {
                byte[] h = md5.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Hashes a stream from its current position to the end; callers open a fresh entry stream
        /// for each hash.
        /// </summary>
        private static string Md5Stream(Stream stream)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] h = md5.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads a named manifest resource fully into a byte array, throwing
        /// InvalidOperationException when the assembly has no resource of that name.
        /// </summary>
        internal static byte[] GetResource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new InvalidOperationException("内置资源缺失：" + name);
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Opens the embedded "payload" resource as a read-only zip; with leaveOpen false,
        /// disposing the archive also closes the resource stream, so each caller wraps it in using
        /// and gets its own archive.
        /// </summary>
        private static ZipArchive OpenPayload()
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload");
            if (s == null) throw new InvalidOperationException("内置补丁数据缺失，补丁包可能已损坏。");
            return new ZipArchive(s, ZipArchiveMode.Read, false);
        }

        /// <summary>
        /// One manifest row. Rel is the entry path inside the zip and also sets its role: a "font/"
        /// prefix marks the font, "files/system/Scene/scenario/" a scenario file, and "files/"
        /// paths map into the game directory.
        /// </summary>
        internal sealed class Item
        {
            public string Rel;
            public string Md5;
            public long Size;
            public bool IsFont;
            public bool IsScenario;
        }

        /// <summary>
        /// Parses "payload_manifest.txt" as UTF-8 lines of the form path|md5|size. Blank lines and
        /// lines without exactly three fields are skipped silently, and an unparsable size becomes
        /// 0 because TryParse leaves it zero. Example: "files/a/exec.dat|ABCD|123" gives Rel
        /// "files/a/exec.dat", Md5 "abcd", Size 123. Throws when no usable row remains, so callers
        /// can rely on a non-empty list.
        /// </summary>
        private static List<Item> LoadManifest(ZipArchive zip)
        {
            ZipArchiveEntry entry = zip.GetEntry("payload_manifest.txt");
            if (entry == null) throw new InvalidOperationException("内置清单缺失，补丁包可能已损坏。");
            List<Item> items = new List<Item>();
            using (StreamReader sr = new StreamReader(entry.Open(), Encoding.UTF8))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    string[] p = line.Split('|');
                    if (p.Length != 3) continue;
                    Item it = new Item();
                    it.Rel = p[0];
                    // Lowercased so it compares equal to the lowercase output of the hash helpers.
                    it.Md5 = p[1].ToLowerInvariant();
                    long sz;
                    long.TryParse(p[2], out sz);
                    it.Size = sz;
                    it.IsFont = it.Rel.StartsWith("font/", StringComparison.OrdinalIgnoreCase);
                    it.IsScenario = it.Rel.StartsWith("files/system/Scene/scenario/", StringComparison.OrdinalIgnoreCase);
                    items.Add(it);
                }
            }
            if (items.Count == 0) throw new InvalidOperationException("内置清单为空，补丁包可能已损坏。");
            return items;
        }

        /// <summary>
        /// Strips the six-character "files/" prefix and converts slashes, so "files/system/x.dat"
        /// becomes gameDir\system\x.dat. Any other prefix, such as "font/", yields null, which is
        /// why callers skip font items before calling it.
        /// </summary>
        private static string TargetPath(string gameDir, string rel)
        {
            if (rel.StartsWith("files/", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(gameDir, rel.Substring(6).Replace('/', Path.DirectorySeparatorChar));
            return null;
        }

        /// <summary>
        /// Scenario files are flattened into scenario_mls by file name alone, so their backups are
        /// keyed by name only; other files keep their path below the game directory. Example:
        /// gameDir C:\g and rel files/sys/a.dat give target C:\g\sys\a.dat, and cutting "C:\g" plus
        /// one separator leaves sys\a.dat, so the backup is C:\g\_hanhua_backup\sys\a.dat.
        /// </summary>
        private static string BackupPath(string gameDir, string rel, bool isScenario)
        {
            string root = Path.Combine(gameDir, BackupDirName);
            if (isScenario) return Path.Combine(root, "scenario_mls", Path.GetFileName(rel));
            string target = TargetPath(gameDir, rel);
            return Path.Combine(root, target.Substring(gameDir.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
        }

        /// <summary>
        /// Result of Inspect. Every field defaults to false or zero, which is what a non-game
        /// directory returns; after an exception in Inspect, fields set before it keep their
        /// values.
        /// </summary>
        internal sealed class State
        {
            public bool ExecOk;
            public bool UifOk;
            public bool WinmmOk;
            public int ScenarioTotal;
            public int ScenarioOk;
            public bool GameFont;
            public bool FontFile;
            public bool FontReg;
            public bool BackupExists;
            public bool HookFont;
        }

        /// <summary>
        /// Per-user fonts folder under LocalApplicationData, where Apply copies the font when no
        /// matching registered copy exists.
        /// </summary>
        internal static string FontPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Windows", "Fonts", FontFileName);
        }

        /// <summary>
        /// Looks in HKCU, then HKLM. A font counts as registered if any value name equals
        /// FontRegValue case-insensitively, or any string value contains the font file name.
        /// Unreadable keys fall into the empty catch, so access errors read as not registered
        /// instead of throwing.
        /// </summary>
        internal static bool FontRegistered()
        {
            foreach (RegistryKey root in new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey key = root.OpenSubKey(FontRegKey))
                    {
                        if (key == null) continue;
                        foreach (string name in key.GetValueNames())
                        {
                            if (name.Equals(FontRegValue, StringComparison.OrdinalIgnoreCase)) return true;
                            string v = key.GetValue(name) as string;
                            if (v != null && v.IndexOf(FontFileName, StringComparison.OrdinalIgnoreCase) >= 0)
                                return true;
                        }
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Returns the per-user copy first, then the copy in the Windows Fonts folder, but only
        /// when its MD5 equals TargetFontMd5; a file with another hash, or one that fails to hash,
        /// counts as absent.
        /// </summary>
        internal static string ExistingFontPath()
        {
            string user = FontPath();
            try
            {
                if (File.Exists(user) && Md5File(user) == TargetFontMd5) return user;
            }
            catch { }

            string machine = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "Fonts", FontFileName);
            try
            {
                if (File.Exists(machine) && Md5File(machine) == TargetFontMd5) return machine;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A directory qualifies only when dear.exe and as.ini both sit directly in it; null, empty
        /// or inaccessible paths return false.
        /// </summary>
        internal static bool IsGameDir(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            try
            {
                return File.Exists(Path.Combine(dir, "dear.exe")) &&
                       File.Exists(Path.Combine(dir, "as.ini"));
            }
            catch { return false; }
        }

        /// <summary>
        /// Compares the folder of each running dear or HookFont process's main module with the game
        /// directory, ignoring case and a trailing separator. Processes whose module path can't be
        /// read are skipped, so a process can go unseen but the check itself does not throw.
        /// </summary>
        internal static bool IsGameProcessRunning(string gameDir)
        {
            try
            {
                // Normalizes before comparing: C:\g\ and C:\g both become C:\g.
                string want = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar);
                foreach (string name in new string[] { "dear", "HookFont" })
                {
                    foreach (Process p in Process.GetProcessesByName(name))
                    {
                        try
                        {
                            string file = p.MainModule.FileName;
                            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
                            if (dir != null && string.Equals(
                                    dir.TrimEnd(Path.DirectorySeparatorChar),
                                    want, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Opens the payload, hashes each non-font target file against its manifest digest and maps
        /// the results by path suffix: scenario entries are counted, while exec.dat,
        /// uif_config.json and winmm.dll set single flags, the last matching row winning. Font
        /// state then comes from ExistingFontPath, FontRegistered and the copy in the game
        /// directory. Any exception ends inspection early and returns what was gathered so far.
        /// </summary>
        internal static State Inspect(string gameDir)
        {
            State st = new State();
            if (!IsGameDir(gameDir)) return st;
            try
            {
                List<Item> items;
                using (ZipArchive zip = OpenPayload())
                    items = LoadManifest(zip);

                foreach (Item it in items)
                {
                    // Font entries have no target inside the game directory; TargetPath would
                    // return null for them.
                    if (it.IsFont) continue;
                    string target = TargetPath(gameDir, it.Rel);
                    bool ok = File.Exists(target) && Md5File(target) == it.Md5;
                    if (it.IsScenario)
                    {
                        st.ScenarioTotal++;
                        if (ok) st.ScenarioOk++;
                    }
                    else if (it.Rel.EndsWith("/exec.dat", StringComparison.OrdinalIgnoreCase))
                        st.ExecOk = ok;
                    else if (it.Rel.EndsWith("/uif_config.json", StringComparison.OrdinalIgnoreCase))
                        st.UifOk = ok;
                    else if (it.Rel.EndsWith("/winmm.dll", StringComparison.OrdinalIgnoreCase))
                        st.WinmmOk = ok;
                }

                st.FontFile = ExistingFontPath() != null;
                st.FontReg = FontRegistered();
                // The copy in the game directory must match the patch font hash; another file with
                // the same name counts as missing.
                st.GameFont = File.Exists(Path.Combine(gameDir, FontFileName)) &&
                              Md5File(Path.Combine(gameDir, FontFileName)) == TargetFontMd5;
                st.BackupExists = Directory.Exists(Path.Combine(gameDir, BackupDirName));
                // Either HookFont file alone marks the old hook as present, which IsReady treats
                // as not ready.
                st.HookFont = File.Exists(Path.Combine(gameDir, "HookFont.exe")) ||
                              File.Exists(Path.Combine(gameDir, "HookFont.dll"));
            }
            catch { }
            return st;
        }

        /// <summary>
        /// True only when every check passes and no HookFont file remains. ScenarioTotal must be
        /// positive, so a State from a non-game directory or an Inspect that failed before counting
        /// scenarios is never ready.
        /// </summary>
        internal static bool IsReady(State s)
        {
            return s.ExecOk && s.UifOk && s.WinmmOk &&
                   s.ScenarioTotal > 0 && s.ScenarioOk == s.ScenarioTotal &&
                   s.GameFont && s.FontFile && s.FontReg && !s.HookFont;
        }

        /// <summary>
        /// Checks the directory step by step so the message names the first missing piece, then
        /// builds one status line per component from Inspect. The scenario line adds a completion
        /// note only when at least one scenario exists and not all match, e.g. 7/10 or 0/10 but not
        /// 10/10 or 0/0.
        /// </summary>
        internal static string Describe(string dir)
        {
            if (!Directory.Exists(dir)) return "目录不存在";
            if (!File.Exists(Path.Combine(dir, "dear.exe"))) return "未找到 dear.exe，请选择游戏根目录";
            if (!File.Exists(Path.Combine(dir, "as.ini"))) return "未找到 as.ini，请确认选择的是游戏根目录";

            State st = Inspect(dir);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("正文 exec.dat：" + (st.ExecOk ? "已汉化" : "原版或版本不同（将替换）"));
            sb.AppendLine("回看脚本：" + st.ScenarioOk + "/" + st.ScenarioTotal + " 已汉化" +
                          (st.ScenarioOk != st.ScenarioTotal && st.ScenarioTotal > 0 ? "（将补全）" : ""));
            // Both fix files matching reads as installed, exactly one as partial, neither as not
            // installed.
            sb.AppendLine("字体修复：" + (st.UifOk && st.WinmmOk ? "winmm.dll + uif_config.json 已安装" :
                (st.UifOk || st.WinmmOk ? "部分安装（将修复）" : "未安装（将安装）")));
            sb.AppendLine("字体资源：" + (st.GameFont ? "游戏目录已就位" : "未就位（将写入 NotoSansSC-VF.ttf）"));
            sb.AppendLine("Noto Sans SC：" + (st.FontFile && st.FontReg ? "已安装并注册" :
                (st.FontFile || st.FontReg ? "部分安装（将修复）" : "未安装（将安装）")));
            sb.Append("备份：" + (st.BackupExists ? "已存在（可还原）" : "无（安装时创建）"));
            if (st.HookFont)
                sb.Append("\r\n警告：检测到旧字体钩子 HookFont，安装时会先备份并移除。");
            return sb.ToString();
        }

        /// <summary>
        /// Installs in a fixed order: check the directory and running processes, verify every
        /// payload entry before touching disk, remove old HookFont files, write changed game files,
        /// place the font in the game directory, install it per user, then write registry values.
        /// Each write is preceded by a Change record so a failure anywhere in the try block can be
        /// undone by Rollback. Messages go both to the returned list and to the optional log
        /// callback.
        /// </summary>
        internal static List<string> Apply(string gameDir, Action<string> log)
        {
            List<string> msgs = new List<string>();
            // Collects every message and also forwards it live when a callback is given, so
            // headless and windowed callers see the same text.
            Action<string> write = delegate(string t) { msgs.Add(t); if (log != null) log(t); };

            if (!IsGameDir(gameDir)) throw new InvalidOperationException("该目录必须同时包含 dear.exe 和 as.ini。");
            // Refuses to run while dear or HookFont from this directory is open, since files in it
            // are replaced or deleted below.
            if (IsGameProcessRunning(gameDir))
                throw new InvalidOperationException("该目录的游戏或 HookFont 正在运行，请先关闭后再安装。");

            using (ZipArchive zip = OpenPayload())
            {
                List<Item> items = LoadManifest(zip);
                write("正在校验内置补丁数据…");
                // Verifying every entry first means a damaged payload aborts before any file in
                // the game directory changes.
                foreach (Item it in items)
                {
                    ZipArchiveEntry e = zip.GetEntry(it.Rel);
                    if (e == null) throw new InvalidOperationException("内置文件缺失：" + it.Rel);
                    using (Stream s = e.Open())
                        if (Md5Stream(s) != it.Md5)
                            throw new InvalidOperationException("内置文件校验失败：" + it.Rel);
                }
                write("内置数据校验通过（" + items.Count + " 个文件）。");

                string backupRoot = Path.Combine(gameDir, BackupDirName);
                List<Change> changes = new List<Change>();
                int copied = 0, skipped = 0;

                // Read before any change so the catch block can put them back; a missing value is
                // captured as null, which RestoreRegValue turns into a delete.
                object oldFontFace = GetRegValue(GameRegKey, "FontFace");
                object oldInstallDir = GetRegValue(GameRegKey, "InstallDir");
                object oldFullScreen = GetRegValue(GameRegKey, "FullScreen");

                try
                {
                    // Runs inside the try so the removed HookFont files are in changes and get
                    // copied back if a later step fails.
                    RemoveLegacyHookFont(gameDir, write, changes);

                    foreach (Item it in items)
                    {
                        if (it.IsFont) continue;
                        string target = TargetPath(gameDir, it.Rel);
                        // Creates missing parent folders for patch files at new paths.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));

                        // Files already matching the manifest hash are left alone and counted as
                        // skipped, so repeated runs rewrite nothing and leave their backups
                        // untouched.
                        if (File.Exists(target) && Md5File(target) == it.Md5)
                        {
                            skipped++;
                            continue;
                        }

                        if (File.Exists(target))
                        {
                            string bak = BackupPath(gameDir, it.Rel, it.IsScenario);
                            Directory.CreateDirectory(Path.GetDirectoryName(bak));
                            // An existing backup is never overwritten, so after several runs it
                            // still holds the file as it was before the first install, not a
                            // patched copy.
                            if (!File.Exists(bak))
                            {
                                ClearReadOnly(target);
                                File.Copy(target, bak, true);
                            }
                            // Recorded before writing, so a failed or partial write is still
                            // rolled back from the backup.
                            Change ch = new Change();
                            ch.Target = target; ch.Backup = bak; ch.IsFont = false;
                            changes.Add(ch);
                        }
                        else
                        {
                            // No backup tells Rollback to delete the target, because the file did
                            // not exist before this run.
                            Change ch = new Change();
                            ch.Target = target; ch.Backup = null; ch.IsFont = false;
                            changes.Add(ch);
                        }

                        WriteEntry(zip, it, target);
                        // Re-hashes the written file; a mismatch throws into the catch and
                        // triggers rollback.
                        if (Md5File(target) != it.Md5)
                            throw new IOException("写入后校验失败：" + it.Rel);
                        copied++;
                    }

                    // Throws inside the try when the manifest has no font entry, which also rolls
                    // back everything written so far.
                    Item fontItem = FindFontItem(items);
                    string gameFont = Path.Combine(gameDir, FontFileName);
                    // The font entry sits under font/, which TargetPath doesn't map, so its copy
                    // in the game directory is handled here; the same entry may also be written to
                    // the per-user path below.
                    if (!File.Exists(gameFont) || Md5File(gameFont) != TargetFontMd5)
                    {
                        // Backed up once by file name directly under the backup root; Restore
                        // looks for it at this exact path.
                        string fbak = Path.Combine(backupRoot, FontFileName);
                        Change ch = new Change();
                        ch.Target = gameFont; ch.Backup = null; ch.IsFont = false;
                        if (File.Exists(gameFont))
                        {
                            Directory.CreateDirectory(backupRoot);
                            if (!File.Exists(fbak))
                            {
                                ClearReadOnly(gameFont);
                                File.Copy(gameFont, fbak, true);
                            }
                            ch.Backup = fbak;
                        }
                        changes.Add(ch);
                        WriteEntry(zip, fontItem, gameFont);
                        if (Md5File(gameFont) != TargetFontMd5)
                            throw new IOException("字体资源写入后校验失败。");
                        write("已放置字体资源：" + FontFileName);
                    }

                    string userFont = FontPath();
                    Directory.CreateDirectory(Path.GetDirectoryName(userFont));
                    string userFontBak = null;
                    string existingFont = ExistingFontPath();
                    // If a matching font is already installed anywhere and registered, nothing is
                    // copied to the per-user folder and the registration below points at that copy.
                    if (existingFont != null && FontRegistered())
                    {
                        userFont = existingFont;
                        write("字体已安装并注册，跳过。");
                    }
                    else if (!SkipEnvironment && (!File.Exists(userFont) || Md5File(userFont) != TargetFontMd5))
                    {
                        if (File.Exists(userFont))
                        {
                            // The earlier per-user font is kept beside it with a suffix built from
                            // the local time as yyyyMMdd_HHmmss, so each run keeps its own copy.
                            userFontBak = userFont + ".bak_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                            ClearReadOnly(userFont);
                            File.Copy(userFont, userFontBak, true);
                        }
                        // Recorded before the write, so rollback puts back the earlier font or
                        // deletes a partly written one.
                        Change ch = new Change();
                        ch.Target = userFont; ch.Backup = userFontBak; ch.IsFont = true;
                        changes.Add(ch);
                        WriteEntry(zip, fontItem, userFont);
                        if (Md5File(userFont) != TargetFontMd5)
                            throw new IOException("字体写入后校验失败。");
                        write("已安装字体：" + FontFileName);
                    }

                    if (!SkipEnvironment)
                    {
                        // Registers the font per user under HKCU, with the full path of the
                        // per-user copy, or of the matching copy already installed, as the value.
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(FontRegKey))
                        {
                            if (key == null) throw new InvalidOperationException("无法写入字体注册表。");
                            key.SetValue(FontRegValue, userFont, RegistryValueKind.String);
                        }
                        // Game settings under HKCU: the font face name, the game directory and
                        // windowed mode, the same three values captured earlier for rollback.
                        using (RegistryKey gkey = Registry.CurrentUser.CreateSubKey(GameRegKey))
                        {
                            if (gkey == null) throw new InvalidOperationException("无法写入游戏注册表。");
                            gkey.SetValue("FontFace", "Noto Sans SC", RegistryValueKind.String);
                            gkey.SetValue("InstallDir", gameDir, RegistryValueKind.String);
                            gkey.SetValue("FullScreen", "FALSE", RegistryValueKind.String);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Files are rolled back newest first, then the three game values return to
                    // their earlier state; the original exception is kept as InnerException while
                    // the thrown message stays generic.
                    write("安装失败：" + ex.Message);
                    Rollback(changes, write);
                    RestoreRegValue(GameRegKey, "FontFace", oldFontFace);
                    RestoreRegValue(GameRegKey, "InstallDir", oldInstallDir);
                    RestoreRegValue(GameRegKey, "FullScreen", oldFullScreen);
                    throw new InvalidOperationException("安装未完成，已回滚，请查看日志。", ex);
                }

                // The summary is written only when the whole try block succeeded.
                write("");
                write("完成：写入 " + copied + " 个文件，跳过 " + skipped + " 个已是最新的文件。");
                write("原文件备份目录：" + backupRoot);
                write("若字体显示异常，请注销或重启后再启动游戏。");
            }
            return msgs;
        }

        /// <summary>
        /// Copies back every existing backup of a non-font manifest entry and counts entries
        /// without one, then handles the font in the game directory. Unlike Apply there is no
        /// rollback: a failure midway throws with some files already restored. Files added by the
        /// patch without a backup stay in place, as do the per-user font and its registration.
        /// </summary>
        internal static List<string> Restore(string gameDir, Action<string> log)
        {
            List<string> msgs = new List<string>();
            Action<string> write = delegate(string t) { msgs.Add(t); if (log != null) log(t); };

            if (!IsGameDir(gameDir)) throw new InvalidOperationException("该目录必须同时包含 dear.exe 和 as.ini。");
            if (IsGameProcessRunning(gameDir))
                throw new InvalidOperationException("该目录的游戏或 HookFont 正在运行，请先关闭后再还原。");

            // Only the folder itself is required; an empty backup folder passes this check and
            // restores no files.
            string backupRoot = Path.Combine(gameDir, BackupDirName);
            if (!Directory.Exists(backupRoot))
                throw new InvalidOperationException("未找到备份目录 _hanhua_backup，无法还原。");

            int restored = 0, notFound = 0;
            using (ZipArchive zip = OpenPayload())
            {
                // The manifest supplies paths only; entry contents are neither read nor verified
                // here.
                foreach (Item it in LoadManifest(zip))
                {
                    if (it.IsFont) continue;
                    string target = TargetPath(gameDir, it.Rel);
                    string bak = BackupPath(gameDir, it.Rel, it.IsScenario);
                    // Without a backup the target is left as it is, whether it is a patched file
                    // or one the patch created.
                    if (File.Exists(bak))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        ClearReadOnly(target);
                        File.Copy(bak, target, true);
                        restored++;
                    }
                    else notFound++;
                }
            }

            string gameFont = Path.Combine(gameDir, FontFileName);
            string fontBak = Path.Combine(backupRoot, FontFileName);
            if (File.Exists(fontBak))
            {
                ClearReadOnly(gameFont);
                File.Copy(fontBak, gameFont, true);
                restored++;
                write("已还原字体资源：" + FontFileName);
            }
            else if (File.Exists(gameFont) && Md5File(gameFont) == TargetFontMd5)
            {
                ClearReadOnly(gameFont);
                File.Delete(gameFont);
                write("已移除补丁字体资源：" + FontFileName);
            }

            // Only FontFace is deleted; InstallDir and FullScreen keep their values, and errors
            // here are ignored.
            if (!SkipEnvironment)
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(GameRegKey, true))
                        if (key != null && key.GetValue("FontFace") != null)
                            key.DeleteValue("FontFace", false);
                }
                catch { }
            }

            write("已还原 " + restored + " 个文件。");
            if (notFound > 0)
                write("有 " + notFound + " 个文件没有备份，已保持原样（多为补丁新增或不存在的文件）。");

            // HookFont backups are only reported; nothing copies them back into the game
            // directory.
            string legacyDir = Path.Combine(backupRoot, "legacy_hookfont");
            if (Directory.Exists(legacyDir))
                write("旧 HookFont 已备份在 " + legacyDir + "，不会自动恢复。");

            write("已移除 FontFace 设置；字体文件保留在系统中。");
            return msgs;
        }

        /// <summary>
        /// Returns the first font/ entry in manifest order and throws when none exists.
        /// </summary>
        private static Item FindFontItem(List<Item> items)
        {
            foreach (Item it in items)
                if (it.IsFont) return it;
            throw new InvalidOperationException("内置字体缺失。");
        }

        /// <summary>
        /// Clears read-only, then creates or truncates the target and streams the entry into it. A
        /// failure mid-copy throws with the file partly written; in Apply the Change is already
        /// recorded, so rollback restores or deletes it.
        /// </summary>
        private static void WriteEntry(ZipArchive zip, Item item, string target)
        {
            ZipArchiveEntry e = zip.GetEntry(item.Rel);
            if (e == null) throw new InvalidOperationException("内置文件缺失：" + item.Rel);
            ClearReadOnly(target);
            using (Stream s = e.Open())
            using (FileStream fs = new FileStream(target, FileMode.Create, FileAccess.Write))
                s.CopyTo(fs);
        }

        /// <summary>
        /// For each of three HookFont files present in the game directory, copies it once into
        /// legacy_hookfont under the backup folder, records a Change pointing at that copy and
        /// deletes the original. Because the Change carries the backup, Rollback copies the file
        /// back if a later step fails.
        /// </summary>
        private static void RemoveLegacyHookFont(string gameDir, Action<string> write, List<Change> changes)
        {
            string[] legacy = new string[] { "HookFont.exe", "HookFont.dll", "HookFont.ini" };
            string backupDir = Path.Combine(gameDir, BackupDirName, "legacy_hookfont");
            bool any = false;
            foreach (string name in legacy)
            {
                string path = Path.Combine(gameDir, name);
                if (!File.Exists(path)) continue;
                Directory.CreateDirectory(backupDir);
                string bak = Path.Combine(backupDir, name);
                // Keeps a backup left by an earlier run instead of replacing it.
                if (!File.Exists(bak))
                {
                    ClearReadOnly(path);
                    File.Copy(path, bak, true);
                }
                Change ch = new Change();
                ch.Target = path; ch.Backup = bak; ch.IsFont = false;
                changes.Add(ch);
                ClearReadOnly(path);
                File.Delete(path);
                write("已备份并移除旧 HookFont：" + name);
                any = true;
            }
            if (any) write("旧 HookFont 备份目录：" + backupDir);
        }

        /// <summary>
        /// Undo record for Apply: Target is the path that was written or deleted, Backup its
        /// earlier copy, or null when there was none.
        /// </summary>
        internal sealed class Change
        {
            public string Target;
            public string Backup;
            public bool IsFont;
        }

        /// <summary>
        /// Walks changes newest first so later steps are undone before earlier ones. With a backup
        /// the target is overwritten from it; without one an existing target is deleted. Each
        /// change has its own try, so one failure is logged and the rest still run.
        /// </summary>
        private static void Rollback(List<Change> changes, Action<string> write)
        {
            for (int i = changes.Count - 1; i >= 0; i--)
            {
                Change ch = changes[i];
                try
                {
                    if (ch.Backup != null && File.Exists(ch.Backup))
                    {
                        ClearReadOnly(ch.Target);
                        File.Copy(ch.Backup, ch.Target, true);
                        write("已还原：" + Path.GetFileName(ch.Target));
                    }
                    else if (File.Exists(ch.Target))
                    {
                        ClearReadOnly(ch.Target);
                        File.Delete(ch.Target);
                        write("已移除新建文件：" + Path.GetFileName(ch.Target));
                    }
                }
                catch (Exception ex)
                {
                    write("回滚失败：" + ch.Target + " — " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Does nothing for a missing file; otherwise removes only the ReadOnly bit, keeping other
        /// attributes, so the following copy, overwrite or delete is not refused.
        /// </summary>
        private static void ClearReadOnly(string path)
        {
            if (!File.Exists(path)) return;
            FileAttributes attr = File.GetAttributes(path);
            if ((attr & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
        }

        /// <summary>
        /// Reads a raw HKCU value, returning null both when the key or value is absent and when
        /// reading fails.
        /// </summary>
        private static object GetRegValue(string key, string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
                    return k == null ? null : k.GetValue(name);
            }
            catch { return null; }
        }

        /// <summary>
        /// Puts back a value captured by GetRegValue: null deletes it without error if already
        /// absent, anything else is set with a kind inferred from the object's type. Errors are
        /// swallowed so rollback continues.
        /// </summary>
        private static void RestoreRegValue(string key, string name, object value)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
                {
                    if (k == null) return;
                    if (value == null) k.DeleteValue(name, false);
                    else k.SetValue(name, value);
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries places in widening order and returns the first game directory: the hint, the
        /// executable's folder to depth 4, its parent to depth 3, then Desktop, Documents and
        /// Downloads to depth 5, then on each ready fixed or removable drive a few common folder
        /// names and finally the drive root with system folders skipped. Each search has its own
        /// millisecond budget.
        /// </summary>
        internal static string FindGameDir(string hint)
        {
            if (IsGameDir(hint)) return hint;

            // Trimmed so GetDirectoryName below returns the real parent; with the trailing
            // separator it would return the same folder.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string found = SearchTree(baseDir, 4, 4000, false);
            if (found != null) return found;

            string parent = Path.GetDirectoryName(baseDir);
            if (!string.IsNullOrEmpty(parent))
            {
                found = SearchTree(parent, 3, 3000, false);
                if (found != null) return found;
            }

            string[] hot = new string[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            };
            foreach (string h in hot)
            {
                if (string.IsNullOrEmpty(h) || !Directory.Exists(h)) continue;
                found = SearchTree(h, 5, 2500, false);
                if (found != null) return found;
            }

            Stopwatch sw = Stopwatch.StartNew();
            string[] names = new string[]
            {
                "Galgame", "galgames", "Games", "Game", "SteamLibrary", "BaiduNetdiskDownload", "Downloads"
            };
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                // Checked only before each drive, so the drive phase stops starting new drives
                // after about 22 seconds, while each search already running keeps its own limit.
                if (sw.ElapsedMilliseconds > 22000) break;
                try
                {
                    if (!d.IsReady) continue;
                    if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                    string root = d.RootDirectory.FullName;
                    foreach (string n in names)
                    {
                        string p = Path.Combine(root, n);
                        if (!Directory.Exists(p)) continue;
                        found = SearchTree(p, 5, 3000, false);
                        if (found != null) return found;
                    }
                    // The root scan comes last and skips system folders, after the cheaper checks
                    // of named folders.
                    found = SearchTree(root, 4, 5000, true);
                    if (found != null) return found;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Breadth-first search from root that tests each folder with IsGameDir before expanding
        /// it, so the shallowest match wins. Root is depth 0; a folder at maxDepth is tested but
        /// not expanded, so with maxDepth 4, root\a\b\c\d is checked but its children are not. Once
        /// msLimit milliseconds pass it returns null even with folders still queued, and unreadable
        /// folders are skipped.
        /// </summary>
        private static string SearchTree(string root, int maxDepth, int msLimit, bool skipSystem)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Queue<KeyValuePair<string, int>> q = new Queue<KeyValuePair<string, int>>();
            q.Enqueue(new KeyValuePair<string, int>(root, 0));
            while (q.Count > 0)
            {
                if (sw.ElapsedMilliseconds > msLimit) return null;
                KeyValuePair<string, int> cur = q.Dequeue();
                if (IsGameDir(cur.Key)) return cur.Key;
                if (cur.Value >= maxDepth) continue;
                try
                {
                    foreach (string sub in Directory.EnumerateDirectories(cur.Key))
                    {
                        if (skipSystem && IsSkipped(sub)) continue;
                        q.Enqueue(new KeyValuePair<string, int>(sub, cur.Value + 1));
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Matches only the last path segment, lowercased, against a fixed list of system, cache
        /// and tool folders; only the drive-root search uses it.
        /// </summary>
        private static bool IsSkipped(string path)
        {
            string name = Path.GetFileName(path).ToLowerInvariant();
            return name == "$recycle.bin" || name == "system volume information" ||
                   name == "windows" || name == "winsxs" || name == "appdata" ||
                   name == "node_modules" || name == ".git" || name == "programdata" ||
                   name == "recovery" || name == "msocache";
        }

        /// <summary>
        /// Confirms every manifest entry exists and matches its hash, writing MISSING or BAD lines,
        /// a count summary and the expected digests to check.log beside the executable. Returns 0
        /// when all match, 3 when any entry is bad, and 2 when the payload or manifest can't be
        /// loaded; a failed log write is ignored.
        /// </summary>
        private static int ResourceCheck()
        {
            List<string> lines = new List<string>();
            int rc = 0;
            try
            {
                using (ZipArchive zip = OpenPayload())
                {
                    List<Item> items = LoadManifest(zip);
                    int bad = 0;
                    foreach (Item it in items)
                    {
                        ZipArchiveEntry e = zip.GetEntry(it.Rel);
                        if (e == null)
                        {
                            lines.Add("MISSING " + it.Rel);
                            bad++;
                            continue;
                        }
                        using (Stream s = e.Open())
                        {
                            string m = Md5Stream(s);
                            if (m != it.Md5)
                            {
                                lines.Add("BAD " + it.Rel + " " + m);
                                bad++;
                            }
                        }
                    }
                    lines.Add("items=" + items.Count + " bad=" + bad);
                    if (bad != 0) rc = 3;
                    lines.Add("exec=" + TargetExecMd5 + " uif=" + TargetUifMd5);
                    lines.Add("winmm=" + TargetWinmmMd5 + " font=" + TargetFontMd5);
                }
            }
            catch (Exception ex)
            {
                lines.Add("ERROR " + ex.Message);
                rc = 2;
            }
            try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "check.log"), string.Join("\r\n", lines.ToArray()), Encoding.UTF8); } catch { }
            return rc;
        }

        /// <summary>
        /// Writes directory validity, readiness and the Describe text to status.log; returns 0 even
        /// after an error, so callers read the log rather than the exit code.
        /// </summary>
        private static int StatusCli(string gameDir)
        {
            string txt;
            try
            {
                txt = "GAMEDIR=" + IsGameDir(gameDir) + "\r\nREADY=" + IsReady(Inspect(gameDir)) + "\r\n" + Describe(gameDir);
            }
            catch (Exception ex) { txt = "ERROR " + ex.Message; }
            try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "status.log"), txt, Encoding.UTF8); } catch { }
            return 0;
        }

        /// <summary>
        /// Runs the full search with no hint and writes the path found, or NOT_FOUND, to
        /// detect.log; it always returns 0.
        /// </summary>
        private static int DetectCli()
        {
            string found = FindGameDir(null);
            try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "detect.log"), found == null ? "NOT_FOUND" : found, Encoding.UTF8); } catch { }
            return 0;
        }

        /// <summary>
        /// Runs Apply or Restore with each message appended as a line, then writes apply.log or
        /// restore.log beside the executable. Returns 0 on success and 2 on any exception, whose
        /// message is appended; for Apply that exception arrives after a rollback has already run.
        /// </summary>
        private static int Headless(string gameDir, bool install)
        {
            StringBuilder sb = new StringBuilder();
            int rc = 0;
            try
            {
                if (install) Apply(gameDir, s => sb.AppendLine(s));
                else Restore(gameDir, s => sb.AppendLine(s));
            }
            catch (Exception ex)
            {
                sb.AppendLine("ERROR: " + ex.Message);
                rc = 2;
            }
            try
            {
                string log = install ? "apply.log" : "restore.log";
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, log), sb.ToString(), Encoding.UTF8);
            }
            catch { }
            return rc;
        }
    }
}
