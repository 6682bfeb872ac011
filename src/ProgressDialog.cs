/*
 * Modal dialog that runs the virtual display driver tool and closes itself when the tool exits.
 * It starts the tool once it is shown, through the shell so that the tool's own elevation request
 * (or the runas verb) can appear, and shows a marquee bar meanwhile. The dialog cannot be closed
 * while the tool runs; if the tool cannot be started it stays open with the reason and a close
 * button. DialogResult is OK when the tool exited with 0.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TabletBridge.Dialogs
{
    internal sealed class ProgressDialog : DpiDialog
    {
        private readonly Label heading = new Label(), body = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button close = new Button();
        private readonly string message, detailText, workingDirectory, exe, arguments, preferredId;
        private readonly bool elevate;
        /// <summary>
        /// Non-null while the tool runs; FormClosing refuses to close until it is cleared.
        /// </summary>
        private Process process;

        /// <summary>
        /// Words the default texts for removing the driver instead of installing it. Read when the
        /// dialog is shown, so an object initializer can set it.
        /// </summary>
        internal bool UninstallMode { get; set; }

        /// <summary>
        /// message and detail may be null for the default texts. exe is looked up in
        /// workingDirectory; a non-empty preferredId is passed to the tool as the display to use.
        /// </summary>
        public ProgressDialog(string title, string message, string workingDirectory, string detail, string exe, string arguments, string preferredId, bool elevate)
        {
            this.message = message; detailText = detail; this.workingDirectory = workingDirectory;
            this.exe = exe; this.arguments = arguments ?? ""; this.preferredId = preferredId ?? ""; this.elevate = elevate;
            Text = title;
            ClientSize = new Size(560, 270);
            MinimumSize = new Size(480, 250);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(24) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            heading.Dock = DockStyle.Fill; heading.Name = "progressHeading";
            DpiFonts.Use(heading, 13, FontStyle.Bold);
            root.Controls.Add(heading, 0, 0);
            body.Dock = DockStyle.Fill; body.ForeColor = WizardTheme.Muted; body.Name = "progressDetail";
            root.Controls.Add(body, 0, 1);
            progress.Dock = DockStyle.Fill; progress.Style = ProgressBarStyle.Marquee;
            root.Controls.Add(progress, 0, 2);
            close.Text = "닫기"; close.Size = new Size(130, 38); close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            close.DialogResult = DialogResult.Cancel; close.Enabled = false;
            root.Controls.Add(close, 0, 3);
            Controls.Add(root);
            CancelButton = close;
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (process != null) e.Cancel = true; };
            CompleteLayout();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            heading.Text = message ?? (UninstallMode ? "가상 화면 드라이버를 제거하고 있어요" : "가상 화면 드라이버를 준비하고 있어요");
            body.Text = detailText ?? "Windows 권한 요청이 나타나면 ‘예’를 선택하세요.\n작업이 끝나면 이 창은 자동으로 닫힙니다.";
            var p = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(workingDirectory, exe),
                    preferredId.Length == 0 ? arguments : (arguments + " --display \"" + preferredId + "\"").Trim())
                {
                    UseShellExecute = true, WorkingDirectory = workingDirectory, Verb = elevate ? "runas" : ""
                },
                // Exited is raised on the UI thread through this form.
                EnableRaisingEvents = true, SynchronizingObject = this
            };
            p.Exited += delegate
            {
                int code = p.ExitCode;
                p.Dispose(); process = null;
                // Setting DialogResult closes the modal dialog.
                DialogResult = code == 0 ? DialogResult.OK : DialogResult.Abort;
            };
            try
            {
                process = p;
                if (!p.Start()) throw new InvalidOperationException("설치 도구가 시작되지 않았습니다.");
            }
            catch (Exception ex)
            {
                // A declined permission prompt also lands here (Win32Exception 1223).
                process = null; p.Dispose();
                heading.Text = UninstallMode ? "제거 도구를 실행하지 못했어요" : "설치 도구를 실행하지 못했어요";
                body.Text = ex.Message;
                progress.Visible = false; close.Enabled = true;
            }
        }
    }
}
