/*
 * These tests drive the patcher from outside, as a user would. CommandLineTests launch a private
 * copy of the executable under mono with one command such as --apply, --restore, --status, --check
 * or --detect. Each test then checks the exit code, the files left in the game folder and the log
 * that the command writes beside the executable. MainFormTests open the window in-process and
 * click its buttons. GameFolder builds the small fake game folder that both classes use, and it
 * reads expected bytes from the program's own embedded payload.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace DearHanhuaPatch.Tests
{
    /// <summary>
    /// Each test runs the built program as a user does, from its own copy in a new temp folder and
    /// with its own home folder, so the logs, the per-user font, the registry under ~/.mono and
    /// the static SkipEnvironment never carry over from another test or an earlier run.
    /// </summary>
    public sealed class CommandLineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh root, and
        /// everything it touches lives under that root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "hanhua_" + Guid.NewGuid().ToString("N"));
        private readonly string appDir;
        private readonly string gameDir;
        private readonly string gameRegFile;
        private readonly string userFont;

        public CommandLineTests()
        {
            appDir = Path.Combine(root, "app");
            Directory.CreateDirectory(appDir);
            // Logs such as apply.log land beside the copied executable, in appDir, and Log reads
            // them from there.
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(appDir, "DearHanhuaPatch.exe"));
            // Below the executable's folder, so that --detect finds it first.
            gameDir = GameFolder.Make(Path.Combine(appDir, "game"));
            // Mono keeps HKCU keys as lowercased folders holding values.xml under
            // HOME/.mono/registry. Run points HOME into root, so the game's settings key is
            // written to this file.
            gameRegFile = Path.Combine(root, "home", ".mono", "registry", "CurrentUser", "software", "light",
                "dear my friend complete version", "values.xml");
            // Run points HOME here, so the per-user font is expected under HOME/.local/share.
            userFont = Path.Combine(root, "home", ".local", "share", "Microsoft", "Windows", "Fonts", Program.FontFileName);
        }

        /// <summary>
        /// A game folder left behind would be found by a later --detect or window search.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private int Run(params string[] args)
        {
            // Each argument is wrapped in double quotes so paths with spaces stay whole. For
            // example, Run("--apply", "/tmp/a b") passes "…exe" "--apply" "/tmp/a b".
            ProcessStartInfo psi = new ProcessStartInfo("mono",
                "\"" + Path.Combine(appDir, "DearHanhuaPatch.exe") + "\" \"" + string.Join("\" \"", args) + "\"");
            // EnvironmentVariables only apply to the child process when the shell is not used.
            psi.UseShellExecute = false;
            // Under Mono the Windows folder is empty, so the Windows Fonts folder is "Fonts" here.
            psi.WorkingDirectory = root;
            psi.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            // With XDG_DATA_HOME unset, the data folder falls back to HOME/.local/share, which is
            // where userFont looks.
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (Process p = Process.Start(psi))
            {
                // There is no timeout, so a command that never exits stalls the test.
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// A test may read the same log twice, as StatusIsReadyOnlyAfterApply does. It expects the
        /// second read to show the most recent run.
        /// </summary>
        private string Log(string name)
        {
            return File.ReadAllText(Path.Combine(appDir, name));
        }

        private string Game(string rel)
        {
            return Path.Combine(gameDir, rel);
        }

        [Fact]
        public void CheckVerifiesEveryEmbeddedEntry()
        {
            Assert.Equal(0, Run("--check"));
            // The program reports six embedded entries, and none of them fails verification.
            Assert.Contains("items=6 bad=0", Log("check.log"));
        }

        [Fact]
        public void ApplyPatchesTheFolderBacksUpTheOriginalAndWritesTheRegistry()
        {
            Assert.Equal(0, Run("--apply", gameDir));
            // The patched file must match the payload entry byte for byte, while the backup keeps
            // the text GameFolder wrote.
            Assert.Equal(GameFolder.Payload("files/system/exec.dat"), File.ReadAllBytes(Game("system/exec.dat")));
            Assert.Equal(GameFolder.Original, File.ReadAllText(Game("_hanhua_backup/system/exec.dat")));
            Assert.True(File.Exists(Game(Program.FontFileName)));
            Assert.Contains("完成：写入 5 个文件，跳过 0 个已是最新的文件。", Log("apply.log"));
            string reg = File.ReadAllText(gameRegFile);
            Assert.Contains("Noto Sans SC", reg);
            // The registry value must name the patched folder itself.
            Assert.Contains(gameDir, reg);
        }

        [Fact]
        public void ApplyRegistersTheMatchingFontItFindsInsteadOfAMissingUserCopy()
        {
            Run("--apply", gameDir);
            // The first apply installed the user copy of the font. Moving it into root/Fonts, the
            // Windows Fonts folder under this working directory, forces the second apply to find
            // it there instead.
            Directory.CreateDirectory(Path.Combine(root, "Fonts"));
            File.Move(userFont, Path.Combine(root, "Fonts", Program.FontFileName));
            Assert.Equal(0, Run("--apply", gameDir));
            Assert.Contains("字体已安装并注册，跳过。", Log("apply.log"));
            string registered = XDocument.Load(Path.Combine(root, "home", ".mono", "registry", "CurrentUser", "software",
                "microsoft", "windows nt", "currentversion", "fonts", "values.xml")).Root.Elements()
                .Single(v => (string)v.Attribute("name") == Program.FontRegValue).Value;
            // The registered value resolves against root, the working directory. That means it
            // names the moved font, not the missing user copy.
            Assert.True(File.Exists(Path.Combine(root, registered)));
        }

        [Fact]
        public void StatusIsReadyOnlyAfterApply()
        {
            Assert.Equal(0, Run("--status", gameDir));
            // The status log starts with CRLF-separated KEY=value lines, and READY is false until
            // apply has run.
            Assert.StartsWith("GAMEDIR=True\r\nREADY=False", Log("status.log"));
            Run("--apply", gameDir);
            Assert.Equal(0, Run("--status", gameDir));
            Assert.StartsWith("GAMEDIR=True\r\nREADY=True", Log("status.log"));
        }

        [Fact]
        public void RestorePutsTheOriginalBack()
        {
            Run("--apply", gameDir);
            Assert.Equal(0, Run("--restore", gameDir));
            Assert.Equal(GameFolder.Original, File.ReadAllText(Game("system/exec.dat")));
            Assert.Contains("已还原 1 个文件。", Log("restore.log"));
        }

        [Fact]
        public void DetectFindsTheGameFolderBelowTheExecutable()
        {
            Assert.Equal(0, Run("--detect"));
            Assert.Equal(gameDir, Log("detect.log"));
        }

        [Fact]
        public void ApplyAndRestoreRefuseWhatTheyCannotDo()
        {
            string notGame = Path.Combine(root, "notgame");
            Directory.CreateDirectory(notGame);
            // A folder without dear.exe and as.ini is refused with exit code 2.
            Assert.Equal(2, Run("--apply", notGame));
            Assert.Contains("ERROR", Log("apply.log"));

            // A restore with no earlier apply has no backup folder to restore from.
            Assert.Equal(2, Run("--restore", gameDir));
            Assert.Contains("ERROR: 未找到备份目录 _hanhua_backup", Log("restore.log"));
        }

        [Fact]
        public void FailedWritePartwayRollsEverythingBack()
        {
            // A folder where winmm.dll must go makes that write fail after earlier files changed.
            Directory.CreateDirectory(Game("winmm.dll"));
            Assert.Equal(2, Run("--apply", gameDir));
            // Files already replaced go back to the original, and files the apply created are
            // removed.
            Assert.Equal(GameFolder.Original, File.ReadAllText(Game("system/exec.dat")));
            Assert.False(File.Exists(Game("uif_config.json")));
            Assert.False(File.Exists(Game("system/Scene/scenario/0001.mls")));
            Assert.Contains("已回滚", Log("apply.log"));
        }

        [Fact]
        public void SecondApplySkipsMatchingFilesAndKeepsTheFirstBackup()
        {
            Run("--apply", gameDir);
            // Only exec.dat differs from the payload now, so one file is written and four are
            // skipped.
            File.WriteAllText(Game("system/exec.dat"), "changed since");
            Assert.Equal(0, Run("--apply", gameDir));
            Assert.Contains("完成：写入 1 个文件，跳过 4 个已是最新的文件。", Log("apply.log"));
            // The backup still holds the first original, not the "changed since" text it replaced.
            Assert.Equal(GameFolder.Original, File.ReadAllText(Game("_hanhua_backup/system/exec.dat")));
        }

        [Fact]
        public void ApplyBacksUpAndRemovesLegacyHookFont()
        {
            File.WriteAllText(Game("HookFont.exe"), "hook");
            File.WriteAllText(Game("HookFont.ini"), "ini");
            Assert.Equal(0, Run("--apply", gameDir));
            Assert.False(File.Exists(Game("HookFont.exe")));
            Assert.False(File.Exists(Game("HookFont.ini")));
            // Legacy HookFont files are moved into their own subfolder of the backup, with their
            // contents kept.
            Assert.Equal("hook", File.ReadAllText(Game("_hanhua_backup/legacy_hookfont/HookFont.exe")));
            Assert.Equal("ini", File.ReadAllText(Game("_hanhua_backup/legacy_hookfont/HookFont.ini")));
        }

        [Fact]
        public void FilesOnlyLeavesTheRegistryAndTheUserFontAlone()
        {
            Assert.Equal(0, Run("--apply", gameDir, "--files-only"));
            Assert.Equal(GameFolder.Payload("files/system/exec.dat"), File.ReadAllBytes(Game("system/exec.dat")));
            // With --files-only, neither the registry file nor the user font is created.
            Assert.False(File.Exists(gameRegFile));
            Assert.False(File.Exists(userFont));

            Run("--apply", gameDir);
            // The full apply wrote the registry, and the --files-only restore must leave its
            // FontFace value in place.
            Assert.Equal(0, Run("--restore", gameDir, "--files-only"));
            Assert.Equal(GameFolder.Original, File.ReadAllText(Game("system/exec.dat")));
            Assert.Contains("FontFace", File.ReadAllText(gameRegFile));
        }
    }

    public sealed class MainFormTests
    {
        [Fact]
        public void InstallAndRestoreButtonsPatchAndUnpatchTheFolder()
        {
            // A fresh folder per run keeps leftovers from other tests out of the window's folder
            // search.
            string gameDir = GameFolder.Make(Path.Combine(Path.GetTempPath(), "hanhua_" + Guid.NewGuid().ToString("N")));
            using (MainForm form = new MainForm(gameDir))
            {
                form.Show();
                // The first wait confirms that the initial status is shown before any click.
                WaitFor(form, "正文 exec.dat：原版或版本不同");
                Click(form, "安装汉化");
                WaitFor(form, "正文 exec.dat：已汉化");
                WaitFor(form, "完成：写入 5 个文件");
                // The assertion follows the click directly, so the test relies on restore
                // finishing before PerformClick returns.
                Click(form, "还原原版");
                Assert.Equal(GameFolder.Original, File.ReadAllText(Path.Combine(gameDir, "system", "exec.dat")));
            }
            Directory.Delete(gameDir, true);
        }

        private static void Click(Form form, string text)
        {
            // Only top-level controls are searched. Single throws if no button, or more than one,
            // has that text.
            form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        /// <summary>
        /// Pumps the window's messages, which deliver the folder search's result, until some text
        /// box shows the text.
        /// </summary>
        private static void WaitFor(Form form, string text)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!form.Controls.OfType<TextBox>().Any(t => t.Text.Contains(text)))
            {
                // After 10 seconds the test fails with a message that names the missing text.
                Assert.True(sw.ElapsedMilliseconds < 10000, "窗口未显示：" + text);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }

    internal static class GameFolder
    {
        /// <summary>
        /// Make writes this text into exec.dat, and the tests compare restored files and backups
        /// against it.
        /// </summary>
        internal const string Original = "original exec.dat";

        /// <summary>
        /// A game folder holds an empty dear.exe and as.ini, and the game's own system/exec.dat.
        /// </summary>
        internal static string Make(string dir)
        {
            Directory.CreateDirectory(Path.Combine(dir, "system"));
            File.WriteAllText(Path.Combine(dir, "dear.exe"), "");
            File.WriteAllText(Path.Combine(dir, "as.ini"), "");
            File.WriteAllText(Path.Combine(dir, "system", "exec.dat"), Original);
            return dir;
        }

        /// <summary>
        /// The expected bytes come from the "payload" zip resource. A rel path with no matching
        /// entry makes GetEntry return null, and Open then throws.
        /// </summary>
        internal static byte[] Payload(string rel)
        {
            using (ZipArchive zip = new ZipArchive(new MemoryStream(Program.GetResource("payload"))))
            using (Stream s = zip.GetEntry(rel).Open())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
