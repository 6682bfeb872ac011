/*
 * Runs a two-stage install from a single button: the first press runs the install off the UI
 * thread while progress updates the label and bar, and a later press either opens the app or, if
 * the virtual display driver is still missing, repeats the instruction. The flags working,
 * installed and waitingDriver hold the stage between presses. The four delegate fields are the
 * only calls the form makes into install, driver check, driver launch and app launch.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TabletBridge
{
    internal sealed class InstallForm : DpiDialog
    {
        private readonly Label state = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button next = new Button(), alternate = new Button();
        private readonly string destination;
        private bool working;
        private bool installed;
        private bool waitingDriver;
        /// <summary>
        /// Internal and assignable, so code in the same assembly can replace any of these four
        /// calls before AdvanceAsync runs.
        /// </summary>
        internal Func<string, IProgress<SetupProgress>, Task<string>> Install = InstallEngine.InstallAsync;
        internal Func<bool> HasDriver = InstallEngine.DriverInstalled;
        /// <summary>
        /// UseShellExecute lets the returned path open through its associated handler, run from the
        /// folder that contains it.
        /// </summary>
        internal Action<string> OpenDriver = path => Process.Start(new ProcessStartInfo(path){ UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path)});
        internal Action<string> OpenApp = InstallEngine.LaunchApp;

        internal InstallForm() : this(InstallEngine.FindDestination()) { }
        internal InstallForm(string directory)
        {
            destination = directory;
            Text = "TabletBridge 설치";
            ClientSize = new Size(620, 470);
            MinimumSize = new Size(620, 470);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            Panel header = new Panel { Dock = DockStyle.Top, Height = 108, BackColor = WizardTheme.Navy };
            PictureBox logo = new PictureBox { Image = Branding.AppIcon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(28, 29, 52, 52) };
            Label title = DpiFonts.Use(new Label { Text = "TabletBridge", ForeColor = Color.White, AutoSize = false, Bounds = new Rectangle(98, 20, 470, 39) }, 22, FontStyle.Bold);
            Label sub = DpiFonts.Use(new Label { Text = "PC · 태블릿 보조 모니터    0.4.13", ForeColor = Color.FromArgb(166, 205, 208), AutoSize = false, Bounds = new Rectangle(100, 67, 470, 29) }, 11, FontStyle.Regular);
            header.Controls.Add(logo); header.Controls.Add(title); header.Controls.Add(sub); Controls.Add(header);
            Label body = DpiFonts.Use(new Label { Text = "PC 프로그램과 가상 모니터 도구를 함께 설치합니다.\n인터넷 다운로드나 태블릿으로의 파일 복사는 필요 없습니다.", Bounds = new Rectangle(28, 134, 564, 65) }, 12, FontStyle.Regular);
            Controls.Add(body);
            state.SetBounds(28, 220, 564, 83);
            state.Text = "설치를 누르면 실행 중인 PC 앱이 다시 시작됩니다.\n저장된 태블릿과 연결 설정은 유지됩니다.";
            DpiFonts.Use(state, 11, FontStyle.Regular);
            Controls.Add(state);
            progress.SetBounds(28, 315, 564, 10); progress.Visible = false; Controls.Add(progress);
            next.SetBounds(382, 365, 210, 54); next.Text = "설치"; next.BackColor = WizardTheme.Accent; next.ForeColor = Color.White; next.FlatStyle = FlatStyle.Flat; DpiFonts.Use(next, 12, FontStyle.Bold); Controls.Add(next);
            alternate.SetBounds(28, 365, 335, 54); alternate.Text = "PC 화면 표시로 사용"; alternate.Visible = false; DpiFonts.Use(alternate, 11, FontStyle.Regular); Controls.Add(alternate);
            Label footer = DpiFonts.Use(new Label { Text = "© 2026 Northwind Labs. All rights reserved.", ForeColor = WizardTheme.Muted, Bounds = new Rectangle(28, 438, 564, 25) }, 9, FontStyle.Regular);
            Controls.Add(footer);
            next.Click += async delegate { await AdvanceAsync(); };
            alternate.Click += delegate { Finish(); };
            // Blocks closing the window while an install or check is in progress.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (working) e.Cancel = true; };
        }

        private void Finish()
        {
            OpenApp(destination);
            // The close is queued on the message loop so it runs after the current click handler
            // returns; the IsDisposed check skips a form that is already gone.
            BeginInvoke(new MethodInvoker(delegate { if (!IsDisposed) Close(); }));
        }
        internal async Task AdvanceAsync()
        {
            // Re-entrancy guard on top of the disabled button, since AdvanceAsync is also
            // reachable directly.
            if (working) return;
            if (installed)
            {
                // Later presses: while the driver is still absent, only the hint is shown and the
                // form stays open. The alternate button calls Finish and skips this check.
                if (waitingDriver && !HasDriver())
                {
                    state.Text = "가상 모니터 설치창에서 Display Driver의 Install을 눌러주세요.\n회사 정책으로 설치가 제한되면 ‘PC 화면 표시로 사용’을 선택할 수 있습니다.";
                    return;
                }
                Finish();
                return;
            }
            working = true; next.Enabled = false; progress.Visible = true;
            // Progress is built on the UI thread, so OnProgress is posted back to it even though
            // Install reports from a pool thread.
            var report = new Progress<SetupProgress>(OnProgress);
            try
            {
                // Install returns a path, and that path is what OpenDriver later opens.
                string result = await Task.Run(() => Install(destination, report));
                installed = true;
                // The driver is checked only after the install, so an already-present driver goes
                // straight to the open-app state.
                if (!HasDriver())
                {
                    waitingDriver = true;
                    OpenDriver(result);
                    state.Text = "가상 모니터 설치창에서 Display Driver → Install을 누르세요.\nWindows 권한 안내를 확인한 뒤 ‘설치 확인’을 누르세요.";
                    next.Text = "설치 확인"; alternate.Visible = true;
                }
                else { state.Text = "설치가 완료되었습니다.\n가상 모니터 드라이버가 준비되어 있습니다."; next.Text = "TabletBridge 열기"; }
            }
            catch (Exception failure)
            {
                state.Text = "설치를 완료하지 못했습니다.\n" + failure.Message;
                // Example: Install succeeds and OpenDriver throws, so installed is true, the
                // button reads 다시 확인 and the next press goes to the driver check at the top
                // instead of reinstalling.
                next.Text = installed ? "다시 확인" : "다시 설치";
                if (installed) { waitingDriver = true; alternate.Visible = true; }
            }
            finally { working = false; next.Enabled = true; }
        }
        private void OnProgress(SetupProgress p)
        {
            if (IsDisposed) return;
            // The value is clamped to 0–100, the ProgressBar default range, which rejects values
            // outside it; 120 becomes 100 and -5 becomes 0.
            state.Text = p.Message; progress.Value = Math.Max(0, Math.Min(100, p.Percent));
        }
    }
}
