/*
 * Builds a three-tab setup dialog for the display driver installer, the USB tools and firewall
 * access for a chosen network, and runs each long task through one shared operation runner.
 * RunOperation locks the tabs, shows progress and the cancel button, and awaits a task that
 * reports through SetupProgress. It then shows a success, cancel or error message and calls
 * RefreshStatus. RefreshStatus re-reads screens, installer path, USB tool and firewall state, then
 * calls UpdateActions to set which buttons are enabled. The busy flag, the cancellation source and
 * the close-after flag tie the running operation to the close button and to FormClosing.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TabletBridge
{
    /// <summary>
    /// Holds the controls as fields so RefreshStatus and UpdateActions can change their text and
    /// enabled state after the tabs are built.
    /// </summary>
    internal sealed class SetupForm : DpiDialog
    {
        private readonly TabControl tabs = new TabControl();
        private readonly ComboBox networkChoice = new ComboBox();
        private readonly Label monitorStatus = new Label(), usbStatus = new Label(), wifiStatus = new Label(), operationStatus = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button prepareMonitor = new Button(), openMonitor = new Button(), prepareUsb = new Button(), allowWifi = new Button(), removeWifi = new Button(), cancel = new Button(), done = new Button();
        private readonly CheckBox sdkConsent = new CheckBox();
        /// <summary>
        /// Non-null only while a cancellable operation runs; RunOperation creates it and disposes
        /// and clears it in its finally block.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// True from the start to the end of RunOperation; it blocks a second operation and
        /// disables the action buttons through UpdateActions.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set by FormClosing when the user closes during an operation, so RunOperation's finally
        /// block can close the form once the work has ended.
        /// </summary>
        private bool closeAfterOperation;
        /// <summary>
        /// Installer path from SetupService; RefreshStatus replaces it on every refresh and
        /// PrepareVdc sets it after a download.
        /// </summary>
        private string vdcPath;
        private readonly Color ink = Color.FromArgb(28, 40, 58);
        private readonly Color muted = Color.FromArgb(90, 105, 125);
        private readonly Color accent = Color.FromArgb(38, 99, 235);

        public SetupForm(int selectedTab)
        {
            Branding.Apply(this);
            Text = "TabletBridge · 연결 설정";
            StartPosition = FormStartPosition.CenterParent;
            // Height is capped to the primary work area minus 24, e.g. a 768-pixel work area gives
            // 744, but MinimumSize still enforces at least 650.
            ClientSize = new Size(900, Math.Min(830, Screen.PrimaryScreen.WorkingArea.Height - 24));
            MinimumSize = new Size(900, 650);
            DpiFonts.Use(this, 11);
            ForeColor = ink; BackColor = Color.FromArgb(242, 246, 251); AutoScaleMode = AutoScaleMode.None;

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(22) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 115));
            Controls.Add(root);

            var header = new Panel { Dock = DockStyle.Fill };
            header.Controls.Add(DpiFonts.Use(new Label { Text = "연결 설정", AutoSize = true, Location = new Point(0, 0) }, 23f, FontStyle.Bold));
            header.Controls.Add(new Label { Text = "필요한 항목을 선택하고 버튼으로 준비하세요.", AutoSize = true, ForeColor = muted, Location = new Point(3, 50) });
            root.Controls.Add(header, 0, 0);

            tabs.Dock = DockStyle.Fill;
            tabs.Padding = new Point(23, 10);
            tabs.Name = "setupTabs";
            root.Controls.Add(tabs, 0, 1);
            // The build order fixes the tab indices at 0, 1 and 2, which is the range the selected
            // tab is clamped to next.
            BuildMonitorTab(); BuildUsbTab(); BuildWifiTab();
            // Out-of-range requests are clamped rather than rejected, e.g. -1 opens tab 0 and 5
            // opens tab 2.
            tabs.SelectedIndex = Math.Max(0, Math.Min(2, selectedTab));

            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, Padding = new Padding(0, 10, 0, 0) };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            operationStatus.Text = "원하는 연결 방식을 위에서 선택하세요."; operationStatus.Dock = DockStyle.Fill; operationStatus.AutoEllipsis = true; operationStatus.ForeColor = muted;
            footer.Controls.Add(operationStatus, 0, 0); footer.SetColumnSpan(operationStatus, 3);
            progress.Dock = DockStyle.Fill; progress.Visible = false; footer.Controls.Add(progress, 0, 1); footer.SetColumnSpan(progress, 3);

            cancel.Text = "다운로드 취소"; cancel.Visible = false; cancel.Dock = DockStyle.Fill; Style(cancel, false);
            // Only signals the token; the running task throws OperationCanceledException, and
            // RunOperation's catch writes the final message. Disabling the button prevents
            // repeated clicks until the operation ends.
            cancel.Click += (sender, e) => { if (cancellation != null) { cancellation.Cancel(); operationStatus.Text = "다운로드를 취소하는 중입니다…"; cancel.Enabled = false; } };
            done.Text = "닫기"; done.Dock = DockStyle.Fill; Style(done, true);
            done.Click += (sender, e) => Close();
            footer.Controls.Add(cancel, 1, 2); footer.Controls.Add(done, 2, 2);
            root.Controls.Add(footer, 0, 2);

            RefreshStatus();
            // While busy the close is refused and remembered, so the form never disposes controls
            // that an awaited operation still updates.
            FormClosing += delegate(object sender, FormClosingEventArgs args)
            {
                if (!busy) return;
                closeAfterOperation = true;
                args.Cancel = true;
                // Firewall changes run without a cancellation source, so they cannot be
                // interrupted and the form waits for the permission prompt to finish.
                if (cancellation != null)
                {
                    cancellation.Cancel();
                    operationStatus.Text = "다운로드를 취소한 뒤 닫습니다…";
                }
                else operationStatus.Text = "Windows 권한 확인이 끝나면 닫습니다. 열린 승인 창을 확인하세요.";
            };
        }

        /// <summary>
        /// Each call appends a page, so tab order follows the order of the Build methods; the
        /// scrolling top-down flow holds the tab's content.
        /// </summary>
        private FlowLayoutPanel NewTab(string name)
        {
            var page = new TabPage(name) { BackColor = Color.White, Padding = new Padding(20) };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            page.Controls.Add(flow); tabs.TabPages.Add(page); return flow;
        }

        /// <summary>
        /// Fixed 730-pixel width and a caller-chosen height with no auto-size, so each caller sizes
        /// the height to fit its number of text lines.
        /// </summary>
        private Label Paragraph(string text, int height)
        {
            return new Label { Text = text, Width = 730, Height = height, Margin = new Padding(0, 0, 0, 10), ForeColor = muted };
        }

        private void Title(FlowLayoutPanel flow, string title)
        {
            flow.Controls.Add(DpiFonts.Use(new Label { Text = title, AutoSize = true, Margin = new Padding(0, 0, 0, 13) }, 11f, FontStyle.Bold));
        }
        private FlowLayoutPanel Buttons()
        {
            return new FlowLayoutPanel { Width = 750, Height = 46, WrapContents = false, Margin = new Padding(0, 0, 0, 5) };
        }
        /// <summary>
        /// Shared look for filled primary buttons and white secondary ones; UpdateActions later
        /// overrides prepareUsb's colours by its enabled state.
        /// </summary>
        private void Style(Button button, bool primary)
        {
            button.Height = 35; button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = primary ? accent : Color.FromArgb(210, 220, 234);
            button.BackColor = primary ? accent : Color.White;
            button.ForeColor = primary ? Color.White : ink;
            button.Margin = new Padding(0, 3, 8, 3); button.Cursor = Cursors.Hand;
        }
        /// <summary>
        /// Helper for buttons that need no field, because their enabled state never changes.
        /// </summary>
        private Button MakeButton(string text, int width, EventHandler action, bool primary)
        {
            var button = new Button { Text = text, Width = width };
            Style(button, primary);
            button.Click += action;
            return button;
        }

        private void BuildMonitorTab()
        {
            var flow = NewTab("1  확장 화면");
            Title(flow, "태블릿용 작업 화면 추가");
            flow.Controls.Add(Paragraph("창을 옮겨 쓰는 확장 모니터에는 가상 디스플레이 드라이버가 필요합니다.\nPC 화면을 그대로 표시할 때는 설치하지 않아도 됩니다.", 58));
            monitorStatus.Name = "monitorSetupStatus"; monitorStatus.AutoSize = true; monitorStatus.MaximumSize = new Size(730, 70); monitorStatus.Margin = new Padding(0, 0, 0, 16);
            flow.Controls.Add(monitorStatus);
            prepareMonitor.Name = "prepareMonitor"; prepareMonitor.Text = "설치 도구 다운로드"; prepareMonitor.Width = 190; Style(prepareMonitor, true);
            // Download is cancellable; PrepareVdc stores the downloaded path in vdcPath for the
            // open button.
            prepareMonitor.Click += async delegate { await RunOperation(PrepareVdc, true); };
            openMonitor.Name = "openMonitor"; openMonitor.Text = "설치 도구 열기"; openMonitor.Width = 160; Style(openMonitor, false);
            openMonitor.Click += delegate
            {
                TryAction(delegate
                {
                    // Checks again at click time because the file may have been removed since the
                    // last refresh; the exception is shown by TryAction.
                    if (string.IsNullOrEmpty(vdcPath) || !File.Exists(vdcPath)) throw new InvalidOperationException("설치 도구를 먼저 다운로드하세요.");
                    // Shell execution with the installer's own folder as working directory.
                    Process.Start(new ProcessStartInfo(vdcPath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(vdcPath) });
                    operationStatus.Text = "열린 공식 설치 창에서 Display Driver → Install을 누른 후 이 창으로 돌아오세요.";
                });
            };
            var row = Buttons(); row.Controls.Add(prepareMonitor); row.Controls.Add(openMonitor); flow.Controls.Add(row);
            flow.Controls.Add(Paragraph("① 설치 도구에서 Display Driver → Install을 누르고 Windows 권한 요청을 승인합니다.\n② 아래 '화면 확장 적용'을 누릅니다.\n③ 닫기 후 메인 화면에서 새로 고침을 눌러 추가 화면을 선택합니다.", 92));
            row = Buttons();
            row.Controls.Add(MakeButton("화면 확장 적용", 160, delegate { TryAction(ApplyExtend); }, false));
            row.Controls.Add(MakeButton("Windows 화면 배치", 185, delegate { Open("ms-settings:display"); }, false));
            row.Controls.Add(MakeButton("설치 후 다시 확인", 180, delegate { RefreshStatus(); operationStatus.Text = "화면 목록과 준비 상태를 다시 확인했습니다."; }, false));
            flow.Controls.Add(row);
            flow.Controls.Add(Paragraph("다운로드 완료와 드라이버 설치 완료는 서로 다릅니다.\n드라이버 설치·제거는 열리는 공식 Windows 설치 창에서 진행합니다. 오디오 드라이버는 필요하지 않습니다.", 65));
        }

        private void BuildUsbTab()
        {
            var flow = NewTab("2  USB");
            Title(flow, "데이터 케이블로 연결하기");
            flow.Controls.Add(Paragraph("PC용 USB 연결 도구를 준비하고, Android에서 USB 디버깅을 허용하세요.\n이미 설치된 Android 연결 도구가 있으면 그대로 사용합니다.", 58));
            usbStatus.Name = "usbSetupStatus"; usbStatus.AutoSize = true; usbStatus.MaximumSize = new Size(730, 70); usbStatus.Margin = new Padding(0, 0, 0, 16);
            flow.Controls.Add(usbStatus);
            var terms = new LinkLabel { Text = "Google Android SDK 이용약관 열기", AutoSize = true, Margin = new Padding(0, 0, 0, 10), Name = "sdkTermsLink" };
            terms.LinkClicked += delegate { Open("https://developer.android.com/studio/terms"); }; flow.Controls.Add(terms);
            sdkConsent.Name = "sdkConsent";
            sdkConsent.Text = "위 Android SDK 이용약관을 확인했으며 동의합니다.";
            sdkConsent.AutoSize = true;
            sdkConsent.Checked = false;
            sdkConsent.Margin = new Padding(0, 0, 0, 12);
            sdkConsent.CheckedChanged += delegate { UpdateActions(); };
            flow.Controls.Add(sdkConsent);
            prepareUsb.Name = "prepareUsb"; prepareUsb.Text = "USB 연결 도구 다운로드"; prepareUsb.Width = 235; Style(prepareUsb, true);
            prepareUsb.Click += async delegate
            {
                // Consent is needed only when no existing tool is found; with a tool present the
                // download path runs without the checkbox.
                if (!sdkConsent.Checked && AdbBridge.Find() == null) { operationStatus.Text = "Google SDK 이용약관을 확인하고 동의를 선택하세요."; return; }
                await RunOperation(PrepareAdb, true);
            };
            var row = Buttons(); row.Controls.Add(prepareUsb); row.Controls.Add(MakeButton("준비 상태 새로 고침", 190, delegate { RefreshStatus(); }, false)); flow.Controls.Add(row);
            Title(flow, "Android에서 한 번만 준비하세요");
            flow.Controls.Add(Paragraph("① 설정 → 휴대전화/태블릿 정보 → 소프트웨어 정보에서 '빌드 번호'를 7번 누릅니다.\n② 개발자 옵션에서 'USB 디버깅'을 켭니다.\n③ 데이터 USB 케이블로 연결하고 휴대폰의 '이 PC 허용'을 누릅니다.\n④ 이 창을 닫고 메인 화면의 'USB로 연결'을 누릅니다.\n⑤ 휴대폰 브라우저에 PC의 숫자 8자리 연결 코드를 입력합니다.", 120));
            flow.Controls.Add(Paragraph("기종에 따라 메뉴 위치가 다를 수 있습니다. 충전 전용 케이블은 사용할 수 없습니다.\n휴대폰 승인과 케이블 연결은 기기에서 직접 진행해야 합니다.", 62));
        }

        private void BuildWifiTab()
        {
            var flow = NewTab("3  네트워크");
            Title(flow, "USB 네트워크 · Wi-Fi · PC 핫스팟");
            flow.Controls.Add(Paragraph("태블릿과 통신할 PC 연결을 선택하세요.\n개인·공용·회사 도메인의 현재 설정을 바꾸지 않고 선택한 연결만 허용합니다.", 70));
            networkChoice.DropDownStyle = ComboBoxStyle.DropDownList; networkChoice.Width = 730; networkChoice.Name = "setupNetworkChoice";
            // The list is filled once when the tab is built; if it is empty nothing is selected
            // and SelectedItem gives null to the firewall calls.
            foreach (NetworkChoice choice in NetworkDiscovery.GetChoices()) networkChoice.Items.Add(choice);
            if (networkChoice.Items.Count > 0) networkChoice.SelectedIndex = 0;
            // Changing the network re-reads the firewall rule state for the new choice.
            networkChoice.SelectedIndexChanged += delegate { RefreshStatus(); }; flow.Controls.Add(networkChoice);
            wifiStatus.Name = "wifiSetupStatus"; wifiStatus.AutoSize = true; wifiStatus.MaximumSize = new Size(730, 120); wifiStatus.Margin = new Padding(0, 15, 0, 16);
            flow.Controls.Add(wifiStatus);
            allowWifi.Name = "allowWifi"; allowWifi.Text = "선택한 연결 허용"; allowWifi.Width = 190; Style(allowWifi, true);
            allowWifi.Click += async delegate { await SetFirewall(true); };
            removeWifi.Name = "removeWifi"; removeWifi.Text = "연결 허용 해제"; removeWifi.Width = 170; Style(removeWifi, false);
            removeWifi.Click += async delegate { await SetFirewall(false); };
            var row = Buttons(); row.Controls.Add(allowWifi); row.Controls.Add(removeWifi); flow.Controls.Add(row);
            row = Buttons(); row.Controls.Add(MakeButton("허용 상태 새로 고침", 200, delegate { RefreshStatus(); }, false)); flow.Controls.Add(row);
            flow.Controls.Add(Paragraph("USB 테더링은 USB 네트워크를, PC의 모바일 핫스팟은 핫스팟 연결을 고르세요.\n회사에서 기기 간 통신을 차단하면 IT 관리자의 허용이 필요합니다.\n자동 검색을 사용할 수 없으면 태블릿 앱에서 PC 주소를 직접 입력하세요.", 110));
        }

        private async Task<string> PrepareVdc(IProgress<SetupProgress> report, CancellationToken token)
        {
            // Assigned only when the download finishes; on cancel or error the exception skips
            // this and the finally block's refresh sets vdcPath from FindVdc.
            vdcPath = await SetupService.PrepareVdcAsync(report, token);
            return "다운로드 완료. '설치 도구 열기'에서 Display Driver의 Install을 눌러주세요.";
        }
        private async Task<string> PrepareAdb(IProgress<SetupProgress> report, CancellationToken token)
        {
            // Passes the checkbox state through so SetupService receives the consent given in the
            // dialog.
            await SetupService.PrepareAdbAsync(sdkConsent.Checked, report, token);
            return "USB 연결 도구 준비 완료. Android의 USB 디버깅을 승인한 뒤 메인 화면에서 USB로 연결을 누르세요.";
        }
        private async Task SetFirewall(bool enabled)
        {
            await RunOperation(async (report, token) =>
            {
                // A negative percent switches the bar to marquee, because the wait on the
                // permission prompt has no measurable progress.
                report.Report(new SetupProgress { Message = "열린 Windows 권한 요청 창에서 허용을 선택하세요.", Percent = -1 });
                bool actual = await FirewallSetup.ConfigureAsync(enabled, networkChoice.SelectedItem as NetworkChoice, "");
                // The returned state is compared with the request; a mismatch goes to
                // RunOperation's error branch instead of reporting success.
                if (actual != enabled) throw new InvalidOperationException("설정 상태를 확인하지 못했습니다. Wi-Fi 준비 상태를 다시 확인하세요.");
                return enabled ? "선택한 연결을 허용했습니다. Windows 네트워크 프로필은 유지됩니다." : "Wi-Fi 허용을 해제했습니다.";
            }, false);
        }
        /// <summary>
        /// Runs one task at a time and returns its message for the status line. Cancellable tasks
        /// get a fresh token and a visible cancel button; others get CancellationToken.None.
        /// </summary>
        private async Task RunOperation(Func<IProgress<SetupProgress>, CancellationToken, Task<string>> action, bool cancellable)
        {
            // A click during an operation is ignored rather than queued.
            if (busy) return;
            busy = true; closeAfterOperation = false; cancellation = cancellable ? new CancellationTokenSource() : null;
            operationStatus.ForeColor = muted; operationStatus.Text = "준비 중입니다…";
            progress.Visible = true; progress.Style = ProgressBarStyle.Marquee; cancel.Visible = cancellable; cancel.Enabled = true;
            // The close button's label changes so the user knows closing will cancel a download;
            // tabs are disabled so no other operation starts.
            done.Text = cancellable ? "취소하고 닫기" : "닫기"; tabs.Enabled = false; UpdateActions();
            var report = new Progress<SetupProgress>(update =>
            {
                // Progress callbacks arrive on the UI thread and may land after the operation
                // ended or the form closed; those are dropped.
                if (IsDisposed || !busy) return;
                operationStatus.Text = update.Message;
                progress.Style = update.Percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                // Values are clamped to the bar's range, e.g. 130 shows as 100 and a negative
                // value never reaches this line.
                if (update.Percent >= 0) progress.Value = Math.Max(0, Math.Min(100, update.Percent));
            });
            // Success colours the message green; the message text comes from the task itself.
            try { string message = await action(report, cancellation == null ? CancellationToken.None : cancellation.Token); operationStatus.ForeColor = Color.FromArgb(15, 125, 90); operationStatus.Text = message; }
            catch (OperationCanceledException) { operationStatus.Text = "취소했습니다. 준비된 항목은 그대로 사용할 수 있습니다."; }
            catch (Exception ex) { operationStatus.ForeColor = Color.FromArgb(190, 40, 45); operationStatus.Text = "설정을 완료하지 못했습니다. " + ex.Message; }
            finally
            {
                // Busy is cleared before RefreshStatus so UpdateActions re-enables the buttons,
                // and the source is disposed once no handler can still cancel it.
                busy = false; if (cancellation != null) { cancellation.Dispose(); cancellation = null; }
                tabs.Enabled = true; progress.Visible = false; cancel.Visible = false; done.Text = "닫기"; RefreshStatus();
                // Close runs last; FormClosing now sees busy false and lets the form close.
                if (closeAfterOperation) Close();
            }
        }
        private void RefreshStatus()
        {
            // Re-detects the installer each time, so a file deleted outside the dialog disables
            // the open button.
            vdcPath = SetupService.FindVdc();
            int displays = Screen.AllScreens.Length;
            // More than one screen takes priority: it shows the screen count even if an installer
            // was also found; otherwise installer presence picks between the two remaining
            // messages.
            monitorStatus.Text = displays > 1 ? "추가 화면 감지됨 · 현재 " + displays + "개 화면. 메인 화면에서 보낼 화면을 선택하세요." : !string.IsNullOrEmpty(vdcPath) ? "설치 도구 준비됨 · 공식 설치 창에서 드라이버를 설치한 후 화면 확장을 적용하세요." : "현재 화면 1개 · 확장 화면이 필요하면 아래 설치 도구를 준비하세요.";
            usbStatus.Text = AdbBridge.Find() == null ? "USB 연결 도구 준비 필요 · 아래 약관 확인 후 다운로드하세요." : "USB 연결 도구 준비됨 · Android의 USB 디버깅 승인 후 바로 연결할 수 있습니다.";
            // Reading firewall state may throw; the catch keeps refresh working and shows a
            // readable message instead of failing the dialog.
            try { bool enabled = FirewallSetup.IsEnabled(networkChoice.SelectedItem as NetworkChoice, ""); wifiStatus.Text = (enabled ? "이 프로그램의 Wi-Fi 허용 규칙: 설정됨" : "이 프로그램의 Wi-Fi 허용 규칙: 설정 필요") + "\n현재 Windows 네트워크: " + FirewallSetup.CurrentProfileDescription(); }
            catch (Exception) { wifiStatus.Text = "Windows 방화벽 상태를 읽지 못했습니다. Windows 네트워크 설정을 확인하세요."; }
            // Status is refreshed first so button states use the new vdcPath.
            UpdateActions();
        }
        private void UpdateActions()
        {
            // Download is enabled only when idle, no tool is found and consent is checked.
            bool usbReady = AdbBridge.Find() != null; prepareUsb.Enabled = !busy && !usbReady && sdkConsent.Checked;
            // The label explains why the button is disabled: either the tool is ready or consent
            // is still missing.
            prepareUsb.Text = usbReady ? "USB 연결 도구 준비됨" : sdkConsent.Checked ? "USB 연결 도구 다운로드" : "약관 동의 후 다운로드";
            prepareUsb.BackColor = prepareUsb.Enabled ? accent : Color.FromArgb(230, 235, 242);
            prepareUsb.ForeColor = prepareUsb.Enabled ? Color.White : muted;
            // Consent is locked during operations and once the tool exists, since it then has no
            // effect.
            sdkConsent.Enabled = !busy && !usbReady;
            prepareMonitor.Enabled = !busy;
            // Requires both a known path and an existing file, the same test the click handler
            // repeats.
            openMonitor.Enabled = !busy && !string.IsNullOrEmpty(vdcPath) && File.Exists(vdcPath);
            allowWifi.Enabled = !busy; removeWifi.Enabled = !busy;
        }
        private void ApplyExtend()
        {
            // Calls SetDisplayConfig with zero paths and modes and null arrays, so only the flags
            // given here take effect; any nonzero return is treated as failure and shown with its
            // code.
            int result = SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, 4 | 128);
            if (result != 0) throw new InvalidOperationException("화면 확장을 적용하지 못했습니다. 드라이버 설치 상태를 확인하거나 Windows 화면 배치에서 '확장'을 선택하세요. (코드 " + result + ")");
            operationStatus.Text = "화면 확장을 적용했습니다. 닫기 후 메인 화면에서 새로 고침을 누르세요.";
            // Refreshes so the screen count in the monitor status reflects the change.
            RefreshStatus();
        }
        private void TryAction(Action action)
        {
            // Errors are shown in red on the status line and not rethrown, so a failed action
            // leaves the dialog open and usable.
            try { action(); }
            catch (Exception ex) { operationStatus.ForeColor = Color.FromArgb(190, 40, 45); operationStatus.Text = ex.Message; }
        }
        private void Open(string target)
        {
            // Shell execution lets a settings URI or a web page open in its registered handler;
            // failures go through TryAction.
            TryAction(delegate { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); });
        }

        /// <summary>
        /// Native display configuration call from user32, used only by ApplyExtend.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SetDisplayConfig(uint paths, IntPtr pathArray, uint modes, IntPtr modeArray, uint flags);
    }
}
