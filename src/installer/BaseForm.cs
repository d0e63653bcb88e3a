/*
 * Builds the shared installer window: a fixed white dialog whose only child is a one-column
 * auto-sizing table with a 78-pixel blue header, a top-down Body panel and a left-to-right Buttons
 * row. Subclass constructors fill Body with Para and Buttons with Btn, then call EndInit, which
 * appends the hidden progress bar and the status label to the end of Body, resumes the layout
 * suspended in the constructor and sizes the client area to the table. After that, any status text
 * change or progress bar show/hide runs Fit again, so the window grows or shrinks with its
 * content. Worker threads reach the controls only through Ui.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FendaDex {
    /// 安装器窗口共同外壳：
    /// 白底 + 一条蓝顶栏（图标/标题/副标题）+ 正文 + 下面是按钮。
    /// 整个窗口**进度条/正文**区域只放当前这一步的内容，不铺框框、不铺背景。
    ///
    /// 自适应高度：所有内容放进一个自动尺寸的表格（顶栏+正文+按钮），
    /// 窗口尺寸取它的首选尺寸。
    internal class BaseForm : Form {
        /// <summary>
        /// Fills the header background and the flat face of primary buttons.
        /// </summary>
        public static readonly Color Blue = Color.FromArgb(22, 93, 255);
        /// <summary>
        /// Design width at 96 DPI of the header, and the minimum width of Body and Buttons: a
        /// 480-wide label plus its 4+4 margins plus Body's 16+16 padding gives exactly 520.
        /// </summary>
        public const int ContentWidth = 520;

        protected readonly FlowLayoutPanel Body;
        protected readonly FlowLayoutPanel Buttons;
        protected readonly Label Status;
        protected readonly ProgressBar Bar;
        readonly TableLayoutPanel table;

        /// <summary>
        /// The SuspendLayout here is undone only by the ResumeLayout in EndInit, so every subclass
        /// constructor must end by calling EndInit.
        /// </summary>
        protected BaseForm(string title, string sub) {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = Localization.UiFont(9.75f, FontStyle.Regular);

            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ShowIcon = true;
            // The icon is replaced only when Inst.AppIcon returns one; otherwise the form keeps
            // its default icon.
            var ic = Inst.AppIcon(32);
            if (ic != null) Icon = ic;

            table = new TableLayoutPanel {
                ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty, Padding = Padding.Empty, Location = Point.Empty,
            };

            // ---- 蓝顶栏 ----
            var head = new Panel { BackColor = Blue, Size = new Size(ContentWidth, 78), Margin = Padding.Empty };
            Image logo = null;
            try {
                // Copying into a new Bitmap detaches the image from the resource stream, which
                // GDI+ otherwise needs open for as long as the image lives. If loading fails, the
                // header is simply drawn without a logo.
                using (var s = Inst.Res("head.png"))
                    if (s != null) logo = new Bitmap(Image.FromStream(s));
            } catch { }
            if (logo != null)
                head.Controls.Add(new PictureBox {
                    Image = logo, SizeMode = PictureBoxSizeMode.Zoom,
                    Size = new Size(46, 46), Location = new Point(20, 16), BackColor = Color.Transparent,
                });
            // Title and subtitle sit at x=76/78, to the right of the 46-pixel logo slot, whether
            // or not a logo was loaded.
            head.Controls.Add(new Label {
                Text = title, ForeColor = Color.White,
                Font = Localization.UiFont(14, FontStyle.Bold), AutoSize = true,
                Location = new Point(76, 14), BackColor = Color.Transparent,
            });
            head.Controls.Add(new Label {
                Text = sub, ForeColor = Color.FromArgb(225, 235, 255), AutoSize = true,
                Location = new Point(78, 46), BackColor = Color.Transparent,
            });

            // ---- 正文：只放"现在这一步"的东西 ----
            Body = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(16, 14, 16, 4), Margin = Padding.Empty,
                MinimumSize = new Size(ContentWidth, 0),
            };
            // Stays hidden with animation speed 0 until Busy(true). EndInit adds it to Body.
            Bar = new ProgressBar {
                Size = new Size(480, 6), Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 0, Visible = false,
                Margin = new Padding(4, 10, 4, 2),
            };
            // A MaximumSize height of 0 means no height limit, so long status text wraps at 480
            // pixels and each added line makes the window taller.
            Status = new Label {
                AutoSize = true, MaximumSize = new Size(480, 0),
                ForeColor = Color.FromArgb(70, 80, 95),
                Margin = new Padding(4, 4, 4, 0), Text = "",
            };

            Buttons = new FlowLayoutPanel {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(18, 8, 18, 18), Margin = Padding.Empty,
                MinimumSize = new Size(ContentWidth, 0),
            };

            // 子类往 Body 里依次加全部控件之后调一次 EndInit()，
            // 它会把进度条/状态放到正文末尾、开始自适应高度。
            // 任何一行变了高度（出错信息、进度条出现）窗口就跟着长/缩
            Status.TextChanged += (_, __) => { if (IsHandleCreated) Fit(); };
            // Both handlers skip Fit while no handle exists, so changes made during construction
            // do not resize the window; EndInit and OnLoad size it instead.
            Bar.VisibleChanged += (_, __) => { if (IsHandleCreated) Fit(); };
            // Rows 0, 1 and 2 place the header above Body and Body above Buttons.
            table.Controls.Add(head, 0, 0);
            table.Controls.Add(Body, 0, 1);
            table.Controls.Add(Buttons, 0, 2);
            Controls.Add(table);
        }

        /// <summary>
        /// Appends a wrapped paragraph to Body below the earlier ones. top is its top margin in
        /// pixels; color and bold override the form defaults only when they are given.
        /// </summary>
        protected Label Para(string text, Color? color = null, bool bold = false, int top = 6) {
            var l = new Label { Text = text, AutoSize = true, MaximumSize = new Size(480, 0),
                Margin = new Padding(4, top, 4, 0) };
            if (color.HasValue) l.ForeColor = color.Value;
            if (bold) l.Font = Localization.UiFont(9.75f, FontStyle.Bold);
            Body.Controls.Add(l);
            return l;
        }
        /// <summary>
        /// Appends a button to the Buttons row in call order. Primary buttons are flat blue with
        /// bold white text and at least 120×34 pixels; the others keep the system style at no less
        /// than 96×34. GrowOnly lets a long translation widen a button.
        /// </summary>
        protected Button Btn(string text, bool primary, string name) {
            var b = new Button {
                Name = name, Text = text, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly, MinimumSize = new Size(primary ? 120 : 96, 34),
                Margin = new Padding(0, 0, 10, 0), Padding = new Padding(10, 0, 10, 0),
                UseVisualStyleBackColor = !primary,
            };
            if (primary) {
                b.BackColor = Blue; b.ForeColor = Color.White;
                b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
                b.Font = Localization.UiFont(9.75f, FontStyle.Bold);
            }
            Buttons.Controls.Add(b);
            return b;
        }

        /// 子类把自己那部分内容放完后调用：把进度条/状态放到末尾、开始自适应。
        protected void EndInit() {
            // Adding these here, after the subclass's own controls, keeps the progress bar and the
            // status line at the end of Body.
            Body.Controls.Add(Bar);
            Body.Controls.Add(Status);
            ResumeLayout(true);
            Fit();
        }

        /// 按内容重算窗口大小（窗口客户区直接等于表格的首选尺寸）
        protected void Fit() {
            // With Size.Empty the table reports its unconstrained size, the header width by the
            // three stacked rows. The client area is set to exactly that, and only when it
            // differs.
            var sz = table.GetPreferredSize(Size.Empty);
            if (ClientSize != sz) ClientSize = sz;
        }
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // OnLoad runs after the handle exists and DPI scaling has been applied.
            Fit();                                // 最终尺寸（此时 DPI、标题等都已就绪）
        }

        /// <summary>
        /// Changing Bar.Visible raises VisibleChanged, which re-fits the window. Speed 30 runs the
        /// marquee and 0 stops it.
        /// </summary>
        protected void Busy(bool on) {
            Bar.Visible = on;
            Bar.MarqueeAnimationSpeed = on ? 30 : 0;
            // 可见性变化由 VisibleChanged 触发自适应
        }
        protected void Ui(Action a) {
            // Queues the action on the UI thread without waiting for it. The action is dropped if
            // no handle exists, and any exception from BeginInvoke, for example after the form is
            // gone, is swallowed.
            try { if (IsHandleCreated) BeginInvoke(a); } catch { }
        }

        /// 显示窗口、强制出图、截图。
        public void Shot(string path) {
            Log.Write("shot " + path + " 开始");
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-20000, -20000);   // 出在屏幕外，不打扰
            ShowInTaskbar = false;
            Show();                                 // 必须先显示，否则内容一片空
            Log.Write("shot shown " + Size);
            Application.DoEvents();                 // 让所有控件把自己画出来
            Log.Write("shot doevents");
            // Captures the whole window, frame included, at the size Fit gave it. The form is then
            // closed, so each window is shot only once.
            using (var bmp = new Bitmap(Width, Height)) {
                DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            Close();
        }
    }
}
