/*
 * Shows the uninstall prompt with keep, purge and cancel buttons, and runs Inst.Uninstall for dir
 * on a background thread, passing true only for purge. While it runs, every button is disabled and
 * closing is blocked. Success shows a message box and closes the window; failure shows the error
 * in red and re-enables the buttons.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace FendaDex {
    /// 卸载窗：保留/清掉 二选一。
    internal sealed class UninstForm : BaseForm {
        public int Result;               // 0=卸了 1=失败
        readonly Button keep, purge, cancel;
        bool busy;
        readonly string dir;

        public UninstForm(string dir, string ver) : base(
            Localization.Translate("uninstTitle"), string.Format(Localization.Translate("sub"), ver ?? BuildInfo.Version)) {
            this.dir = dir;
            Para(Localization.Translate("uninstAsk"), null, false, 2);

            keep = Btn(Localization.Translate("keep"), true, "keep");
            purge = Btn(Localization.Translate("purge"), false, "purge");
            cancel = Btn(Localization.Translate("cancel"), false, "cancel");
            // Enter chooses keep, the non-purging option.
            AcceptButton = keep;
            CancelButton = cancel;

            keep.Click += (_, __) => Go(false);
            purge.Click += (_, __) => Go(true);
            cancel.Click += (_, __) => Close();
            FormClosing += (s, e) => { if (busy) e.Cancel = true; };
            EndInit();
        }

        void Go(bool p) {
            busy = true;
            keep.Enabled = purge.Enabled = cancel.Enabled = false;
            Busy(true);
            Status.Text = Localization.Translate("uninstalling");
            var th = new Thread(() => {
                // No progress callback is passed, so the fixed uninstalling text stays until the
                // result arrives.
                bool done = Inst.Uninstall(dir, p);
                Ui(() => {
                    busy = false;
                    Busy(false);
                    if (!done) {
                        Status.ForeColor = Color.FromArgb(200, 30, 30);
                        Status.Text = string.Format(Localization.Translate("uninstFail"), Inst.LastError);
                        // Re-enabling all three buttons lets the user retry with either choice or
                        // cancel.
                        keep.Enabled = purge.Enabled = cancel.Enabled = true;
                        Result = 1;
                        return;
                    }
                    Result = 0;
                    MessageBox.Show(this, Localization.Translate("uninstDone"), Localization.Translate("app"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                });
            }) { IsBackground = true };
            th.Start();
        }
    }
}
