/*
 * Runs a step-by-step connection wizard inside the main form. RenderStep clears the content panel,
 * updates the step rail, step counter and illustration, then dispatches on flow.Step to a Build
 * method that refills the panel through small factory helpers. User actions change shared form
 * fields such as flow, selectedNetwork, allowedPeer, cableConfirmed, sameWifiConfirmed and the
 * quickSession flags, then either call ApplyEvidence, UpdatePageStatus and UpdateNavigation or
 * rebuild the whole step. Sizes are scaled from 96-DPI design pixels, and a DPI change queues one
 * deferred reflow. When the viewer starts receiving a new session, the form can hide itself to the
 * tray.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TabletBridge
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Removes the window and its taskbar button while the tray icon stays visible, with a
        /// tooltip that differs between an active screen session and waiting for a saved tablet. It
        /// does nothing while closing or after disposal, so a late call never touches a disposed
        /// form.
        /// </summary>
        private void HideToTray(bool connected)
        {
            if (closing || IsDisposed) return;
            tray.Text = connected ? "TabletBridge · 태블릿 화면 연결 중" : "TabletBridge · 저장된 태블릿 연결 대기";
            tray.Visible = true;
            ShowInTaskbar = false;
            Hide();
        }

        /// <summary>
        /// Hides at most once per session number, because the session must be strictly greater than
        /// the last one auto-hidden. It refuses while busy or while any owned dialog is visible, so
        /// a running operation or open prompt keeps the window on screen. Example: if
        /// lastAutoTraySession is 3 and session 4 is receiving, it hides and records 4. A later
        /// call with 4 returns false.
        /// </summary>
        internal bool AutoHideForViewerSession(long session, bool receiving)
        {
            if (!receiving || session <= lastAutoTraySession || closing || busy ||
                OwnedForms.Any(f => f.Visible)) return false;
            lastAutoTraySession = session;
            HideToTray(true);
            return true;
        }

        private void ObserveViewerSession()
        {
            // Does nothing when no server exists.
            if (server != null) AutoHideForViewerSession(server.ReceivingSession, server.ViewerReceiving);
        }

        /// <summary>
        /// Scales a 96-DPI design size to the current layout DPI, rounds it, and clamps it to at
        /// least 1. Example: 40 at 144 DPI gives 40 × 1.5 = 60, and 0 becomes 1.
        /// </summary>
        private int Px(int value) { return Math.Max(1, (int)Math.Round(value * currentLayoutDpi / 96d)); }

        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            QueueMainLayout();
        }

        private void QueueMainLayout()
        {
            // The pending flag collapses a burst of DPI changes into one posted reflow. A created
            // handle is required because BeginInvoke needs one.
            if (!layoutReady || !IsHandleCreated || IsDisposed || dpiRefreshPending) return;
            dpiRefreshPending = true;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    // The flag is cleared before any early return so later DPI changes can queue
                    // again. Minimized or maximized windows skip the rebuild.
                    dpiRefreshPending = false;
                    if (IsDisposed || closing || WindowState != FormWindowState.Normal) return;
                    Reflow(); RenderStep(); Invalidate(true);
                });
            }
            catch (InvalidOperationException) { dpiRefreshPending = false; }
        }

        /// <summary>
        /// Stops while arrangingMain is set or before the page and columns exist. Below 850 pixels
        /// of client width the illustration hides and the text column takes the whole row. Below
        /// 720 the step rail also hides. Example: at 800 wide the illustration is hidden and the
        /// rail is shown.
        /// </summary>
        private void Reflow()
        {
            if (mainPage == null || cardColumns == null || arrangingMain) return;
            if (layoutReady) ApplyMainLayout();
            bool narrow = ClientSize.Width < 850;
            illustration.Visible = !narrow;
            // The two column widths add up to 100 in both layouts.
            cardColumns.ColumnStyles[0].Width = narrow ? 100 : 64;
            cardColumns.ColumnStyles[1].Width = narrow ? 0 : 36;
            rail.Visible = ClientSize.Width >= 720;
            // Navigation is measured and content widths are refitted after visibility changes, so
            // both use the final column sizes.
            MeasureNavigation();
            FitContent();
        }

        private void Style(Button b, bool primary)
        {
            b.Height = Px(40); b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = primary ? WizardTheme.Accent : WizardTheme.Line;
            b.BackColor = primary ? WizardTheme.Accent : Color.White;
            b.ForeColor = primary ? Color.White : WizardTheme.Ink;
            b.Cursor = Cursors.Hand;
            b.Margin = new Padding(5, 8, 0, 0);
            DpiFonts.Use(b, 11f, FontStyle.Bold);
        }
        private Label TextBlock(string text, float size, bool bold)
        {
            Label l = new Label { Text = text, AutoSize = true, ForeColor = bold ? WizardTheme.Ink : WizardTheme.Muted,
                Margin = new Padding(0, 0, 0, 14) };
            DpiFonts.Use(l, size, bold ? FontStyle.Bold : FontStyle.Regular); content.Controls.Add(l); return l;
        }
        /// <summary>
        /// Style overwrites the height with Px(40) and the margin with (5,8,0,0), so the margin is
        /// set again afterwards. The height stays at Px(40) and the width at Px(340).
        /// </summary>
        private Button Action(string text, EventHandler handler, bool primary = false)
        {
            Button b = new Button { Text = text, AutoSize = false, Width = Px(340), Height = Px(41), Margin=new Padding(0,1,0,13) };
            Style(b, primary);
            b.Margin = new Padding(0, 1, 0, 13);
            b.Click += handler; content.Controls.Add(b); return b;
        }
        private CheckBox Check(string text, bool value, EventHandler changed, string name)
        {
            CheckBox box = new CheckBox {
                Text = text, Checked = value, AutoSize = false, Height = Px(49),
                Margin = new Padding(0, 0, 0, 12), Name = name };
            box.CheckedChanged += changed; content.Controls.Add(box); return box;
        }
        /// <summary>
        /// Adds the two status labels at the current end of the panel, so where they appear within
        /// a step depends on when this is called. SetStatus does nothing until they exist.
        /// </summary>
        private void Status()
        {
            statusTitle = TextBlock("", 11f, true); statusTitle.Name = "stepStatus";
            statusTitle.Margin = new Padding(0, 10, 0, 7);
            statusDetail = TextBlock("", 9f, false); statusDetail.Name = "stepStatusDetail";
        }

        /// <summary>
        /// Chooses the leading glyph and colour with ready taking precedence over error. If both
        /// are true, the line shows the check mark in the accent colour. Widths are refitted
        /// because new detail text can change how labels wrap.
        /// </summary>
        private void SetStatus(string heading, string detail, bool ready, bool error)
        {
            if (statusTitle == null) return;
            statusTitle.Text = (ready ? "✓  " : error ? "!  " : "●  ") + heading;
            statusTitle.ForeColor = ready ? WizardTheme.Accent : error ? Color.FromArgb(185, 61, 52) : Color.FromArgb(128, 109, 55);
            statusDetail.Text = detail; FitContent();
        }

        private ChoiceCard Choice(string heading, string description, string badge, bool selected, string name, EventHandler handler)
        {
            ChoiceCard c = new ChoiceCard { Height = Px(100), Margin = new Padding(0, 0, 0, Px(12)), Heading = heading,
                Description = description, Badge = badge, Selected = selected, Name = name, AccessibleName = heading, Text = heading };
            c.Click += handler; content.Controls.Add(c); return c;
        }
        /// <summary>
        /// The width is the panel width minus Px(22), but never less than Px(180). Labels also get
        /// a maximum width with unlimited height, so auto-sized labels wrap at that width instead
        /// of growing sideways. Example: a 500-pixel panel at 96 DPI gives 478.
        /// </summary>
        private void FitContent()
        {
            int width = Math.Max(Px(180), content.ClientSize.Width - Px(22));
            foreach (Control control in content.Controls)
                if (control is Label) { control.MaximumSize = new Size(width, 0); control.Width = width; }
                else control.Width = width;
        }

        /// <summary>
        /// Controls are removed from index 0 and disposed one at a time, so the previous step's
        /// handlers and handles are released. The cached references are then set to null, which
        /// makes SetStatus and UpdateConsent skip until the new step recreates them.
        /// </summary>
        private void RenderStep()
        {
            content.SuspendLayout();
            while (content.Controls.Count > 0)
            {
                Control c = content.Controls[0]; content.Controls.RemoveAt(0); c.Dispose();
            }
            statusTitle = statusDetail = codeLabel = null; actionButton = null;
            consent = null; screenList = networkList = null; notice = "";
            // Every kind except Usb uses the three-stage app route. Usb counts all six flow steps.
            // Example: Usb at step value 2 shows STEP 03 / 06.
            rail.AppMode = flow.Kind != ConnectionKind.Usb;
            rail.Step = rail.AppMode ? AppStage() : (int)flow.Step; rail.Route = rail.AppMode ? "태블릿 앱 연결" : "USB 브라우저 연결";
            rail.Invalidate();
            stepLabel.Text = flow.Step == FlowStep.Connected ? "연결됨" : rail.AppMode ? "STEP " + (AppStage() + 1).ToString("00") + " / 03" : "STEP " + ((int)flow.Step + 1).ToString("00") + " / 06";
            illustration.Scene = flow.Kind == ConnectionKind.Usb ? "cable" : "network";
            switch (flow.Step)
            {
                case FlowStep.Method: BuildMethod(); break;
                case FlowStep.Prepare: BuildPrepare(); break;
                case FlowStep.Attach: BuildAttach(); break;
                case FlowStep.Authorize: BuildAuthorize(); break;
                case FlowStep.Display: BuildDisplay(); break;
                case FlowStep.Pair: BuildPair(); break;
                case FlowStep.Connected: BuildConnected(); break;
            }
            // Fonts are applied after the Build method so newly created controls get the current
            // DPI. Widths are fitted after ResumeLayout so they use the final panel size.
            DpiFonts.Apply(this, currentLayoutDpi);
            content.ResumeLayout(true); FitContent(); UpdatePageStatus(); UpdateNavigation();
        }

        /// <summary>
        /// RenderStep resets notice, so the earlier footer text and colour are put back afterwards,
        /// but only when a notice existed.
        /// </summary>
        private void RenderKeepingNotice()
        {
            string saved = notice; Color color = footerHint.ForeColor; RenderStep();
            if (saved.Length > 0) { notice = saved; footerHint.Text = saved; footerHint.ForeColor = color; }
        }

        private void Head(string heading, string detail, string scene, string caption)
        {
            title.Text = heading; subtitle.Text = detail;
            illustration.Scene = scene; illustration.Caption = caption; illustration.Invalidate();
        }

        private void BuildMethod()
        {
            Head("PC와 태블릿 연결 설정", "이 창에서는 PC를 준비합니다. 태블릿에서는 TabletBridge 앱을 여세요.", "method", "태블릿 연결");
            Action("태블릿 앱으로 연결", delegate { ShowAppPreparation(); }, true);
            TextBlock("Wi-Fi와 USB 테더링은 같은 태블릿 앱으로 연결합니다.", 11f, false);
            // This route stops the server, clears the quick-session flags, resets the flow,
            // selects Usb and advances straight past the method step.
            Action("USB 브라우저 연결", delegate { StopServer(false); quickSession = quickPending = false; flow.Reset(); flow.SelectKind(ConnectionKind.Usb); flow.GoNext(); ApplyEvidence(); RenderStep(); }, false);
            TextBlock("USB 디버깅을 켜고 브라우저로 연결하는 방법입니다.", 10f, false);
            // The forget-all action appears only while a remembered profile is enabled. After
            // confirmation it stops the server, forgets all devices, unregisters startup and
            // returns to app preparation.
            if (remembered.Profile.Enabled)
            {
                Action("저장된 태블릿 모두 해제", delegate
                {
                    if (DpiMessage.Show(this, "저장된 태블릿 연결 권한을 모두 해제할까요?", "기기 해제", MessageBoxButtons.YesNo, MessageBoxIcon.None) == DialogResult.Yes)
                    { StopServer(false); quickSession = quickPending = false; remembered.ForgetAll(); RegisterStartup(false); ShowAppPreparation(); }
                }, false);
            }
        }
        /// <summary>
        /// Route-specific evidence is cleared and discoveryGeneration is bumped only when the kind
        /// actually changes. Reselecting the same route keeps the confirmations.
        /// </summary>
        private void SelectRoute(ConnectionKind kind)
        {
            quickSession = quickPending = false;
            if (flow.Kind != kind) { discoveryGeneration++; currentUsb = new UsbDeviceStatus { State = UsbDeviceState.None }; cableConfirmed = sameWifiConfirmed = false; selectedNetwork = null; selectedScreen = null; }
            flow.SelectKind(kind); RenderStep();
        }

        /// <summary>
        /// Picks the first network of the requested type and clears any typed peer address. The
        /// network is marked as confirmed only if such a network exists. The notice is shown after
        /// RenderStep because RenderStep clears notices.
        /// </summary>
        private void SelectNetworkMethod(bool usb)
        {
            quickSession = quickPending = false;
            preferUsbNetwork = usb; allowedPeer = "";
            selectedNetwork = networks.FirstOrDefault(n => n.UsbNetwork == usb);
            sameWifiConfirmed = selectedNetwork != null;
            ApplyEvidence(); RenderStep();
            if (selectedNetwork == null) ShowNotice(usb ? "태블릿에서 USB 테더링을 켠 뒤 ‘네트워크 새로 고침’을 누르세요." : "Wi-Fi 또는 LAN 연결을 확인한 뒤 ‘네트워크 새로 고침’을 누르세요.", false);
        }
        private void BuildPrepare()
        {
            if (flow.Kind == ConnectionKind.Usb)
            {
                Head("먼저 PC를 준비할게요", "필요한 연결 도구는 이 PC에 한 번만 준비하면 됩니다.", "prepare", "PC 도구 준비");
                // When tools are ready, no consent box or action button is built, so actionButton
                // stays null and UpdateConsent returns early.
                if (flow.ToolsReady)
                {
                    TextBlock("PC 연결 도구가 준비되어 있어요.", 13f, true);
                    TextBlock("추가 설치 없이 다음 단계로 이동할 수 있습니다.", 10f, false);
                }
                else
                {
                    TextBlock("태블릿과 통신할 PC 도구를 준비하세요.", 12f, true);
                    TextBlock("케이블은 다음 단계에서 연결합니다.\n이미 꽂았다면 그대로 두어도 됩니다.", 10f, false);
                    LinkLabel terms = new LinkLabel { Text = "Google Android SDK 이용약관 보기", AutoSize = true, Margin = new Padding(0, 0, 0, 10), Name = "sdkTerms" };
                    terms.LinkClicked += delegate { Open("https://developer.android.com/studio/terms"); };
                    content.Controls.Add(terms);
                    consent = Check("Google SDK 이용약관을 확인했고 동의합니다.", licenseAccepted,
                        (sender, e) => { licenseAccepted = ((CheckBox)sender).Checked; UpdateConsent(); }, "sdkConsent");
                    // The step is re-rendered after preparation so a changed ToolsReady state
                    // shows, while the final notice is kept.
                    actionButton = Action("PC 연결 도구 준비하기", async delegate { await PrepareAdbAsync(); RenderKeepingNotice(); }, true);
                    actionButton.Name = "prepareUsb";
                    UpdateConsent();
                }
                Status();
            }
            else
            {
                Head("이 PC의 연결 준비", "이 창에서 PC를 준비한 뒤, 태블릿에서 앱을 열어 연결합니다.", "network", "PC 연결 준비");
                // Keeps the highlighted method card in line with a network chosen earlier.
                if (selectedNetwork != null) preferUsbNetwork = selectedNetwork.UsbNetwork;
                TableLayoutPanel methodChoice = new TableLayoutPanel { Height = Px(100), Margin = new Padding(0, 0, 0, Px(12)), ColumnCount = 2, RowCount = 1, Name = "connectionMethods" };
                methodChoice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); methodChoice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                ChoiceCard wifi = new ChoiceCard { Dock = DockStyle.Fill, Heading = "Wi-Fi", Description = "같은 공유기 · PC 핫스팟", Selected = !preferUsbNetwork, Name = "wifiMethod", AccessibleName = "Wi-Fi로 연결",
                    Margin = new Padding(0, 0, Px(6), 0) };
                ChoiceCard usb = new ChoiceCard { Dock = DockStyle.Fill, Heading = "USB 테더링", Description = "케이블 연결 후 태블릿에서 켜기", Selected = preferUsbNetwork, Name = "usbTetherMethod", AccessibleName = "USB 테더링으로 연결",
                    Margin = new Padding(Px(6), 0, 0, 0) };
                wifi.Click += delegate { SelectNetworkMethod(false); }; usb.Click += delegate { SelectNetworkMethod(true); };
                methodChoice.Controls.Add(wifi, 0, 0); methodChoice.Controls.Add(usb, 1, 0); content.Controls.Add(methodChoice);
                TextBlock(preferUsbNetwork
                    ? "태블릿과 PC를 USB 케이블로 연결하고, 태블릿 설정에서 USB 테더링을 켜세요. USB 디버깅은 필요하지 않습니다."
                    : "PC와 태블릿을 같은 Wi-Fi에 연결하세요. PC가 LAN으로 연결되어 있어도 같은 공유기라면 사용할 수 있습니다.", 11f, false);
                TextBlock("이 PC의 네트워크 · 아래 IP는 PC 주소입니다", 11f, true);
                networkList = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Height = 35,
                    Margin = new Padding(0, 0, 0, 15), Name = "networkChoice" };
                // Only networks of the chosen type are listed. The earlier choice is looked up by
                // Address in the full network list.
                foreach (NetworkChoice n in networks.Where(n => n.UsbNetwork == preferUsbNetwork)) networkList.Items.Add(n);
                if (selectedNetwork != null) networkList.SelectedItem = networks.FirstOrDefault(n => n.Address == selectedNetwork.Address);
                // The handler is attached after the initial selection, so building the list does
                // not fire it or clear the quick-session flags.
                networkList.SelectedIndexChanged += delegate { selectedNetwork = networkList.SelectedItem as NetworkChoice; sameWifiConfirmed = selectedNetwork != null; quickSession = quickPending = false; ApplyEvidence(); UpdatePageStatus(); UpdateNavigation(); };
                content.Controls.Add(networkList);
                Action("네트워크 새로 고침", delegate { RefreshNetworks(); RenderStep(); }, false);
                Status();
                LinkLabel advanced = new LinkLabel { Text = appAdvanced ? "추가 설정 닫기" : "추가 연결 설정", AutoSize = true,
                    Margin = new Padding(0, 16, 0, 12), Name = "advancedConnection" };
                advanced.LinkClicked += delegate { appAdvanced = !appAdvanced; RenderStep(); }; content.Controls.Add(advanced);
                if (appAdvanced)
                {
                    TextBlock("회사 네트워크에서 태블릿의 서브넷이 다르면 IP 주소를 입력하세요.", 10f, false);
                    TextBox peer = new TextBox { Text = allowedPeer, Name = "tabletPeer", Margin = new Padding(0, 0, 0, 12) };
                    // The address is stored only when NetworkAccess.Peer accepts it. An
                    // ArgumentException becomes an error notice and leaves allowedPeer unchanged.
                    peer.Validated += delegate { try { allowedPeer = NetworkAccess.Peer(peer.Text); ApplyEvidence(); UpdatePageStatus(); UpdateNavigation(); } catch (ArgumentException ex) { ShowNotice(ex.Message, true); } };
                    content.Controls.Add(peer);
                    Action("다른 연결 방법 · 저장된 기기", delegate { flow.Reset(); flow.SelectKind(ConnectionKind.Wifi); RenderStep(); }, false);
                }
            }
        }

        /// <summary>
        /// Applies only on the Usb prepare step while its button exists. The button is enabled only
        /// when the terms are accepted and nothing is busy, and its colours are set to match that
        /// state.
        /// </summary>
        private void UpdateConsent()
        {
            if (actionButton == null || flow.Step != FlowStep.Prepare || flow.Kind != ConnectionKind.Usb) return;
            actionButton.Enabled = licenseAccepted && !busy;
            actionButton.BackColor = actionButton.Enabled ? WizardTheme.Accent : WizardTheme.Line;
            actionButton.ForeColor = actionButton.Enabled ? Color.White : WizardTheme.Muted;
        }

        private void BuildAttach()
        {
            if (flow.Kind == ConnectionKind.Usb)
            {
                Head("지금 태블릿을 PC에 연결하세요", "데이터 USB 케이블을 꽂고 태블릿의 잠금을 풀어주세요.", "cable", "지금 케이블을 꽂으세요");
                TextBlock("1. 케이블 한쪽은 PC에 꽂으세요.\n2. 다른 쪽은 태블릿에 꽂으세요.\n3. 태블릿 화면의 잠금을 풀어주세요.", 12f, true);
                TextBlock("충전만 되는 케이블은 사용할 수 없어요.\n화면이 아직 보이지 않아도 정상입니다.", 10f, false);
                // The checkbox records the user's own confirmation, because attaching does not
                // require the device to be detected yet.
                Check("케이블을 연결하고 태블릿 잠금을 풀었어요.", cableConfirmed,
                    (sender, e) => { cableConfirmed = ((CheckBox)sender).Checked; ApplyEvidence(); UpdatePageStatus(); UpdateNavigation(); }, "cableConfirmed");
                Status();
                TextBlock("기기가 아직 감지되지 않아도 케이블을 꽂았다면 체크 후 다음으로 가세요. 다음 화면에서 태블릿의 사용 승인을 확인합니다.", 9f, false);
            }
            else
            {
                // Both non-Usb kinds share this page, and the text switches between USB tethering
                // and same Wi-Fi.
                bool usb = flow.Kind == ConnectionKind.UsbNetwork;
                Head(usb ? "태블릿의 USB 네트워크를 확인하세요" : "태블릿을 같은 Wi-Fi에 연결하세요",
                     usb ? "USB 테더링으로 PC와 직접 연결합니다." : "지금 태블릿의 설정에서 Wi-Fi를 선택해주세요.", "network", usb ? "USB 테더링 확인" : "같은 공유기에 연결");
                TextBlock(usb ? "데이터 USB 케이블을 연결하고 USB 테더링을 켜세요." : "태블릿에서 설정 → Wi-Fi를 여세요.", 13f, true);
                TextBlock(usb ? "태블릿 설정 → 핫스팟 및 테더링 → USB 테더링을 켜세요.\nUSB 디버깅이나 개발자 옵션은 필요하지 않습니다."
                                 : "PC가 사용하는 공유기 또는 PC의 모바일 핫스팟에 연결하세요.\nPC가 유선 LAN이라면 그 공유기의 Wi-Fi에 연결하면 됩니다.", 10f, false);
                if (selectedNetwork != null) TextBlock("PC에서 감지한 네트워크\n" + selectedNetwork.NetworkName, 11f, true);
                TextBlock(usb ? "Windows의 현재 네트워크 종류를 유지한 채 사용할 수 있습니다. 테더링 메뉴 이름은 Lenovo 설정에 따라 다를 수 있습니다." : "PC의 연결 이름은 태블릿 Wi-Fi 이름과 다를 수 있어요. 같은 공유기의 Wi-Fi를 선택하세요.", 9f, false);
                Check(usb ? "USB 테더링을 켜서 PC에 USB 네트워크가 표시돼요." : "태블릿을 같은 공유기의 Wi-Fi에 연결했어요.",
                    sameWifiConfirmed, (sender, e) => { sameWifiConfirmed = ((CheckBox)sender).Checked; ApplyEvidence(); UpdatePageStatus(); UpdateNavigation(); }, "sameWifiConfirmed");
                Status(); TextBlock(usb ? "다음 단계에서 이 USB 네트워크의 Windows 연결 허용을 확인합니다." : "이 체크는 사용자가 직접 확인하는 항목입니다. 태블릿이 같은 Wi-Fi에 있는지는 PC에서 미리 확인할 수 없어요.", 9f, false);
            }
        }

        private void BuildAuthorize()
        {
            // The Usb branch returns early, so the network-permission controls below are built
            // only for the app routes.
            if (flow.Kind == ConnectionKind.Usb)
            {
                Head("태블릿에서 이 PC를 허용하세요", "태블릿의 USB 디버깅과 PC 연결 허용을 확인하세요.", "authorize", "태블릿에서 허용 누르기");
                TextBlock("태블릿의 USB 디버깅 승인 창에서 이 PC를 허용하세요.", 12f, true);
                Status(); Action("USB 디버깅 설정 방법 보기", delegate { ShowUsbHelp(); }, false);
                Action("승인 상태 다시 확인", async delegate { await RefreshCableAuthorizationAsync(true); }, false);
                return;
            }
            Head("이 연결에서 태블릿을 허용하세요", "개인·공용·회사 도메인 네트워크의 현재 설정을 유지합니다.", "network", "선택한 PC 연결 허용");
            if (selectedNetwork != null) TextBlock("선택한 연결\n" + selectedNetwork, 11f, true);
            TextBlock("현재 프로그램과 선택한 PC 네트워크에만 연결을 허용합니다. 아래 버튼을 누른 뒤 Windows 권한 요청을 확인하세요.", 10f, false);
            TextBlock("허용할 태블릿의 IP 주소", 10f, true);
            TextBox peer = new TextBox { Text = allowedPeer, Name = "allowedTabletAddress", Margin = new Padding(0, 0, 0, Px(10)) };
            // Unlike the prepare step's field, this one stores the trimmed text on every keystroke
            // without validation.
            peer.TextChanged += delegate { allowedPeer = peer.Text.Trim(); ApplyEvidence(); UpdatePageStatus(); UpdateNavigation(); };
            content.Controls.Add(peer); TextBlock("태블릿 설정의 Wi-Fi 연결 상세 정보에서 확인합니다. 같은 네트워크면 비워 두세요. 회사에서 PC 유선망과 태블릿 Wi-Fi가 분리되어 있을 때만 입력합니다.", 9f, false);
            // After configuring access, the step is rebuilt while the resulting notice is kept.
            actionButton = Action("이 PC에서 네트워크 연결 허용", async delegate { await ConfigureNetworkAccessAsync(); RenderKeepingNotice(); }, true);
            // Re-checking refreshes the network list and evidence before rebuilding, so the status
            // reflects the current adapters.
            Action("연결 허용 상태 다시 확인", delegate { RefreshNetworks(); ApplyEvidence(); RenderStep(); }, false);
            Status();
            TextBlock("회사 정책에서 기기 간 통신이나 로컬 방화벽 규칙을 막는 경우에는 IT 관리자의 허용이 필요합니다. PC 자동 검색이 막혀도 다음 단계에서 PC 주소를 직접 입력할 수 있습니다.", 9f, false);
        }
    }
}
