/*
 * Runs each installer job end to end inside the per-test root that Root provides. A test either
 * spawns the built setup under mono with Run, or calls Args to reset the in-process options and
 * then builds SetupForm or UninstForm and drives it with Click. The assertions check files under
 * Dir, shortcut targets read back through Shortcut.Target, install.ini through Inst.ReadIni, and
 * the Uninstall registry entry through Entry.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using FendaDex;
using Xunit;

namespace NordeDex.Tests
{
    // shared/JOBS.md 的每一项工作，像用户那样跑
    public class JobTests : Root
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the file's bytes, in the same form as the hostSha256 value in
        /// install.ini.
        /// </summary>
        static string Sha(string p) { using (var h = SHA256.Create()) return string.Concat(h.ComputeHash(File.ReadAllBytes(p)).Select(b => b.ToString("x2"))); }
        /// <summary>
        /// Single throws unless the folder holds exactly one .lnk, so this also asserts that only
        /// one shortcut was made.
        /// </summary>
        string Lnk(string where) { return Directory.GetFiles(At(where), "*.lnk").Single(); }

        [Fact]   // 1
        public void Install_window()
        {
            // Must come before the form is built, because it resets the options and language the
            // form reads.
            Args("/nolaunch", "/lang=en");
            // A null installed version gives the fresh-install window; test 2 passes
            // InstalledVersion to get the update window.
            var f = new SetupForm(null);
            // done never returns true, so the form must close itself after the click; Result 0 is
            // success.
            Click(f, "ok", () => false);
            Assert.Equal(0, f.Result);
            foreach (string p in Inst.Payload) Assert.True(File.Exists(Path.Combine(Dir, p)), p);
            Assert.Equal(Exe, Shortcut.Target(At("Programs", "torrelor-remote.lnk")));
            Assert.Equal(Exe, Shortcut.Target(At("Desktop", "torrelor-remote.lnk")));
            Assert.Equal(Dir, Entry("InstallLocation"));
        }

        [Fact]   // 2：旧快捷方式删掉（指向别处的留着），主程序的设置留着，install.ini 重写
        public void Update_window()
        {
            Assert.Equal(0, Run(Setup, "/S", "/nolaunch", "/lang=zh"));
            File.WriteAllText(Settings, "deviceId=abc");
            // old points at Exe, so it counts as ours and must go; other points at elsewhere.exe
            // and must survive.
            string old = At("Desktop", "TORRELOR Remote.lnk"), other = At("Desktop", "TORRELOR Remoto.lnk");
            Shortcut.Create(old, Exe, Dir, "", "");
            Shortcut.Create(other, At("elsewhere.exe"), Dir, "", "");
            Args("/nolaunch", "/lang=en");
            var f = new SetupForm(Inst.InstalledVersion());
            Assert.Contains(Texts(f), t => t.StartsWith("Version 0.4.1 is already installed"));
            Click(f, "ok", () => false);
            Assert.Equal(0, f.Result);
            // Neither the old English-named shortcut nor the Chinese-named ones from the zh
            // install may remain after the en reinstall.
            Assert.False(File.Exists(old) || File.Exists(At("Desktop", "华速远程.lnk")) || File.Exists(At("Programs", "华速远程.lnk")));
            Assert.True(File.Exists(other) && File.Exists(At("Desktop", "torrelor-remote.lnk")));
            // The host's settings must come through the update byte for byte.
            Assert.Equal("deviceId=abc", File.ReadAllText(Settings));
            Assert.Equal("en", Inst.ReadIni(Dir)["lang"]);
        }

        [Fact]   // 3
        public void Install_silent()
        {
            Assert.Equal(0, Run(Setup, "/S", "/nodesktop", "/nolaunch"));
            Assert.Equal(Sha(Exe), Inst.ReadIni(Dir)["hostSha256"]);
            Assert.Equal(Exe, Shortcut.Target(Lnk("Programs")));
            // With /nodesktop the Desktop folder is not even created.
            Assert.False(Directory.Exists(At("Desktop")));
            Assert.Equal(Dir, Entry("InstallLocation"));
        }

        [Fact]   // 4：互斥量在 Mono 下只在同一个进程里有效
        public void One_installer_at_a_time()
        {
            Args();
            // The mutex is held in this process, so the entry point is invoked in-process with raw
            // args; exit code 3 means refused, and nothing was installed.
            using (new Mutex(true, "Local\\NordeDex"))
                Assert.Equal(3, typeof(Inst).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "/S", "/root=" + R } }));
            Assert.False(Directory.Exists(Dir));
        }

        [Fact]   // 5：装好就打开替身主程序；已有同名进程在跑就不开
        public void Start_after_install()
        {
            // Without /nolaunch the stub host starts and writes its deviceId, which Until waits
            // for.
            Assert.Equal(0, Run(Setup, "/S", "/nodesktop"));
            Assert.True(Until(() => File.Exists(Settings) && File.ReadAllText(Settings).Contains("deviceId=")));
            Directory.CreateDirectory(At("other"));
            // /bin/sleep copied under the host's process name stands in for a host already running
            // from elsewhere; Launch must refuse and report it.
            File.Copy("/bin/sleep", At("other", "TorrelorRemoteHost"));
            using (System.Diagnostics.Process.Start(At("other", "TorrelorRemoteHost"), "60"))
            {
                Args();
                bool other;
                Assert.False(Inst.Launch(out other));
                Assert.True(other);
            }
        }

        [Fact]   // 6：窗口卸载，保留设置
        public void Uninstall_window()
        {
            Assert.Equal(0, Run(Setup, "/S", "/nolaunch"));
            File.WriteAllText(Settings, "deviceId=abc");
            Args();
            // The keep button removes everything except settings.ini, plus the shortcuts and the
            // registry entry.
            var f = new UninstForm(Dir, "0.4.1");
            Click(f, "keep", () => false);
            Assert.Equal(0, f.Result);
            Assert.Equal(new[] { Settings }, Directory.GetFiles(Dir));
            Assert.Empty(Directory.GetFiles(At("Programs")).Concat(Directory.GetFiles(At("Desktop"))));
            Assert.Null(Entry("InstallLocation"));
        }

        [Fact]   // 7：卸载壳拷到临时文件夹再跑；没装时退出码 4
        public void Uninstall_silent()
        {
            // The uninstall shell's path inside Dir, used after each install below.
            string un = Path.Combine(Dir, Inst.UninstExe);
            Assert.Equal(0, Run(Setup, "/S", "/nolaunch"));
            File.WriteAllText(Settings, "deviceId=abc");
            Assert.Equal(0, Run(un, "/S", "/keep"));
            // Polled because the uninstall shell runs from its temp copy and finishes after Run
            // returns.
            Assert.True(Until(() => Directory.GetFiles(Dir).Length == 1));
            Assert.True(File.Exists(Settings));
            // Run points TMPDIR at R/tmp, so the shell's copy lands there.
            Assert.Single(Directory.GetFiles(At("tmp"), "TorrelorRemoteUninstall-*.exe"));
            Assert.Equal(0, Run(Setup, "/S", "/nolaunch"));
            // /purge removes Dir entirely, settings included.
            Assert.Equal(0, Run(un, "/S", "/purge"));
            Assert.True(Until(() => !Directory.Exists(Dir)));
            // Nothing is installed any more, so the uninstall run exits with 4.
            Assert.Equal(4, Run(Setup, "/uninstall-run", "/S", "/dir=" + Dir));
        }

        [Fact]   // 8
        public void Language()
        {
            Assert.Equal(0, Run(Setup, "/S", "/nolaunch", "/lang=zh"));
            Assert.True(File.Exists(At("Programs", "华速远程.lnk")));
            Assert.Equal("zh", Inst.ReadIni(Dir)["lang"]);
            var ui = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // Each pair is UI culture=expected language; /lang=xx is unknown, so the culture
                // decides: zh-CN gives zh, ca-ES gives es, fr-FR falls back to en.
                foreach (string c in new[] { "zh-CN=zh", "ca-ES=es", "fr-FR=en" })
                {
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(c.Split('=')[0]);
                    Args("/lang=xx");
                    Assert.Equal(c.Split('=')[1], Localization.Lang);
                }
            }
            finally { Thread.CurrentThread.CurrentUICulture = ui; }
        }

        [Fact]   // 9
        public void Log()
        {
            // With /log= the log goes to that file; without it, to NordeDex.log in the temp folder
            // that Run sets to R/tmp.
            Assert.Equal(0, Run(Setup, "/S", "/nolaunch", "/log=" + At("my.log")));
            Assert.Contains("装好", File.ReadAllText(At("my.log")));
            Assert.Equal(0, Run(Setup, "/S", "/nolaunch"));
            Assert.Contains("装好", File.ReadAllText(At("tmp", "NordeDex.log")));
        }

        [Fact]   // 10
        public void Screenshots()
        {
            // /shot= renders every window kind in every language, 3×3 = 9 PNGs named
            // kind-lang.png.
            Assert.Equal(0, Run(Setup, "/shot=" + At("shots")));
            foreach (string k in new[] { "setup", "update", "uninstall" })
                foreach (string l in new[] { "zh", "es", "en" }) Assert.True(File.Exists(At("shots", k + "-" + l + ".png")));
        }
    }
}
