/*
 * Scales dialogs by hand to each monitor's DPI, drives the Android USB tool so that a USB-attached
 * tablet can reach a local port and open it, and builds the about and app-pairing dialogs on that
 * scaling base. DpiDialog records each subclass's controls at design size through DpiLayout, then
 * re-applies them whenever the window's DPI, size or display settings change. It coalesces these
 * requests into one posted layout pass. AdbBridge runs connect and disconnect requests one after
 * another on a task chain. Each step is a child process with a timeout. The pairing dialog can
 * close itself once its caller stops waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TabletBridge
{
    internal class DpiDialog : Form
    {
        /// <summary>
        /// DPI the controls are currently laid out for; it can differ from monitorDpi because
        /// DpiLayout.FitDpi chooses it from the room available on the monitor.
        /// </summary>
        private int layoutDpi = 96;
        private int monitorDpi = 96;
        /// <summary>
        /// Set by CompleteLayout; until then no layout pass is queued and no DPI events are
        /// watched.
        /// </summary>
        private bool prepared;
        /// <summary>
        /// Re-entrancy guard: set while this class resizes the form itself, so OnClientSizeChanged
        /// does not mistake those changes for a user resize.
        /// </summary>
        private bool scaling;
        /// <summary>
        /// True while a posted layout pass has not yet run, so repeated requests collapse into one.
        /// </summary>
        private bool dpiPending;
        private bool loaded;
        private bool relocatePending;
        /// <summary>
        /// Set in OnDpiChanged and cleared at the end of the queued pass, so the interim sizes
        /// WinForms applies during a monitor move are not recorded as user sizes.
        /// </summary>
        private bool dpiTransition;
        private Point requestedLocation;
        private DpiLayout design;

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr h);

        private int WindowDpi()
        {
            // Reads the window's own DPI once a handle exists, otherwise DeviceDpi; either way the
            // result is never below 96.
            return IsHandleCreated ? Math.Max(96, (int)GetDpiForWindow(Handle)) : Math.Max(96, DeviceDpi);
        }

        internal int LayoutDpi { get { return layoutDpi; } }

        public DpiDialog()
        {
            // Layout stays suspended through the subclass constructor; the matching ResumeLayout
            // is in CompleteLayout, which subclasses call last or OnLoad calls for them.
            SuspendLayout();
            // Automatic scaling is turned off because DpiLayout scales every control by hand;
            // leaving it on would scale twice.
            AutoScaleMode = AutoScaleMode.None;
            DpiFonts.Use(this, 11F, FontStyle.Regular);
            BackColor = Color.White;
            ForeColor = WizardTheme.Ink;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Branding.Apply(this);
        }

        /// <summary>
        /// A fixed-size dialog with an accept and a cancel button under a page the caller adds
        /// afterwards. Accept runs apply first and then accept, which closes the form itself;
        /// cancel closes without either. CompleteLayout is left to OnLoad, because the page only
        /// arrives after this constructor.
        /// </summary>
        public DpiDialog(Form owner, string title, string acceptText, EventHandler accept, EventHandler apply) : this()
        {
            Owner = owner;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Sizes are 96-DPI design values, like the page's; DpiLayout scales both together. The
            // right padding plus a button's 3-pixel margin lines the accept button up with the
            // page's 24-pixel margin.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 72, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(24, 12, 21, 12) };
            Button ok = new Button { Text = acceptText, Size = new Size(130, 42), FlatStyle = FlatStyle.Flat, BackColor = WizardTheme.Accent, ForeColor = Color.White };
            Button cancel = new Button { Text = "취소", Size = new Size(110, 42), DialogResult = DialogResult.Cancel };
            // Handlers run in the order they were added, so apply is done before accept closes.
            ok.Click += apply; ok.Click += accept;
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            Controls.Add(buttons);
            AcceptButton = ok; CancelButton = cancel;
            // The page is laid out at fixed positions, so the dialog takes its size from it and
            // the docked button row sits right below; CompleteLayout then records that size as
            // the design.
            ControlAdded += (sender, e) => { if (e.Control != buttons) ClientSize = new Size(e.Control.Width, e.Control.Height + buttons.Height); };
        }

        public void CompleteLayout()
        {
            // Idempotent: only the first call captures the design, so controls added after it are
            // neither recorded nor watched.
            if (prepared) return;
            AutoScaleMode = AutoScaleMode.None;
            design = new DpiLayout(this);
            prepared = true;
            WatchDpi(this);
            ResumeLayout(true);
        }

        protected override void OnLoad(EventArgs e)
        {
            CompleteLayout();
            base.OnLoad(e);
            // Re-centres after base.OnLoad, because the owner is known here; the layout steps
            // below then correct the size and clamp the window to the screen.
            if (Owner != null && StartPosition == FormStartPosition.CenterParent) CenterToParent();
            ApplyMonitorLayout(WindowDpi());
            FitToMonitor();
            loaded = true;
            SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
            // SystemEvents is static and would keep the form reachable, so the handler is removed
            // when the form is disposed.
            Disposed += delegate { SystemEvents.DisplaySettingsChanged -= DisplaySettingsChanged; };
        }

        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            QueueMonitorLayout(false);
        }

        private void DisplaySettingsChanged(object sender, EventArgs e)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                // The event can arrive on a thread other than the UI thread, so it is marshalled;
                // BeginInvoke throws InvalidOperationException if the handle goes away in between,
                // and that case is ignored.
                BeginInvoke(new MethodInvoker(delegate { QueueMonitorLayout(false); }));
            }
            catch (InvalidOperationException) { }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ApplyMonitorLayout(WindowDpi());
            FitToMonitor();
            QueueMonitorLayout(false);
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            // Records a size only when no scaling, queued pass or DPI move is in progress and the
            // window is still on the DPI it was last laid out for.
            if (loaded && !scaling && !dpiPending && !dpiTransition && design != null && WindowDpi() == monitorDpi)
            {
                // A user resize changes the current window's logical size. Keep
                // using it after a later move to any monitor without changing
                // the selected font tier.
                design.LogicalClient = new SizeF(ClientSize.Width * 96F / layoutDpi, ClientSize.Height * 96F / layoutDpi);
            }
        }

        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            dpiTransition = true;
            base.OnDpiChanged(e);
            // The suggested location is kept and applied by the queued pass after re-layout,
            // because Apply may change the size in between.
            requestedLocation = e.SuggestedRectangle.Location;
            QueueMonitorLayout(true);
        }

        /// <summary>
        /// Subscribes recursively, but only to controls present when CompleteLayout runs.
        /// </summary>
        private void WatchDpi(Control c)
        {
            foreach (Control child in c.Controls)
            {
                child.DpiChangedAfterParent += delegate { QueueMonitorLayout(false); };
                WatchDpi(child);
            }
        }

        private void QueueMonitorLayout(bool relocate)
        {
            // The relocate request is remembered even when a pass is already pending or the form
            // is not ready, so the next pass still moves the window.
            if (relocate) relocatePending = true;
            if (!prepared || !IsHandleCreated || dpiPending) return;
            dpiPending = true;
            BeginInvoke(new MethodInvoker(delegate
            {
                dpiPending = false;
                // The form may be disposed between posting and running, so nothing is touched in
                // that case.
                if (IsDisposed) return;
                if (relocatePending)
                {
                    relocatePending = false;
                    Location = requestedLocation;
                }
                ApplyMonitorLayout(WindowDpi());
                FitToMonitor();
                dpiTransition = false;
                Invalidate(true);
            }));
        }

        private void ApplyMonitorLayout(int dpi)
        {
            if (design == null || scaling) return;
            scaling = true;
            try
            {
                monitorDpi = Math.Max(96, dpi);
                Rectangle work = Screen.FromControl(this).WorkingArea;
                // Largest client area that fits the working area once the frame is subtracted.
                // Example: a work width of 1920 with a 16-pixel frame gives a client width of
                // 1904.
                Size maximum = new Size(
                    Math.Max(1, work.Width - Width + ClientSize.Width),
                    Math.Max(1, work.Height - Height + ClientSize.Height));
                layoutDpi = DpiLayout.FitDpi(design.LogicalClient, maximum, monitorDpi);
                // Cleared first so an old, larger minimum cannot stop Apply from shrinking the
                // form.
                MinimumSize = Size.Empty;
                design.Apply(this, layoutDpi);
            }
            finally
            {
                scaling = false;
            }
        }

        private void FitToMonitor()
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            float scale = layoutDpi / 96F;
            // Falls back to 320×200 logical pixels when no minimum was captured. Example: a
            // 580×400 minimum at layoutDpi 144 becomes 870×600, capped at the working area.
            Size logical = design == null || design.LogicalMinimum.IsEmpty ? new Size(320, 200) : design.LogicalMinimum;
            scaling = true;
            try
            {
                MinimumSize = new Size(Math.Min(work.Width, (int)Math.Round(logical.Width * scale)), Math.Min(work.Height, (int)Math.Round(logical.Height * scale)));
                // Shrinks the window to the working area first, so that the location clamp below
                // can place it fully on screen.
                if (Width > work.Width || Height > work.Height) Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
                if (Left < work.Left || Right > work.Right || Top < work.Top || Bottom > work.Bottom)
                    Location = new Point(Math.Max(work.Left, Math.Min(Left, work.Right - Width)), Math.Max(work.Top, Math.Min(Top, work.Bottom - Height)));
            }
            finally
            {
                scaling = false;
            }
        }
    }

    internal sealed class AboutForm : DpiDialog
    {
        public AboutForm()
        {
            Text = "TabletBridge 정보";
            ClientSize = new Size(660, 440);
            MinimumSize = new Size(580, 400);
            FormBorderStyle = FormBorderStyle.Sizable;
            DpiFonts.Use(this, 14F, FontStyle.Regular);

            // Sizes here are 96-DPI design values; DpiDialog rescales them after CompleteLayout
            // captures them.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(28) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));

            TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 2, 24, 12) };
            // The image is copied into a new Bitmap so the resource stream can be closed; an Image
            // built by FromStream needs its stream kept open.
            using (Stream icon = typeof(AboutForm).Assembly.GetManifestResourceStream("TabletBridge.icon-192.png"))
            using (Image source = Image.FromStream(icon))
                picture.Image = new Bitmap(source);
            header.Controls.Add(picture, 0, 0);
            header.SetRowSpan(picture, 2);
            Label title = DpiFonts.Use(new Label { Text = "TabletBridge", Name = "aboutHeading", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty }, 20F, FontStyle.Bold);
            // Shows all four parts of the assembly version.
            Label version = DpiFonts.Use(new Label { Text = "버전 " + typeof(AboutForm).Assembly.GetName().Version.ToString(4), Name = "aboutVersion", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Margin = Padding.Empty }, 14F, FontStyle.Regular);
            header.Controls.Add(title, 1, 0);
            header.Controls.Add(version, 1, 1);
            layout.Controls.Add(header, 0, 0);

            Label copyright = DpiFonts.Use(new Label { Text = "© 2026 BRASATIA. All rights reserved.", Name = "aboutCopyright", Dock = DockStyle.Fill, ForeColor = WizardTheme.Ink, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty }, 14F, FontStyle.Regular);
            layout.Controls.Add(copyright, 0, 1);

            Button shortcuts = DpiFonts.Use(new Button { Text = "바로가기 만들기", Name = "aboutShortcuts", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 4) }, 14F, FontStyle.Regular);
            layout.Controls.Add(shortcuts, 0, 2);
            Label result = DpiFonts.Use(new Label { Text = "", Name = "aboutResult", Dock = DockStyle.Fill, ForeColor = WizardTheme.Muted, Padding = new Padding(0, 12, 0, 0), Margin = Padding.Empty }, 14F, FontStyle.Regular);
            layout.Controls.Add(result, 0, 3);
            shortcuts.Click += delegate
            {
                try
                {
                    // Any exception from registration is caught and its message is shown in the
                    // result label instead of being raised.
                    int count = ShortcutRegistration.Register().Length;
                    result.Text = count > 0 ? "바로가기를 만들었습니다." : "바로가기 설정을 확인했습니다.";
                }
                catch (Exception ex) { result.Text = "바로가기를 만들지 못했습니다. " + ex.Message; }
            };

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
            Button close = DpiFonts.Use(new Button { Text = "닫기", Name = "aboutClose", Size = new Size(132, 46), DialogResult = DialogResult.OK, Margin = Padding.Empty }, 14F, FontStyle.Regular);
            buttons.Controls.Add(close);
            layout.Controls.Add(buttons, 0, 4);
            Controls.Add(layout);
            AcceptButton = close; CancelButton = close;
            // Disposes the Bitmap copy made above, which the form owns.
            FormClosed += delegate { picture.Image.Dispose(); };
            // Must come last so that every control above is part of the captured design.
            CompleteLayout();
        }
    }

    /// <summary>
    /// Connect and Disconnect lock gate, so direct calls cannot overlap; the Async methods also
    /// queue their requests in the order they arrive.
    /// </summary>
    internal sealed class AdbBridge
    {
        private readonly object gate = new object();
        private readonly object queue = new object();
        private Task tail = Task.FromResult(0);
        private string serial, executable;
        /// <summary>
        /// Serial of the connected tablet, or null when none is connected. Read without the lock,
        /// which a running connect holds for up to three adb calls.
        /// </summary>
        public string Target { get { return serial; } }

        public Task<string> ConnectAsync()
        {
            lock (queue)
            {
                // ContinueWith runs whether the previous step succeeded or failed, so one failed
                // connect does not block later requests; the failure surfaces only through the
                // returned task.
                Task<string> next = tail.ContinueWith(previous => Connect(), TaskScheduler.Default);
                tail = next;
                return next;
            }
        }

        public Task DisconnectAsync()
        {
            lock (queue)
                return (tail = tail.ContinueWith(previous => Disconnect(), TaskScheduler.Default));
        }

        public static string Find()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string sdkRoot = Environment.GetEnvironmentVariable("ANDROID_HOME") ?? Environment.GetEnvironmentVariable("ANDROID_SDK_ROOT");
            // Searched in this order: next to the program, one folder up, the SDK named by
            // ANDROID_HOME or ANDROID_SDK_ROOT, then two local application-data folders.
            string[] candidates = {
                Path.Combine(baseDir, "tools", "platform-tools", "adb.exe"),
                Path.GetFullPath(Path.Combine(baseDir, "..", "tools", "platform-tools", "adb.exe")),
                sdkRoot == null ? "" : Path.Combine(sdkRoot, "platform-tools", "adb.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TabletBridge", "tools", "platform-tools", "adb.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk", "platform-tools", "adb.exe")
            };
            foreach (string path in candidates)
                if (File.Exists(path)) return path;
            // Falls back to each PATH entry, with quotes removed; entries holding invalid path
            // characters throw ArgumentException and are skipped.
            foreach (string item in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
            {
                try
                {
                    string candidate = Path.Combine(item.Trim('"'), "adb.exe");
                    if (File.Exists(candidate)) return candidate;
                }
                catch (ArgumentException) { }
            }
            return null;
        }

        public string Connect()
        {
            lock (gate)
            {
                // Looked up again on every connect, and kept so that Disconnect uses the same
                // tool.
                executable = Find();
                if (executable == null) throw new InvalidOperationException("USB 연결 도구가 없습니다. Windows의 'USB 설정'에서 도구를 준비하세요.");
                // The -d flag limits the query to the single USB-attached device.
                string found = Run(executable, "-d get-serialno").Trim();
                // The serial is later placed directly into command arguments, so only 1–128
                // letters, digits, dots, underscores and hyphens are accepted, and the literal
                // "unknown" is rejected.
                if (!Regex.IsMatch(found, @"\A[A-Za-z0-9._-]{1,128}\z") || found == "unknown")
                    throw new InvalidOperationException("USB 장치를 확인할 수 없습니다.");
                // Makes the device's local port 17890 reach the same port on this computer; the
                // browser intent below then opens that address on the tablet.
                Run(executable, "-s " + found + " reverse tcp:" + BridgeServer.Port + " tcp:" + BridgeServer.Port);
                serial = found;
                Run(executable, "-s " + serial + " shell am start -a android.intent.action.VIEW -d http://127.0.0.1:" + BridgeServer.Port);
                return serial;
            }
        }

        public void Disconnect()
        {
            lock (gate)
            {
                // The serial is cleared before removal, so the bridge counts as disconnected even
                // if the removal fails.
                string oldSerial = serial; serial = null;
                if (oldSerial != null && executable != null)
                {
                    // Best effort: a failure to remove the port reversal is ignored.
                    try { Run(executable, "-s " + oldSerial + " reverse --remove tcp:" + BridgeServer.Port); }
                    catch (Exception) { }
                }
            }
        }

        private static string Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Both streams are read at once, before waiting, so a full output pipe cannot
                // stall the child while it is awaited.
                Task<string> output = p.StandardOutput.ReadToEndAsync(), error = p.StandardError.ReadToEndAsync();
                // Waits at most 12 seconds, then kills the process and throws a TimeoutException.
                if (!p.WaitForExit(12000)) { p.Kill(); throw new TimeoutException("ADB 응답 시간이 초과되었습니다. 휴대폰의 USB 디버깅 승인을 확인하세요."); }
                string stdout = output.Result, stderr = error.Result;
                // A non-zero exit code throws, with stderr and stdout combined as the message.
                if (p.ExitCode != 0) throw new InvalidOperationException((stderr + " " + stdout).Trim());
                return stdout;
            }
        }
    }

    internal sealed class AppConnectDialog : DpiDialog
    {
        public AppConnectDialog(AppConnectionPrompt prompt, Func<bool> stillWaiting = null)
        {
            Text = "태블릿 앱 연결 허용";
            ClientSize = new Size(640, 470);
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(26) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            layout.Controls.Add(DpiFonts.Use(new Label { Text = "태블릿 연결을 허용할까요?", Dock = DockStyle.Fill }, 15F, FontStyle.Bold), 0, 0);
            layout.Controls.Add(new Label { Text = "태블릿: " + prompt.Name + "\n연결 주소: " + prompt.Remote, Dock = DockStyle.Fill }, 0, 1);
            // Shows Verification as three groups of four characters, so it must have at least 12
            // characters; a shorter value throws ArgumentOutOfRangeException here.
            layout.Controls.Add(new Label { Text = prompt.Verification.Substring(0, 4) + " " + prompt.Verification.Substring(4, 4) + " " + prompt.Verification.Substring(8, 4), ForeColor = WizardTheme.Accent, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Name = "appVerification" }, 0, 2);
            layout.Controls.Add(new Label { Text = "태블릿에 같은 확인값이 표시되는지 확인하세요.\n허용하면 다음부터 앱을 열 때 자동으로 연결합니다.", Dock = DockStyle.Fill }, 0, 3);
            // Controls.Find searches recursively and returns the verification label added above,
            // which gets a larger bold font.
            DpiFonts.Use(layout.Controls.Find("appVerification", true)[0], 29F, FontStyle.Bold, "Segoe UI");
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            Button allow = new Button { Text = "이 태블릿 기억하고 연결", DialogResult = DialogResult.Yes, Size = new Size(270, 42), FlatStyle = FlatStyle.Flat, BackColor = WizardTheme.Accent, ForeColor = Color.White };
            Button no = new Button { Text = "허용 안 함", DialogResult = DialogResult.No, Size = new Size(130, 42) };
            buttons.Controls.Add(allow); buttons.Controls.Add(no); layout.Controls.Add(buttons, 0, 4);
            Controls.Add(layout); AcceptButton = allow; CancelButton = no;
            CompleteLayout();
            // When a wait check is given, it is polled once a second after the dialog is shown;
            // once it returns false, the dialog closes with Cancel, which differs from the Yes and
            // No of the buttons.
            if (stillWaiting != null)
            {
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
                timer.Tick += delegate { if (!stillWaiting()) { DialogResult = DialogResult.Cancel; Close(); } };
                Shown += delegate { timer.Start(); };
                FormClosed += delegate { timer.Stop(); timer.Dispose(); };
            }
        }
    }

    internal sealed class AppConnectionPrompt
    {
        public string RequestId, DeviceId, Name, Remote, Verification;
        public DateTime ExpiresUtc;
    }

    internal sealed class AppEnrollmentStart
    {
        public string request, claim, verification;
    }

    internal sealed class AppEnrollmentStatus
    {
        public string state, token, secret;
    }

    internal sealed class AppEnrollmentGrant
    {
        public string Token;
        public string Secret;
    }
}
