/*
 * Checks, mostly in-process after Reset or Args, the rules the jobs rely on: option parsing, paths
 * redirected under /root, reading .lnk targets in several layouts, what uninstall may delete, and
 * how install fails.
 */
using System;
using System.IO;
using System.Linq;
using FendaDex;
using Microsoft.Win32;
using Xunit;

namespace NordeDex.Tests
{
    // 各项工作所依赖的规则和出错的路
    public class RuleTests : Root
    {
        [Fact]
        public void Options()
        {
            // Both / and - prefixes count, names match case-insensitively, quotes are stripped, an
            // empty value counts as present but gives null, and unprefixed args are ignored.
            Reset("/S", "-nodesktop", "/dir=\"/a b\"", "/lang=", "plain", "x");
            Assert.True(Opt.Silent && Opt.Has("NODESKTOP") && Opt.Has("lang"));
            Assert.Equal("/a b", Opt.Get("dir"));
            Assert.Null(Opt.Get("lang"));
            Assert.False(Opt.Has("plain") || Opt.Has("x"));
        }

        [Fact]
        public void Paths_under_root()
        {
            Args();
            // Under /root every path sits in R and the registry name gets the -Test suffix.
            Assert.Equal(new[] { Dir, At("Desktop"), At("Programs"), "TorrelorRemote-Test" }, new[] { Inst.Dir, Inst.DesktopDir, Inst.ProgramsDir, Inst.RegName });
            // Without /root the real LocalApplicationData and the plain name are used.
            Reset();
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorrelorRemote"), Inst.Dir);
            Assert.Equal("TorrelorRemote", Inst.RegName);
        }

        [Fact]
        public void Shortcut_target()
        {
            // A non-ASCII path checks that the Unicode path round-trips.
            string lnk = At("a.lnk"), exe = At("Usuários 华速", "TorrelorRemoteHost.exe");
            Shortcut.Create(lnk, exe, R, "a.ico", "华速远程");
            Assert.Equal(exe, Shortcut.Target(lnk));
            byte[] b = File.ReadAllBytes(lnk);
            b[0x14] |= 1;   // Windows 建的常带 LinkTargetIDList（这里是空的）：要跳过
            // Inserted at the end of the 0x4C-byte header: IDListSize 2, then the 0,0 terminating
            // item.
            File.WriteAllBytes(lnk, b.Take(0x4C).Concat(new byte[] { 2, 0, 0, 0 }).Concat(b.Skip(0x4C)).ToArray());
            Assert.Equal(exe, Shortcut.Target(lnk));
            Shortcut.Create(lnk, "/a/b.exe", R, "a.ico", "x");
            b = File.ReadAllBytes(lnk);
            // LinkInfo starts at 0x4C here; its header size sits at offset 4, and 0x1C means no
            // Unicode offsets.
            b[0x4C + 4] = 0x1C;   // 老的 LinkInfo 头没有 Unicode 路径：读 ANSI 路径 + 后缀
            File.WriteAllBytes(lnk, b);
            Assert.Equal("/a/b.exe", Shortcut.Target(lnk));
            File.WriteAllText(lnk, "not a shortcut, just some text");
            // A file that is not a shortcut gives null, not an exception.
            Assert.Null(Shortcut.Target(lnk));
        }

        // 装好的样子：程序文件 + 主程序的设置；install.ini 记着测试用的登记名
        static void Installed(string dir)
        {
            Directory.CreateDirectory(dir);
            // settings.ini is added beyond the program files so the tests can see whether it
            // survives.
            foreach (string f in Inst.ProgramFiles.Concat(new[] { "settings.ini" })) File.WriteAllText(Path.Combine(dir, f), "regName=TorrelorRemote-Test");
        }
        static void Register(string loc, string run)
        {
            using (var x = Registry.CurrentUser.CreateSubKey(UninstKey)) x.SetValue("InstallLocation", loc);
            using (var x = Registry.CurrentUser.CreateSubKey(RunKey)) x.SetValue("TorrelorRemote", run);
        }

        [Fact]
        public void Uninstall_removes_only_what_is_ours()
        {
            Args();
            // 目录叫 TorrelorRemote、有 install.ini：全部删除整个删；登记和开机自动运行指向别处：不动
            Installed(Dir);
            Register(At("elsewhere"), "\"" + At("elsewhere", Inst.HostExe) + "\"");
            // true requests full removal.
            Assert.True(Inst.Uninstall(Dir, true));
            Assert.False(Directory.Exists(Dir));
            Assert.NotNull(Entry("InstallLocation"));
            Assert.NotNull(RunValue);
            // 目录名不对：只删程序文件；登记和开机自动运行指向这里：删掉
            string dir = At("Other");
            Installed(dir);
            // The Run command still counts as pointing here despite the quotes and the /tray
            // argument.
            Register(dir, "\"" + Path.Combine(dir, Inst.HostExe) + "\" /tray");
            Assert.True(Inst.Uninstall(dir, true));
            // A folder not named TorrelorRemote loses only the program files, even with full
            // removal.
            Assert.Equal(new[] { Path.Combine(dir, "settings.ini") }, Directory.GetFiles(dir));
            Assert.Null(Entry("InstallLocation"));
            Assert.Null(RunValue);
        }

        [Fact]
        public void Failed_install()
        {
            // 装不进去（LocalAppData 是个文件）：静默退出码 1，窗口显示原因、按钮变成「再试一次」
            Directory.CreateDirectory(R);
            // A file where the LocalAppData folder should be makes installing fail.
            File.WriteAllText(At("LocalAppData"), "");
            Assert.Equal(1, Run(Setup, "/S", "/nolaunch"));
            Args("/nolaunch", "/lang=en");
            var f = new SetupForm(null);
            string[] texts = null;
            // Texts are captured while the form is still open, once Result turns 1.
            Click(f, "ok", () => f.Result == 1 && (texts = Texts(f).ToArray()) != null);
            Assert.NotNull(Inst.LastError);
            Assert.Contains("Try again", texts);
            Assert.Contains("Installation failed: " + Inst.LastError, texts);
            // 安装包里的主程序和编译时记下的 sha256 对不上：「安装程序已损坏」，不装
            File.Delete(At("LocalAppData"));
            byte[] host, setup = File.ReadAllBytes(Setup);
            using (var s = Inst.Res("p." + Inst.HostExe)) { host = new byte[s.Length]; s.Read(host, 0, host.Length); }
            // First offset where the embedded host bytes appear inside the setup file.
            int at = Enumerable.Range(0, setup.Length).First(i => Enumerable.Range(0, host.Length).All(j => setup[i + j] == host[j]));
            // Flipping one bit of the host's last byte breaks its SHA-256 check.
            setup[at + host.Length - 1] ^= 1;
            File.WriteAllBytes(At("bad.exe"), setup);
            Assert.Equal(1, Run(At("bad.exe"), "/S", "/nolaunch", "/lang=en", "/log=" + At("bad.log")));
            Assert.Contains("The installer is damaged", File.ReadAllText(At("bad.log")));
            Assert.False(File.Exists(Exe));
        }
    }
}
