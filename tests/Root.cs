/*
 * Gives each test a fresh temp root R. The constructor snapshots the test Uninstall key and the
 * Run value. Dispose kills processes whose command line mentions R, deletes R and restores that
 * registry state. Run spawns a program under mono with /root=R and TMPDIR inside R; Reset and Args
 * rebuild the installer's static options in-process. Parallel runs are disabled because the
 * registry and those statics are shared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FendaDex;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NordeDex.Tests
{
    // 每个测试一个临时根目录（/root=），测完关掉从里面起的进程、删掉目录、登记表恢复原样
    public class Root : IDisposable
    {
        /// <summary>
        /// UninstKey carries the -Test suffix that RegName gets under /root, so tests never touch
        /// the real entry.
        /// </summary>
        public const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TorrelorRemote-Test", RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public static readonly string Setup = typeof(Inst).Assembly.Location;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own R.
        /// </summary>
        public readonly string R = Path.Combine(Path.GetTempPath(), "nordedex-" + Guid.NewGuid().ToString("N"));
        readonly List<string> newKeys = new List<string>();   // 测试前还没有的键（最上一层）
        readonly Dictionary<string, object> oldEntry;
        readonly object oldRun;

        public Root()
        {
            Directory.CreateDirectory(At("tmp"));
            foreach (string key in new[] { UninstKey, RunKey })
            {
                string k = null;
                // Walks the key one segment at a time and records only the first missing prefix;
                // deleting that subtree in Dispose removes everything the test created beneath it.
                foreach (string part in key.Split('\\'))
                    using (var x = Registry.CurrentUser.OpenSubKey(k = k == null ? part : k + "\\" + part))
                        if (x == null) { newKeys.Add(k); break; }
            }
            // null when the key did not exist; otherwise a snapshot of its values to write back.
            using (var x = Registry.CurrentUser.OpenSubKey(UninstKey)) oldEntry = x?.GetValueNames().ToDictionary(n => n, n => x.GetValue(n));
            oldRun = RunValue;
        }
        public string At(params string[] p) { return Path.Combine(new[] { R }.Concat(p).ToArray()); }
        public string Dir { get { return At("LocalAppData", "TorrelorRemote"); } }
        public string Exe { get { return Path.Combine(Dir, Inst.HostExe); } }
        public string Settings { get { return Path.Combine(Dir, "settings.ini"); } }
        public static object Entry(string name) { using (var x = Registry.CurrentUser.OpenSubKey(UninstKey)) return x?.GetValue(name); }
        public static object RunValue { get { using (var x = Registry.CurrentUser.OpenSubKey(RunKey)) return x?.GetValue("TorrelorRemote"); } }

        // 像用户那样跑：mono exe 参数… /root=R，临时文件夹也放在 R 里
        public int Run(string exe, params string[] args)
        {
            // Each argument is quoted so paths with spaces survive; /root=R goes last.
            var si = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Concat(new[] { "/root=" + R }).Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            si.EnvironmentVariables["TMPDIR"] = At("tmp");
            // A run longer than 120 s fails the assertion instead of hanging.
            using (var p = Process.Start(si)) { Assert.True(p.WaitForExit(120000)); return p.ExitCode; }
        }
        // 在本进程里调内部代码：选项、语言、日志按这次的参数重来
        public static void Reset(params string[] args)
        {
            ((IDictionary)typeof(Opt).GetField("M", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            // Localization.Init runs after Parse because it reads /lang; the option map is cleared
            // first so earlier tests leave nothing behind.
            Opt.Parse(args);
            Localization.Init();
            Log.FilePath = null;
        }
        /// <summary>
        /// Adds /root and a test.log in R, so in-process calls never touch real folders or the
        /// default log.
        /// </summary>
        public void Args(params string[] args) { Reset(args.Concat(new[] { "/root=" + R, "/log=" + At("test.log") }).ToArray()); }

        public static bool Until(Func<bool> ok)
        {
            // Polls every 100 ms for up to 30 s.
            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 30000; System.Threading.Thread.Sleep(100)) if (ok()) return true;
            return false;
        }
        // 跑窗口：出来后按 button，等它自己关（或 done() 成立后关掉）；中途弹的提示框直接关掉
        public static void Click(Form f, string button, Func<bool> done)
        {
            // A Windows Forms timer ticks on the UI thread inside Application.Run.
            var t = new Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                // Closes any other open form, such as message boxes, that would block the loop.
                foreach (Form m in Application.OpenForms.Cast<Form>().Where(m => m != f).ToList()) m.Close();
                // Tag marks the first tick: click once, then on later ticks only check done.
                if (t.Tag == null) { t.Tag = 1; ((Button)f.Controls.Find(button, true)[0]).PerformClick(); }
                else if (done()) f.Close();
            };
            // Starting on Shown ensures the button exists before the first click.
            f.Shown += (s, e) => t.Start();
            Application.Run(f);
            t.Dispose();
        }
        public static IEnumerable<string> Texts(Control c) { return new[] { c.Text }.Concat(c.Controls.Cast<Control>().SelectMany(Texts)); }

        public void Dispose()
        {
            // Scans /proc for processes whose cmdline contains R, i.e. ones started with /root=R
            // or from inside R; processes that vanish or cannot be read are skipped.
            if (Directory.Exists("/proc"))
                foreach (string d in Directory.GetDirectories("/proc"))
                    try
                    {
                        int pid;
                        if (int.TryParse(Path.GetFileName(d), out pid) && File.ReadAllText(d + "/cmdline").Contains(R))
                            using (var p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(5000); }
                    }
                    catch { }
            try { Directory.Delete(R, true); } catch { }
            // false: a key already gone is not an error.
            foreach (string k in newKeys) Registry.CurrentUser.DeleteSubKeyTree(k, false);
            if (oldEntry != null)
                using (var x = Registry.CurrentUser.CreateSubKey(UninstKey)) foreach (var kv in oldEntry) x.SetValue(kv.Key, kv.Value);
            // Puts the Run value back, or deletes it if there was none before.
            using (var x = Registry.CurrentUser.OpenSubKey(RunKey, true))
                if (x != null) { if (oldRun == null) x.DeleteValue("TorrelorRemote", false); else x.SetValue("TorrelorRemote", oldRun); }
        }
    }
}
