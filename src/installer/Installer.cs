/*
 * Chooses the mode from the parsed command line: /shot renders PNGs, /uninstall-run performs the
 * real uninstall, a build with no payload or with /uninstall acts as the uninstall stub, and
 * anything else installs. Uninstalling takes two processes. The stub copies the executable to the
 * temp folder and starts the copy with /uninstall-run, the install folder and its own process id;
 * the copy waits for the stub to exit, uninstalls, then arranges its own deletion. Main's return
 * value is the exit code: 0 success, 1 failure, 3 another installer already running, 4 nothing
 * installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace FendaDex {
    /// 程序入口：安装 / 卸载两种模式，加一个"截图"内部模式（QA 用）。
    ///
    ///   setup.exe            有自带包 → 安装
    ///   setup.exe /uninstall 卸载（没有自带包时也走卸载）
    ///   setup.exe /shot=<dir>   截图检查用：画三种语言的窗口存成 png
    internal static class Program {
        [STAThread]
        static int Main(string[] args) {
            Opt.Parse(args);
            Localization.Init();
            try { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); } catch { }

            // This is checked first, so /shot wins over every install or uninstall option.
            string shot = Opt.Get("shot");
            if (shot != null) return Shots(shot);

            // This is tested before the stub condition. Otherwise the temporary copy, which is the
            // same executable and may also lack a payload, would copy itself again.
            if (Opt.Has("uninstall-run")) return RunUninstall();   // GUI 卸载用（由卸载 stub 拉起）
            if (!Inst.HasPayload || Opt.Has("uninstall"))
                return UninstallStub();                               // 纯壳
            return RunInstall();
        }

        static int RunInstall() {
            // 只放一个安装器跑：不然两个在同一个文件上乱写，比没装还糟
            bool fresh;
            // fresh is false when another process already holds this named mutex. The using block
            // keeps the mutex alive until the install or the form has finished.
            using (new System.Threading.Mutex(true, "Local\\NordeDex", out fresh)) {
                if (!fresh) {
                    if (!Opt.Silent)
                        MessageBox.Show(Localization.Translate("busySetup"), Localization.Translate("app"),
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 3;
                }

                string installed = Inst.InstalledVersion();

                bool other;
                if (Opt.Silent) {
                    // 静默安装：默认也装桌面快捷方式
                    if (!Inst.Install(!Opt.Has("nodesktop"), s => { })) return 1;
                    if (!Opt.Has("nolaunch")) Inst.Launch(out other);
                    return 0;
                }
                var f = new SetupForm(installed);
                Application.Run(f);
                // The form's Result becomes the exit code after the window closes.
                return f.Result;
            }
        }

        /// 卸载入口：先把自己拷到 %TEMP%，再从那里拉起
        /// 真正干活的进程（/uninstall-run），本进程退出——
        /// 这样安装目录里的文件都能删掉。
        static int UninstallStub() {
            string me = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // With no /dir option, a build with a payload uses Inst.Dir, and a build without one
            // uses the folder of the running executable.
            string dir = Opt.Get("dir") ?? (Inst.HasPayload ? Inst.Dir : Path.GetDirectoryName(me));
            // RunUninstall checks this fixed file-name prefix to recognise a temporary copy. The 8
            // random hex characters keep parallel runs apart.
            string tmp = Path.Combine(Path.GetTempPath(),
                "TorrelorRemoteUninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            File.Copy(me, tmp, true);

            // Trailing backslashes are trimmed because a value like "C:\App\" would end in \",
            // which command-line parsing reads as an escaped quote, swallowing the arguments that
            // follow. /wait passes this process's id to the copy.
            var sb = new System.Text.StringBuilder("/uninstall-run \"/dir=" + dir.TrimEnd('\\') + "\" /wait="
                + Process.GetCurrentProcess().Id);
            // Only options actually given are forwarded: switches as /name, and valued options
            // quoted as "/name=value".
            foreach (var s in new[] { "S", "silent", "keep", "purge" }) if (Opt.Has(s)) sb.Append(" /" + s);
            foreach (var k in new[] { "lang", "log", "root" })
                if (Opt.Get(k) != null) sb.Append(" \"/" + k + "=" + Opt.Get(k).TrimEnd('\\') + "\"");
            Log.Write("卸载：拷到 " + tmp + " 再跑 " + sb);
            // 临时副本自己弹界面；本进程立刻退出
            Process.Start(new ProcessStartInfo(tmp, sb.ToString()) { UseShellExecute = false });
            return 0;
        }

        static int RunUninstall() {
            // The code starts at 2, and that value is logged only if an exception escapes before a
            // return assigns a result.
            int code = 2;
            try {
                int pid;
                // Waits at most 15 seconds for the stub to exit and release its files. A missing
                // or unparsable pid skips the wait, and the exception for a process that has
                // already gone is ignored.
                if (int.TryParse(Opt.Get("wait") ?? "", out pid))
                    try { Process.GetProcessById(pid).WaitForExit(15000); } catch { }

                string dir = Opt.Get("dir");
                var ini = dir == null ? null : Inst.ReadIni(dir);
                // An install counts as present if the ini in dir can be read or the host
                // executable exists there; otherwise the exit code is 4.
                if (dir == null || (ini == null && !File.Exists(Path.Combine(dir, Inst.HostExe)))) {
                    Log.Write("卸载：没找到安装 " + dir);
                    if (!Opt.Silent)
                        MessageBox.Show(Localization.Translate("notInstalled"), Localization.Translate("app"),
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return code = 4;
                }
                string ver = null;
                // ver stays null when there is no ini or no version key; UninstForm then shows
                // BuildInfo.Version.
                if (ini != null) ini.TryGetValue("version", out ver);

                if (Opt.Silent) return code = Inst.Uninstall(dir, Opt.Has("purge")) ? 0 : 1;
                var f = new UninstForm(dir, ver);
                Application.Run(f); return code = f.Result;
            } finally {
                Log.Write("卸载结束，退出码 " + code);
                // 临时副本跑完自己删掉自己
                try {
                    string me = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // Only the temporary copy deletes itself, recognised by its prefix. ping -n 3
                    // waits about two seconds, so this process has exited and the file is unlocked
                    // before cmd deletes it.
                    if (Path.GetFileName(me).StartsWith("TorrelorRemoteUninstall-", StringComparison.OrdinalIgnoreCase))
                        Process.Start(new ProcessStartInfo("cmd.exe",
                            "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + me + "\"") {
                            CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden,
                        });
                } catch { }
            }
        }

        static int Shots(string dir) {
            Directory.CreateDirectory(dir);
            // Lang is set before each form is built because the constructors translate their
            // texts. Each language yields three images: a fresh install, an update from 0.4.0, and
            // the uninstall window.
            foreach (var lang in new[] { "zh", "es", "en" }) {
                Localization.Lang = lang;
                Log.Write("new SetupForm " + lang);
                var f = new SetupForm(null);                       // 新装
                Log.Write("built");
                f.Shot(Path.Combine(dir, "setup-" + lang + ".png"));
                new SetupForm("0.4.0").Shot(Path.Combine(dir, "update-" + lang + ".png"));
                new UninstForm(Inst.Dir, BuildInfo.Version).Shot(Path.Combine(dir, "uninstall-" + lang + ".png"));
            }
            return 0;
        }
    }
}
