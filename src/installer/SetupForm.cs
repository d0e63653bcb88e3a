/*
 * Shows the install window for a fresh install or an update and, when the main button is pressed,
 * runs Inst.Install on a background thread. Progress text comes back to the UI thread through Ui,
 * and the busy flag blocks closing while the work runs. On success the window closes itself after
 * a short delay, or right after a message when Launch reports "other". On failure it shows the
 * error in red and re-enables the controls for a retry. Result passes the outcome to Program as
 * the exit code.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace FendaDex {
    /// 安装窗：一句大白话 + 放哪 + 选项 + 一个按钮。不问"所有用户/当前用户"。
    internal sealed class SetupForm : BaseForm {
        public int Result;
        readonly CheckBox desk;
        readonly Button ok, cancel;
        bool busy;

        public SetupForm(string installed) : base(
            Localization.Translate("setupTitle"), string.Format(Localization.Translate("sub"), BuildInfo.Version)) {
            Para(Localization.Translate("intro"), null, false, 2);
            Para(Localization.Translate("where"), null, true, 12);
            Para(Inst.Dir, Color.FromArgb(60, 70, 90), false, 2);
            Para(Localization.Translate("noAdmin"), Color.FromArgb(110, 118, 130), false, 4);   // 辅助说明，颜色淡一点
            // A null installed gives the fresh-install texts. "?" gives the upgradeOld line, and
            // any other value is formatted into the upgrade line; in both cases the button reads
            // update.
            if (installed != null)
                Para(installed == "?" ? Localization.Translate("upgradeOld") : string.Format(Localization.Translate("upgrade"), installed),
                     Color.FromArgb(176, 96, 0), false, 10);

            desk = new CheckBox {
                Name = "desktop", Text = Localization.Translate("desktop"), AutoSize = true, Checked = true,
                Margin = new Padding(4, 12, 4, 0),
            };
            Body.Controls.Add(desk);

            ok = Btn(installed != null ? Localization.Translate("update") : Localization.Translate("install"), true, "ok");
            cancel = Btn(Localization.Translate("cancel"), false, "cancel");
            AcceptButton = ok;
            CancelButton = cancel;
            ok.Click += (_, __) => Go();
            cancel.Click += (_, __) => Close();
            FormClosing += (s, e) => { if (busy) e.Cancel = true; };
            EndInit();
        }

        void Go() {
            busy = true;
            // Disabling every control, the checkbox included, stops a second click from starting a
            // second install thread.
            ok.Enabled = cancel.Enabled = desk.Enabled = false;
            Busy(true);
            Status.ForeColor = Color.FromArgb(70, 80, 95);
            // The checkbox is read here, on the UI thread, because the worker thread must not
            // touch controls.
            bool d = desk.Checked;
            var th = new Thread(() => {
                bool done = Inst.Install(d, s => Ui(() => { Status.Text = s; }));
                bool other = false, launched = false;
                if (done && !Opt.Has("nolaunch")) {
                    Ui(() => { Status.Text = Localization.Translate("done"); });   // 已装好，马上就开，别让人干等
                    launched = Inst.Launch(out other);
                }
                Ui(() => {
                    busy = false;
                    Busy(false);
                    if (!done) {
                        Status.ForeColor = Color.FromArgb(200, 30, 30);
                        Status.Text = string.Format(Localization.Translate("fail"), Inst.LastError);
                        // The button now reads retry; clicking it runs Go again with the
                        // checkbox's current value.
                        ok.Text = Localization.Translate("retry"); ok.Enabled = cancel.Enabled = desk.Enabled = true;
                        Result = 1;
                        return;
                    }
                    Result = 0;
                    if (other) {
                        MessageBox.Show(this, Localization.Translate("otherRunning"), Localization.Translate("app"),
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Close();
                        return;
                    }
                    if (!launched) Status.Text = Localization.Translate("doneNoLaunch");
                    // The delay is 1.2 s after a launch and 2.5 s otherwise, leaving time to read
                    // the doneNoLaunch text.
                    var tm = new System.Windows.Forms.Timer { Interval = launched ? 1200 : 2500 };
                    tm.Tick += (_, __) => { tm.Stop(); Close(); };
                    tm.Start();
                });
            }) { IsBackground = true };
            th.Start();
        }
    }
}
