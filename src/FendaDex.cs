/*
 * Everything runs off command-line options, parsed once into a shared dictionary: the log path,
 * the UI language and a /root= switch that moves the install folder, desktop, Start menu folder
 * and uninstall registration to a test location. Install extracts the embedded payload resources
 * into a per-user folder. Before that, it closes only the processes running that exact exe. Each
 * file is staged as *.hsrnew, and the host exe's SHA-256 is checked before and after it is swapped
 * in; then the shortcuts are rebuilt, install.ini is written and an uninstall entry is registered
 * under HKCU. Uninstall reads that ini back, closes the host, removes shortcuts and matching
 * registry entries, and then deletes either the whole folder or only the program files. Opt.Parse
 * must run before Localization.Init and the first Log.Write, or their options are not seen.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FendaDex
{
    internal static class Opt
    {
        /// <summary>
        /// Keys compare case-insensitively, so /S and /s are the same switch; a repeated switch
        /// overwrites the earlier value.
        /// </summary>
        static readonly Dictionary<string, string> M = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static void Parse(string[] args)
        {
            foreach (string arg in args)
            {
                // Only arguments that start with / or - and have at least one more character
                // count; "foo" or a lone "/" is ignored.
                if (arg.Length < 2 || (arg[0] != '/' && arg[0] != '-')) continue;
                // All leading slashes and dashes are removed, so --lang=es, -lang=es and /lang=es
                // all give the key "lang".
                string s = arg.TrimStart('/', '-');
                int i = s.IndexOf('=');
                // A switch without '=' stores an empty value, which Has sees but Get reports as
                // null; /lang="zh" stores zh with the quotes trimmed.
                if (i < 0) M[s] = "";
                else M[s.Substring(0, i)] = s.Substring(i + 1).Trim('"');
            }
        }
        public static bool Has(string k) { return M.ContainsKey(k); }
        /// <summary>
        /// An empty value counts as absent, so "/log=" falls back to the default log path.
        /// </summary>
        public static string Get(string k) { string v; return M.TryGetValue(k, out v) && v.Length > 0 ? v : null; }
        public static bool Silent { get { return Has("S") || Has("silent"); } }
    }

    internal static class Log
    {
        /// <summary>
        /// Resolved on the first Write unless a caller assigns it beforehand.
        /// </summary>
        public static string FilePath;
        static readonly object lk = new object();
        public static void Write(string s)
        {
            try
            {
                // Resolved lazily so the /log= option applies as long as Opt.Parse ran before the
                // first Write; once set, the path is kept for the life of the process.
                if (FilePath == null) FilePath = Opt.Get("log") ?? Path.Combine(Path.GetTempPath(), "NordeDex.log");
                // The millisecond timestamp and process id let lines from separate installer and
                // uninstaller runs in one file be told apart; the lock only orders writers inside
                // this process, and any failure is swallowed so logging cannot abort an install.
                lock (lk) File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  [" + Process.GetCurrentProcess().Id + "] " + s + "\r\n", Encoding.UTF8);
            }
            catch { }
        }
    }

    internal static class Localization
    {
        /// <summary>
        /// Holds "zh", "es" or "en"; Translate and UiFont branch on it.
        /// </summary>
        public static string Lang = "en";
        public static void Init()
        {
            string o = Opt.Get("lang");
            // A valid /lang wins outright; any other value falls through to the Windows UI
            // culture.
            if (o == "zh" || o == "es" || o == "en") { Lang = o; return; }
            string c = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            // Example: a Catalan (ca) or Galician (gl) UI gets Spanish, a German UI gets English.
            Lang = c == "zh" ? "zh" : (c == "es" || c == "ca" || c == "eu" || c == "gl") ? "es" : "en";
        }
        /// <summary>
        /// Each array is in the fixed order zh, es, en, which Translate indexes by, so new entries
        /// must keep that order; texts with {0} are filled by string.Format at the call site.
        /// </summary>
        static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]> {
            { "app", new[] { "华速远程", "torrelor-remote", "torrelor-remote" } },
            { "setupTitle", new[] { "安装华速远程", "Instalar torrelor-remote", "Install torrelor-remote" } },
            { "sub", new[] { "版本 {0} · Windows 10 / 11", "Versión {0} · Windows 10 / 11", "Version {0} · Windows 10 / 11" } },
            { "intro", new[] { "装上华速远程，就能用手机、平板或另一台电脑的浏览器远程看和操作这台电脑。每次连接都要在这台电脑上点「允许」。", "Con torrelor-remote podrás ver y manejar este ordenador desde el navegador de un móvil, una tableta u otro ordenador. Cada conexión hay que «Permitirla» en este equipo.", "With torrelor-remote you can view and control this PC from the browser of a phone, tablet or another computer. Every connection must be allowed on this PC." } },
            { "where", new[] { "安装到", "Se instala en", "Install folder" } },
            { "noAdmin", new[] { "只装给当前 Windows 用户，不需要管理员权限。", "Solo para el usuario actual de Windows; no hacen falta permisos de administrador.", "For the current Windows user only; no administrator rights needed." } },
            { "upgrade", new[] { "这台电脑已经装了版本 {0}。点「更新」会先关掉正在运行的华速远程再换新版，设置和设备号都保留。", "Ya está instalada la versión {0}. Al pulsar «Actualizar» se cerrará torrelor-remote si está abierto y se instalará la nueva; se conservan los ajustes y el ID del equipo.", "Version {0} is already installed. “Update” closes torrelor-remote if it is running and installs the new one; settings and device ID are kept." } },
            { "upgradeOld", new[] { "这台电脑已经装过华速远程。点「更新」会先关掉正在运行的华速远程再换新版，设置和设备号都保留。", "torrelor-remote ya está instalado. Al pulsar «Actualizar» se cerrará si está abierto y se instalará la nueva versión; se conservan los ajustes y el ID del equipo.", "torrelor-remote is already installed. “Update” closes it if it is running and installs the new version; settings and device ID are kept." } },
            { "desktop", new[] { "在桌面放一个快捷方式", "Crear un acceso directo en el escritorio", "Create a desktop shortcut" } },
            { "install", new[] { "安装", "Instalar", "Install" } }, { "update", new[] { "更新", "Actualizar", "Update" } },
            { "retry", new[] { "再试一次", "Reintentar", "Try again" } },
            { "cancel", new[] { "取消", "Cancelar", "Cancel" } }, { "close", new[] { "关闭", "Cerrar", "Close" } },
            { "closing", new[] { "正在关闭正在运行的华速远程…", "Cerrando torrelor-remote…", "Closing torrelor-remote…" } },
            { "copying", new[] { "正在安装…", "Instalando…", "Installing…" } },
            { "done", new[] { "装好了，正在打开华速远程…", "Instalado. Abriendo torrelor-remote…", "Installed. Opening torrelor-remote…" } },
            { "doneNoLaunch", new[] { "装好了。", "Instalado.", "Installed." } },
            { "fail", new[] { "没装成：{0}", "No se pudo instalar: {0}", "Installation failed: {0}" } },
            { "locked", new[] { "文件被占用（{0}），请关掉华速远程后再试。", "El archivo está en uso ({0}); cierra torrelor-remote y vuelve a intentarlo.", "The file is in use ({0}); close torrelor-remote and try again." } },
            { "cantClose", new[] { "关不掉正在运行的华速远程，请在右下角托盘里退出它后再试。", "No se pudo cerrar torrelor-remote; ciérralo desde el icono junto al reloj y vuelve a intentarlo.", "Could not close torrelor-remote; exit it from the tray icon and try again." } },
            { "badFile", new[] { "安装程序里的文件不完整，请重新下载。", "El instalador está dañado; vuelve a descargarlo.", "The installer is damaged; please download it again." } },
            { "otherRunning", new[] { "华速远程装好了。不过这台电脑上已经有一个华速远程在运行（可能是华速收银的「远程协助」，或以前解压出来的那个），所以新装的没打开。关掉那个以后，从桌面或开始菜单的「华速远程」打开。", "torrelor-remote está instalado, pero ya hay otro torrelor-remote abierto en este equipo (quizá la «Asistencia remota» de TORRELOR POS o una copia descomprimida antes), así que no se ha abierto el nuevo. Ciérralo y abre «torrelor-remote» desde el escritorio o el menú Inicio.", "torrelor-remote is installed, but another torrelor-remote is already running on this PC (maybe TORRELOR POS “Remote assistance” or an older unzipped copy), so the new one was not opened. Close it, then open “torrelor-remote” from the desktop or Start menu." } },
            { "busySetup", new[] { "安装程序已经在运行。", "El instalador ya está abierto.", "The installer is already running." } },
            { "uninstTitle", new[] { "卸载华速远程", "Desinstalar torrelor-remote", "Uninstall torrelor-remote" } },
            { "uninstAsk", new[] { "要保留这台电脑的华速远程设置吗？\n\n保留：设备号、固定密码、已信任的设备和连接记录都留着，以后重新安装还是同一个设备号。\n全部删除：这些都删掉。\n\n收到的文件（下载 › 华速远程）两种都不删。", "¿Quieres conservar los ajustes de torrelor-remote en este equipo?\n\nConservar: se guardan el ID del equipo, la contraseña fija, los dispositivos de confianza y el historial; si lo vuelves a instalar tendrá el mismo ID.\nBorrar todo: se elimina todo eso.\n\nLos archivos recibidos (Descargas › torrelor-remote) no se borran en ningún caso.", "Keep the torrelor-remote settings on this PC?\n\nKeep: the device ID, fixed password, trusted devices and history stay; reinstalling keeps the same device ID.\nRemove everything: all of that is deleted.\n\nReceived files (Downloads › torrelor-remote) are never deleted." } },
            { "keep", new[] { "保留设置，卸载", "Conservar ajustes", "Keep settings" } },
            { "purge", new[] { "全部删除", "Borrar todo", "Remove everything" } },
            { "uninstalling", new[] { "正在卸载…", "Desinstalando…", "Uninstalling…" } },
            { "uninstDone", new[] { "华速远程已经卸载。", "torrelor-remote se ha desinstalado.", "torrelor-remote has been uninstalled." } },
            { "uninstFail", new[] { "卸载没完成：{0}", "No se pudo desinstalar: {0}", "Uninstall failed: {0}" } },
            { "notInstalled", new[] { "没找到装好的华速远程。", "No se ha encontrado torrelor-remote instalado.", "torrelor-remote is not installed." } }
        };
        /// <summary>
        /// An unknown key returns the key itself, so a missing entry shows as raw text instead of
        /// throwing.
        /// </summary>
        public static string Translate(string k) { string[] v; return Texts.TryGetValue(k, out v) ? v[Lang == "zh" ? 0 : (Lang == "es" ? 1 : 2)] : k; }
        /// <summary>
        /// Each call returns a new Font that the caller is responsible for disposing.
        /// </summary>
        public static Font UiFont(float size, FontStyle st) { return new Font(Lang == "zh" ? "Microsoft YaHei UI" : "Segoe UI", size, st); }
    }

    internal static class Inst
    {
        /// <summary>
        /// Each name is read from the resource "p." + name; install.ini is not among them because
        /// Install writes it itself.
        /// </summary>
        public static readonly string[] Payload = { HostExe, "server.txt", "suofi.txt", IconFile, UninstExe };
        /// <summary>
        /// The files removed when settings are kept: the payload plus install.ini, so anything else
        /// in the folder survives.
        /// </summary>
        public static readonly string[] ProgramFiles = { HostExe, "server.txt", "suofi.txt", IconFile, UninstExe, IniFile };
        public const string HostExe = "TorrelorRemoteHost.exe";
        public const string UninstExe = "TorrelorRemoteUninstall.exe";
        public const string IconFile = "TorrelorRemote.ico";
        public const string IniFile = "install.ini";
        const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Holds a user-facing message after a failed Install or Uninstall and is cleared when
        /// either starts; being static, it is shared by every caller.
        /// </summary>
        public static string LastError;

        /// <summary>
        /// null unless /root= has a non-empty value; every path property below switches on it.
        /// </summary>
        public static string Root { get { return Opt.Get("root"); } }
        public static string Dir
        {
            get
            {
                string r = Root;
                // Example: /root=C:\t gives C:\t\LocalAppData\TorrelorRemote; a relative root is
                // resolved against the current directory.
                return r == null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorrelorRemote") : Path.Combine(Path.GetFullPath(r), "LocalAppData", "TorrelorRemote");
            }
        }
        public static string DesktopDir
        {
            get { return Root == null ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : Path.Combine(Path.GetFullPath(Root), "Desktop"); }
        }
        public static string ProgramsDir
        {
            get { return Root == null ? Environment.GetFolderPath(Environment.SpecialFolder.Programs) : Path.Combine(Path.GetFullPath(Root), "Programs"); }
        }
        // 测试用 /root= 时「应用和功能」里的登记换个名字，不去动本机正式装的那份。
        public static string RegName { get { return Root == null ? "TorrelorRemote" : "TorrelorRemote-Test"; } }

        /// <summary>
        /// Returns null when the file is missing or unreadable, otherwise a case-insensitive map;
        /// InstalledVersion and Install treat null as having no record from this installer.
        /// </summary>
        public static Dictionary<string, string> ReadIni(string dir)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string p = Path.Combine(dir, IniFile);
                if (!File.Exists(p)) return null;
                foreach (string ln in File.ReadAllLines(p, Encoding.UTF8))
                {
                    int i = ln.IndexOf('=');
                    // Lines with no '=' or with '=' first are skipped, which drops the '#' header;
                    // keys and values are trimmed, and a later duplicate key wins.
                    if (i > 0) d[ln.Substring(0, i).Trim()] = ln.Substring(i + 1).Trim();
                }
            }
            catch { return null; }
            return d;
        }
        static void WriteIni(string dir, Dictionary<string, string> d)
        {
            // The header line has no '=', so ReadIni ignores it.
            var sb = new StringBuilder("# torrelor-remote install info (written by NordeDex)\r\n");
            foreach (var kv in d) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
            string p = Path.Combine(dir, IniFile);
            // The whole content goes to a sibling temp file first, so the live ini is only deleted
            // once the replacement is complete; it is written as UTF-8 without BOM.
            File.WriteAllText(p + ".hsrnew", sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(p)) File.Delete(p);
            File.Move(p + ".hsrnew", p);
        }

        // 这台电脑现在装的是哪个版本（null = 没装过）
        public static string InstalledVersion()
        {
            var d = ReadIni(Dir);
            string v;
            // A non-empty version entry is returned as is.
            if (d != null && d.TryGetValue("version", out v) && v.Length > 0) return v;
            // "?" means the host exe is present but the ini gives no version, so callers can show
            // the version-less upgrade text.
            if (File.Exists(Path.Combine(Dir, HostExe))) return "?";
            return null;
        }

        public static Stream Res(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }
        /// <summary>
        /// Probes only for the host exe resource and disposes the stream at once.
        /// </summary>
        public static bool HasPayload { get { using (Stream s = Res("p." + HostExe)) return s != null; } }

        public static Icon AppIcon(int size)
        {
            // Any failure, including a missing resource, yields null, so callers must handle a
            // null icon.
            try { using (Stream s = Res("app.ico")) { return s == null ? null : new Icon(s, size, size); } }
            catch { return null; }
        }

        // ---------- 进程 ----------
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder sb, ref int size);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        public static string ProcPath(int pid)
        {
            // Limited-query access is enough to read the image path; null is returned when the
            // process cannot be opened, e.g. it has exited or runs at a higher privilege.
            IntPtr h = OpenProcess(0x1000 /*QUERY_LIMITED*/, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                // n goes in as the buffer size and comes back as the number of characters written,
                // which ToString then uses.
                int n = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString(0, n) : null;
            }
            finally { CloseHandle(h); }
        }
        static bool SamePath(string a, string b)
        {
            // Full paths are compared case-insensitively, ignoring a trailing backslash; any path
            // error counts as different, so callers leave the item alone.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // 只关「跑的就是 exePath 那份 exe」的进程。进程名本身不能信（别人的 exe 也能叫这个名），
        // 所以对上名字后再比完整路径；exe 路径拿不到的进程一律不碰。返回关掉的个数，-1 = 有进程关不掉（文件会被占用）
        public static int KillExact(string exePath)
        {
            int killed = 0;
            bool stuck = false;
            // Candidates are found by file name only; the full-path check inside the loop decides
            // what is closed.
            string name = Path.GetFileNameWithoutExtension(exePath);
            foreach (Process p in Process.GetProcessesByName(name))
            {
                try
                {
                    string path = ProcPath(p.Id);
                    if (path == null) { Log.Write("跳过 PID " + p.Id + "（拿不到路径，不是我们能关的）"); continue; }
                    if (!SamePath(path, exePath)) { Log.Write("不碰 PID " + p.Id + "：" + path); continue; }
                    Log.Write("关 PID " + p.Id + "：" + path + "（启动于 " + SafeStart(p) + "）");
                    // Process.Kill terminates at once, without letting the host shut down on its
                    // own.
                    p.Kill();
                    // Waits up to 10 s per process; a timeout or any exception marks the run as
                    // stuck.
                    if (!p.WaitForExit(10000)) { Log.Write("PID " + p.Id + " 10 秒没退"); stuck = true; }
                    else killed++;
                }
                catch (Exception e) { Log.Write("关 PID " + p.Id + " 出错：" + e.Message); stuck = true; }
                finally { p.Dispose(); }
            }
            // Example: two matching processes where one exits and one times out give -1, not 1, so
            // callers stop before touching files.
            return stuck ? -1 : killed;
        }
        /// <summary>
        /// StartTime can throw for exited or inaccessible processes; the value is only used in the
        /// log.
        /// </summary>
        static string SafeStart(Process p) { try { return p.StartTime.ToString("yyyy-MM-dd HH:mm:ss"); } catch { return "?"; } }

        // ---------- 文件 ----------
        static string Sha256(string path)
        {
            using (var s = File.OpenRead(path))
            using (var h = SHA256.Create())
            {
                byte[] x = h.ComputeHash(s);
                var sb = new StringBuilder();
                // Produces 64 lowercase hex characters, so the expected hash in BuildInfo.HostSha
                // must be lowercase to match.
                foreach (byte b in x) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
        static void ReplaceFile(string tmp, string target)
        {
            Exception last = null;
            // Up to 30 attempts 500 ms apart, about 15 s, to ride out a file briefly held open
            // after its process was closed.
            for (int i = 0; i < 30; i++)
            {
                // The target is deleted first because File.Move does not overwrite; if the delete
                // succeeds and the move fails, the target stays absent until a later attempt
                // succeeds.
                try { if (File.Exists(target)) File.Delete(target); File.Move(tmp, target); return; }
                catch (Exception e) { last = e; System.Threading.Thread.Sleep(500); }
            }
            // Once every attempt fails, the localized "locked" message names the file, and the
            // last error is kept as the inner exception.
            throw new IOException(string.Format(Localization.Translate("locked"), Path.GetFileName(target)), last);
        }

        // ---------- 安装 ----------
        public static bool Install(bool desktop, Action<string> status)
        {
            string dir = Dir;
            LastError = null;
            try
            {
                // InstalledVersion is read before anything changes, so the log records the prior
                // state.
                Log.Write("安装 " + BuildInfo.Version + " 到 " + dir + "（已装：" + (InstalledVersion() ?? "无") + "，语言 " + Localization.Lang + "）");
                Directory.CreateDirectory(dir);
                // The previous ini is read before it is overwritten; its recorded shortcut paths
                // are deleted further down.
                var old = ReadIni(dir);

                status(Localization.Translate("closing"));
                // Only processes running the exe in this folder are closed; a same-named host
                // elsewhere keeps running, and Launch detects it later.
                int k = KillExact(Path.Combine(dir, HostExe));
                // At this point only the directory may have been created, so the existing install
                // is untouched.
                if (k < 0) { LastError = Localization.Translate("cantClose"); Log.Write("失败：" + LastError); return false; }

                // 先把文件写进 *.hsrnew，exe 校验过 sha256 之后才换掉旧文件。
                status(Localization.Translate("copying"));
                // Sums the staged file sizes; it is later reported in KB as EstimatedSize.
                long total = 0;
                foreach (string f in Payload)
                {
                    string target = Path.Combine(dir, f), tmp = target + ".hsrnew";
                    using (Stream s = Res("p." + f))
                    {
                        // A missing resource aborts the install, but files already swapped earlier
                        // in the loop stay replaced.
                        if (s == null) throw new InvalidOperationException(Localization.Translate("badFile"));
                        using (var w = File.Create(tmp)) s.CopyTo(w);
                    }
                    // Only the host exe is hash-checked; on a mismatch the staged copy is deleted
                    // before it can replace the old exe.
                    if (f == HostExe && Sha256(tmp) != BuildInfo.HostSha) { File.Delete(tmp); throw new InvalidOperationException(Localization.Translate("badFile")); }
                    total += new FileInfo(tmp).Length;
                    ReplaceFile(tmp, target);
                    Log.Write("写好 " + f + "（" + new FileInfo(target).Length + " 字节）");
                }
                string exe = Path.Combine(dir, HostExe);
                // 新文件换进去之后再验一遍 exe，确认写进去的就是安装包里的那份（第一次校验在覆盖之前）
                if (Sha256(exe) != BuildInfo.HostSha) throw new InvalidOperationException(Localization.Translate("badFile"));

                // 旧快捷方式里记的路径先删掉，下面按这次的语言和位置重建
                if (old != null)
                    foreach (string key in new[] { "desktopLnk", "startLnk" })
                    {
                        string v;
                        // These paths come from the previous ini; delete errors are ignored
                        // because CleanOldLnks below and the re-created links handle what remains.
                        if (old.TryGetValue(key, out v) && v.Length > 0 && File.Exists(v)) { try { File.Delete(v); } catch { } }
                    }
                // Catches links under any known name that still point at this exe, including ones
                // never recorded in an ini.
                CleanOldLnks(exe);

                // The link name follows the current language, so a language change produces a
                // differently named link; that is why old links are removed first.
                string lnkName = Localization.Translate("app") + ".lnk";
                string ico = Path.Combine(dir, IconFile);
                Directory.CreateDirectory(ProgramsDir);
                string lnk = Path.Combine(ProgramsDir, lnkName);
                Shortcut.Create(lnk, exe, dir, ico, Localization.Translate("app"));
                // Stays empty when no desktop link is made, and Uninstall's length check then
                // skips it.
                string lnk2 = "";
                if (desktop)
                {
                    Directory.CreateDirectory(DesktopDir);
                    lnk2 = Path.Combine(DesktopDir, lnkName);
                    Shortcut.Create(lnk2, exe, dir, ico, Localization.Translate("app"));
                }

                var ini = new Dictionary<string, string>();
                ini["version"] = BuildInfo.Version;
                ini["hostSha256"] = BuildInfo.HostSha;
                ini["lang"] = Localization.Lang;
                ini["installedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                ini["dir"] = dir;
                ini["startLnk"] = lnk;
                ini["desktopLnk"] = lnk2;
                // Recorded so Uninstall deletes the same registration, whether test or normal.
                ini["regName"] = RegName;
                ini["test"] = Root != null ? "1" : "0";
                // Written only after the files and links succeed; if an earlier step throws, the
                // previous ini remains.
                WriteIni(dir, ini);

                // HKCU is used so a per-user install needs no administrator rights.
                using (RegistryKey r = Registry.CurrentUser.CreateSubKey(UninstKey + RegName))
                {
                    string un = Path.Combine(dir, UninstExe);
                    r.SetValue("DisplayName", Localization.Translate("app") + (Root != null ? " (test)" : ""));
                    r.SetValue("DisplayVersion", BuildInfo.Version);
                    r.SetValue("Publisher", "TORRELOR");
                    r.SetValue("DisplayIcon", ico);
                    r.SetValue("InstallLocation", dir);
                    r.SetValue("UninstallString", "\"" + un + "\"");
                    // The quiet form passes /S (the Silent switch) and /keep to the uninstaller.
                    r.SetValue("QuietUninstallString", "\"" + un + "\" /S /keep");
                    r.SetValue("URLInfoAbout", "https://remote-help.example/escritorio-remoto.html");
                    r.SetValue("HelpLink", "https://remote-help.example/escritorio-remoto.html");
                    r.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    // Bytes to KB by integer division, e.g. 5,242,880 bytes gives 5120.
                    r.SetValue("EstimatedSize", (int)(total / 1024), RegistryValueKind.DWord);
                    // NoModify and NoRepair stop the Apps list from offering modify or repair
                    // actions.
                    r.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    r.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }

                Log.Write("装好：" + exe + " sha256 " + BuildInfo.HostSha + "，快捷方式 " + lnk + (desktop ? " / " + lnk2 : "（不建桌面）"));
                return true;
            }
            catch (Exception e)
            {
                // Exception messages become LastError directly, which is why badFile and locked
                // are thrown with translated text.
                LastError = e.Message;
                Log.Write("失败：" + e);
                return false;
            }
        }

        // 装好后打开华速远程。Install 刚把跑这份 exe 的都关了，这会儿还有同名进程在跑，就是另一份
        // （华速收银的「远程协助」或以前解压出来的）：不再开新的，other = true
        public static bool Launch(out bool other)
        {
            // Install has already closed instances from this folder, so any same-named process
            // still running here comes from another location.
            Process[] ps = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(HostExe));
            other = ps.Length > 0;
            // Those processes are only released here, never closed.
            foreach (Process p in ps) { Log.Write("已有华速远程在运行 PID " + p.Id + "，新装的不打开"); p.Dispose(); }
            if (other) return false;
            string exe = Path.Combine(Dir, HostExe);
            try
            {
                // The exe is started directly, without the shell; the Process object is disposed
                // at once, so the host is not tracked afterwards.
                using (Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Dir, UseShellExecute = false })) { }
                Log.Write("打开 " + exe);
                return true;
            }
            catch (Exception e) { Log.Write("打开 " + exe + " 失败：" + e.Message); return false; }
        }

        // 各语言和以前的版本用过的快捷方式名
        static readonly string[] AllLnkNames = { "华速远程.lnk", "torrelor-remote.lnk", "TORRELOR Remoto.lnk", "TORRELOR Remote.lnk" };

        // 把还指向这份 exe 的旧快捷方式删掉，不碰指向别处的
        // （桌面或开始菜单里可能另有一份同名的华速远程快捷方式）
        public static void CleanOldLnks(string exe)
        {
            // Covers both the desktop and the Start menu folder, following /root when set.
            foreach (string dirLnk in new[] { DesktopDir, ProgramsDir })
                foreach (string name in AllLnkNames)
                {
                    string p = Path.Combine(dirLnk, name);
                    try
                    {
                        if (!File.Exists(p)) continue;
                        // A null target counts as pointing elsewhere, so the link is left in
                        // place.
                        string t = Shortcut.Target(p);
                        if (t != null && SamePath(t, exe)) { File.Delete(p); Log.Write("删旧快捷方式 " + p); }
                        else Log.Write("快捷方式 " + p + " 指向别处（" + t + "），不动");
                    }
                    catch (Exception e) { Log.Write("看快捷方式 " + p + " 出错：" + e.Message); }
                }
        }

        // ---------- 卸载 ----------
        public static bool Uninstall(string dir, bool purge)
        {
            LastError = null;
            try
            {
                // Normalizing lets the path and folder-name checks below work with any form of
                // input; "C:\x\TorrelorRemote\" becomes "C:\x\TorrelorRemote", whose file name is
                // the folder name.
                dir = Path.GetFullPath(dir).TrimEnd('\\');
                // Without an ini, the recorded-shortcut step is skipped and the registration name
                // falls back to the default.
                var ini = ReadIni(dir) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Log.Write("卸载 " + dir + (purge ? "（全部删除）" : "（保留设置）"));
                string exe = Path.Combine(dir, HostExe);
                int k = KillExact(exe);
                // Nothing has been removed yet when the host cannot be closed.
                if (k < 0) { LastError = Localization.Translate("cantClose"); return false; }

                // 先把破坏性的事做完（关进程、删快捷方式、删登记）。哪怕文件这会儿删不成（杀毒占着、目录里被
                // 手工加了东西），注册表项也已经没了，「应用和功能」里不会再出现一个点了没用的卸载项。
                foreach (string key in new[] { "desktopLnk", "startLnk" })
                {
                    string v; if (!ini.TryGetValue(key, out v) || v.Length == 0) continue;
                    try { if (File.Exists(v)) { File.Delete(v); Log.Write("删快捷方式 " + v); } }
                    catch (Exception e) { Log.Write("删快捷方式失败 " + v + "：" + e.Message); }
                }
                CleanOldLnks(exe);   // install.ini 里没记下的旧快捷方式
                // Falls back to the normal registration name when the ini records none.
                string regName; regName = ini.TryGetValue("regName", out regName) && regName.Length > 0 ? regName : "TorrelorRemote";
                try
                {
                    bool mine = false;
                    // The entry is deleted only if its InstallLocation matches this folder, so
                    // removing a test copy leaves the normal registration alone, and vice versa.
                    using (RegistryKey r = Registry.CurrentUser.OpenSubKey(UninstKey + regName))
                        if (r != null) { string loc = r.GetValue("InstallLocation") as string; mine = loc != null && SamePath(loc, dir); }
                    if (mine) { Registry.CurrentUser.DeleteSubKeyTree(UninstKey + regName, false); Log.Write("删「应用和功能」登记 " + regName); }
                }
                catch (Exception e) { Log.Write("删登记失败：" + e.Message); }
                try
                {
                    using (RegistryKey r = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    {
                        // The Run value is removed only when its command line contains this exe
                        // path, compared case-insensitively as a substring.
                        string v = r == null ? null : r.GetValue("TorrelorRemote") as string;
                        if (v != null && v.IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0) { r.DeleteValue("TorrelorRemote", false); Log.Write("删开机自动运行 " + v); }
                        else if (v != null) Log.Write("开机自动运行指向别处，不动：" + v);
                    }
                }
                catch (Exception e) { Log.Write("看开机自动运行出错：" + e.Message); }

                // 整个目录只在「全部删除」、目录名对得上、里面有本安装器写的 install.ini 时才删，
                // 否则只删程序文件，设置留着。
                bool ours = purge
                         && Path.GetFileName(dir).Equals("TorrelorRemote", StringComparison.OrdinalIgnoreCase)
                         && File.Exists(Path.Combine(dir, IniFile));
                // Example: purge on ...\TorrelorRemote with install.ini present removes the whole
                // folder; purge on a renamed folder only removes the program files.
                if (ours)
                {
                    Exception last = null;   // 目录里的文件可能一时被占用，删不动就重试
                    // Up to 20 tries half a second apart, stopping as soon as the folder is gone.
                    for (int i = 0; i < 20 && Directory.Exists(dir); i++)
                    {
                        try { Directory.Delete(dir, true); }
                        catch (Exception e) { last = e; System.Threading.Thread.Sleep(500); }
                    }
                    // Shortcuts and registry entries are already gone by now, so this failure
                    // leaves a partial uninstall reported through LastError.
                    if (Directory.Exists(dir)) throw new IOException(last != null ? last.Message : "delete");
                    Log.Write("整个目录删了 " + dir);
                }
                else
                {
                    foreach (string f in ProgramFiles)
                    {
                        string p = Path.Combine(dir, f);
                        // Same 20 × 500 ms retry for each file; a file that survives ends the
                        // uninstall with the locked message, and files later in the list are left
                        // in place.
                        for (int i = 0; i < 20 && File.Exists(p); i++)
                        {
                            try { File.Delete(p); } catch { System.Threading.Thread.Sleep(500); }
                        }
                        if (File.Exists(p)) throw new IOException(string.Format(Localization.Translate("locked"), f));
                    }
                    // Also clears staging files left by an interrupted install.
                    foreach (string x in Directory.GetFiles(dir, "*.hsrnew")) { try { File.Delete(x); } catch { } }
                    // The folder goes only when empty, so any other files kept in it leave it in
                    // place.
                    if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
                    Log.Write("程序文件删了，设置留在 " + dir);
                }
                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                Log.Write("卸载失败：" + e);
                return false;
            }
        }
    }
}
