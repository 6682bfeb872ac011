/*
 * Builds the wizard pages for choosing the display, pairing and the live session, and keeps the
 * status line and navigation buttons in step with the current state. Each Build method adds
 * controls to content through the Head, TextBlock, Choice and Action helpers. Button callbacks
 * change shared fields such as extended, selectedScreen, selectedDisplayId and selectedNetwork.
 * They then call ApplyEvidence, which recomputes the flow's readiness flags from those fields.
 * Finally they call RenderStep to rebuild the page. UpdatePageStatus and UpdateNavigation only
 * read flow and these fields, so ApplyEvidence has to run before them for their text and enabled
 * states to be current.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TabletBridge
{
    sealed partial class MainForm : Form {
        /// <summary>
        /// Builds the display step, which has a mode choice, display preparation actions, the list
        /// of eligible displays (or a fallback when there are none) and two preparation routes that
        /// are always shown.
        /// </summary>
        void BuildDisplay() {
            Head("PC에서 태블릿으로 보낼 화면", "아래 모니터 번호와 해상도는 이 PC에 등록된 화면 정보입니다.", "display", "태블릿 전용 화면 선택");
            // Both mode choices clear selectedScreen, so the rebuilt page picks the display again
            // from the list that is eligible for the new mode. Leaving mirror mode also clears
            // selectedDisplayId, so a physical display picked there does not keep the display
            // control's own target from being chosen.
            Choice("태블릿용 새 화면", "이 PC에 추가 화면을 만들고 태블릿에 표시합니다.", "추천", extended, "modeExtend", delegate { if (!extended) selectedDisplayId = ""; extended = true; selectedScreen = null; ApplyEvidence(); RenderStep(); }); Choice("PC 화면 표시", "아래에서 고른 PC 화면을 태블릿에 그대로 표시합니다.", "", !extended, "modeMirror", delegate { extended = false; selectedScreen = null; ApplyEvidence(); RenderStep(); });
            // The prepare button appears only in extended mode while DisplayControl is not
            // current; its label depends on whether the control is already installed.
            if (extended && !DisplayControl.Current) {
                string label = DisplayControl.Installed ? "가상 화면 제어 업데이트" : "가상 화면 자동 연결·해제 준비";
                Action(label, async delegate { await PrepareDisplayAsync(); RenderStep(); }, true);
                TextBlock("이 PC에 한 번만 준비합니다. 태블릿 연결이 끝나면 Windows의 추가 디스플레이도 해제됩니다.", 10f, false);
            } else if (extended) Action("가상 화면 제어 다시 준비", async delegate { await PrepareDisplayAsync(); RenderStep(); });
            var usable = DisplayTopology.Eligible(DisplayTopology.GetDisplays(), extended); screenCount = Screen.AllScreens.Length;
            if (usable.Length > 0) {
                // The selection is resolved in order: matching device name, then matching stable
                // id, then a default. For example, if the saved device has vanished but its
                // StableId is still listed, that entry is kept.
                var chosen = usable.FirstOrDefault(d => d.Device == selectedScreen) ??
                    usable.FirstOrDefault(d => d.StableId == selectedDisplayId);
                // With no match, extended mode takes the first eligible display, while mirror mode
                // prefers the primary display and otherwise takes the first.
                if (chosen == null) chosen = extended ? usable[0] :
                    (usable.FirstOrDefault(d => d.Primary) ?? usable[0]);
                // Writing both identifiers back keeps ApplyEvidence's lookup, which matches device
                // and stable id, in agreement with the visible selection.
                selectedScreen = chosen.Device; selectedDisplayId = chosen.StableId;
                screenList = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Name = "screenChoice", Margin = new Padding(0, 0, 0, Px(12)) };
                foreach (var display in usable) screenList.Items.Add(display);
                screenList.SelectedItem = chosen;
                // Changing the selection refreshes evidence, status and navigation without calling
                // RenderStep, so the combo box stays in place and keeps focus.
                screenList.SelectedIndexChanged += delegate {
                    var d = screenList.SelectedItem as DisplayChoice; if (d != null) { selectedScreen = d.Device; selectedDisplayId = d.StableId; }
                    ApplyEvidence(); UpdatePageStatus(); UpdateNavigation(); }; content.Controls.Add(screenList);
                Action("화면 위치 · 배율 설정", delegate { Open("ms-settings:display"); });
            }
            else { if (extended && DisplayControl.Installed && (string.IsNullOrEmpty(selectedDisplayId) || DisplayControl.OwnsTarget(selectedDisplayId))) { if (string.IsNullOrEmpty(selectedDisplayId)) selectedDisplayId = "mtt:auto"; selectedScreen = null; TextBlock(DisplayControl.Current ? "태블릿용 화면 준비 완료" : "가상 화면 제어 업데이트가 필요합니다", 13f, true); TextBlock("태블릿이 연결될 때 새 화면이 켜지고, 연결 종료 시 Windows에서도 해제됩니다.", 11f, false); Action("PC 화면 위치 · 배율 설정", delegate { Open("ms-settings:display"); }); } else { selectedScreen = null; TextBlock("확장 화면을 사용하려면 태블릿용 가상 디스플레이를 추가하세요.", 10f, true);
                // The label depends on whether vdc is found, and if it is not, whether a cached
                // archive exists.
                string label = SetupService.FindVdc() == null ? (SetupService.FindCachedVdcArchive() == null ? "가상 화면 설치 도구 준비" : "가상 화면 설치 도구 준비 · 저장 파일 사용") : "가상 화면 드라이버 관리";
                // The button is captured when clicked, and SetBusy(false) is skipped if that
                // button was disposed during the call. RenderStep always runs afterwards to show
                // the new driver state.
                actionButton = Action(label, async delegate { Button b = actionButton; SetBusy(true); SetStatus("가상 화면을 준비하고 있어요", "이 단계도 앱 안에서 처리합니다. Windows 권한을 허용해 주세요.", false, false);
                    try {
                        bool done = SetupService.ManageVdcForApp(this);
                        if (!done) SetStatus("가상 화면 준비를 완료하지 못했어요", "Windows 권한 또는 인터넷 상태를 확인한 뒤 다시 시도해 주세요.", false, true);
                    } catch (Exception e) { SetStatus("가상 화면을 준비하지 못했어요", e.Message, false, true); }
                    finally { if (b == null || !b.IsDisposed) SetBusy(false); } RenderStep(); }, true); } }
            // Offline preparation uses the selected display, or the first one eligible for the
            // current mode when none is selected. If there is none it returns before setting busy,
            // and no rebuild happens.
            Action("설치 ZIP에서 준비 · 인터넷 없이", async delegate { var eligible = DisplayTopology.Eligible(DisplayTopology.GetDisplays(), extended); var choice = eligible.FirstOrDefault(d => d.Device == selectedScreen) ?? eligible.FirstOrDefault(); if (choice == null) { SetStatus("연결할 화면을 먼저 선택하세요", "태블릿으로 보낼 화면을 고른 뒤 다시 시도하세요.", false, true); return; } SetBusy(true); SetStatus("설치 ZIP에서 준비하고 있어요", "연결에 쓸 도구를 이미 선택한 ZIP에서 가져옵니다. 인터넷에는 접속하지 않습니다.", false, false);
                try { bool done = SetupService.PreparePackagedToolsForApp(this, choice.Device, extended);
                    if (!done) SetStatus("설치 ZIP에서 준비하지 못했어요", "일치하는 Setup.exe, ZIP과 .parts 파일을 모두 같은 폴더에 두고 다시 시도하세요.", false, true);
                } catch (Exception ex) { SetStatus("설치 ZIP에서 준비하지 못했어요", ex.Message, false, true); }
                finally { SetBusy(false); } RenderStep(); }, false);
            // Prepares the selected display, or the first eligible one when none is selected. When
            // there is none this returns early, which skips both the busy state and RenderStep.
            Action("Windows 확장 모드로 전환 · 다시 찾기", async delegate { var eligible = DisplayTopology.Eligible(DisplayTopology.GetDisplays(), extended); var choice = eligible.FirstOrDefault(d => d.Device == selectedScreen) ?? eligible.FirstOrDefault(); if (choice == null) { SetStatus("준비할 화면을 먼저 선택하세요", "Windows 디스플레이 설정을 연 뒤 다시 시도해 주세요.", false, true); return; }
                SetBusy(true); SetStatus("Windows 확장 모드로 전환하고 있어요", "선택한 화면과 가상 화면 준비를 한 곳에서 처리합니다. Windows 권한을 허용해 주세요.", false, false);
                // A result that is not Ready returns from inside try. The finally block still
                // clears busy, but the RenderStep after the block is skipped.
                try { DisplayResult r = await DisplayControl.PrepareSelectedAsync(choice); StoreDisplayResult(r);
                    if (!r.Ready) { SetStatus(TrayMode.DisplayFailureTitle(r), r.Error ?? "선택한 폴더의 디스플레이 파일을 확인하세요.", false, true); return; }
                    string vdcArgs = "", preferred = r.TargetDisplayId ?? "", current = SetupService.FindVdc();
                    // The vdc arguments are chosen in order: a cached replacement installs into
                    // the packaged directory, a missing tool is installed, a preferred target id
                    // extends, and anything else resets.
                    if (PackagedToolCache.ReplaceNeeded(current)) vdcArgs = "desktop install --target " + PackagedToolCache.VdcInstallDirectory;
                    else if (current == null) vdcArgs = "desktop install";
                    else if (!string.IsNullOrEmpty(preferred)) vdcArgs = "desktop extend";
                    else vdcArgs = "desktop reset";
                    // The tool is the one FindVdc found, or is prepared first when missing, as
                    // ManageVdcForApp does. The modal progress dialog runs it from its folder with
                    // those arguments and the preferred id. It blocks until it closes, so
                    // ApplyPreparedDisplayAsync runs only after it.
                    string tool = current ?? await SetupService.PrepareVdcAsync(new Progress<SetupProgress>(OperationProgressed), lifetime.Token);
                    new Dialogs.ProgressDialog("가상 화면과 디스플레이 준비", null, Path.GetDirectoryName(tool), null, Path.GetFileName(tool), vdcArgs, preferred, false) { UninstallMode = false }.ShowDialog(this);
                    await DisplayControl.ApplyPreparedDisplayAsync(r.TargetDisplayId, "태블릿 연결 시 추가 화면을 켜고, 연결 종료 시 꺼집니다.");
                    // The result is stored again from DisplayControl.Current after applying, so
                    // the success or failure status reflects the state after preparation.
                    StoreDisplayResult(DisplayControl.Current); SetStatus(DisplayControl.Current ? "추가 화면을 준비했어요" : DisplayControl.StatusTitle, DisplayControl.Current ? "이어서 태블릿 연결과 PC 화면 전송을 시작합니다." : "지원 경로가 확인되지 않았습니다. 선택한 폴더의 가상 화면 파일을 확인하세요.", DisplayControl.Current, !DisplayControl.Current);
                } catch (OperationCanceledException) { SetStatus("가상 화면 준비가 취소됐어요", "Windows 권한을 허용한 뒤 다시 시도해 주세요.", false, true); }
                catch (Exception e) { SetStatus("가상 화면 준비를 완료하지 못했어요", e.Message, false, true); }
                finally { SetBusy(false); } RenderStep(); }, false);
            // Recomputes readiness after all the field changes above and before the page status is
            // shown.
            ApplyEvidence(); Status(); }

        /// <summary>
        /// Installs the display control through PrepareDisplayControlAsync, which refreshes the
        /// evidence and rebuilds the step itself, keeping its notice, unless the form is closing.
        /// </summary>
        Task PrepareDisplayAsync() => PrepareDisplayControlAsync();
        /// <summary>
        /// Has three layouts: USB shows the browser and code steps. A network connection with no
        /// server sends the user back to preparation. A network connection with a server shows the
        /// PC name, an optional install address and an optional browser code.
        /// </summary>
        void BuildPair() {
            if (flow.Kind == ConnectionKind.Usb) {
                Head("이제 태블릿에서 화면을 여세요", "태블릿에서 아래 순서대로 진행하면 연결됩니다.", "cable", "태블릿에서 코드 입력"); TextBlock("1  태블릿에 열린 브라우저를 확인하세요.", 12f, true); TextBlock("자동으로 열리지 않았다면 아래 버튼을 누르세요.", 9f, false);
                Action("태블릿 브라우저 다시 열기", delegate { OpenTablet(); });
            } else {
                if (server == null) {
                    Head("태블릿 앱 연결", "PC 준비를 완료하면 태블릿 앱에서 이 PC를 찾을 수 있습니다.", "network", "태블릿 앱 연결");
                    TextBlock("먼저 연결 준비와 보낼 화면을 확인하세요.", 12f, true);
                    Action("연결 준비로 이동", delegate { ShowAppPreparation(); }, true);
                    Action("보낼 화면 선택", delegate {
                        ShowAppPreparation();
                        // Moves forward until the Display step or until CanAdvance is false. It
                        // stops if GoNext leaves the step unchanged, so a step that cannot move
                        // forward cannot loop forever.
                        while (flow.Step < FlowStep.Display && flow.CanAdvance) { FlowStep before = flow.Step; flow.GoNext(); ApplyEvidence(); if (flow.Step == before) break; }
                        RenderStep(); }, false);
                    Status(); return;
                }
                // The install help and its read-only address box only toggle showInstall and
                // rebuild the page; nothing else changes.
                Head("태블릿에서 앱을 여세요", "지금 보고 있는 창은 PC 설정입니다. 태블릿 앱에서 아래 PC를 선택하세요.", "network", "태블릿 앱 연결"); TextBlock("연결할 PC 이름", 11f, true); TextBlock(Environment.MachineName, 20f, true); TextBlock("처음 연결할 때만 PC의 태블릿 연결 요청을 허용하세요.", 11f, false); LinkLabel install = new LinkLabel { Text = showInstall ? "앱 설치 안내 닫기" : "태블릿 앱 설치 안내", AutoSize = true, Name = "tabletInstallHelp", Margin = new Padding(0, 12, 0, 12) }; install.LinkClicked += delegate { showInstall = !showInstall; RenderStep(); }; content.Controls.Add(install); if (showInstall) { TextBlock("이 PC의 연결 주소 · 태블릿 브라우저 주소창에 입력", 11f, true); content.Controls.Add(new TextBox { Text = pairAddress, ReadOnly = true, Name = "tabletSetupAddress", Margin = new Padding(0, 0, 0, 12) }); TextBlock("‘Android 앱 설치’ 후 ‘앱으로 바로 열기’를 누르세요.", 11f, false); }
                // codeLabel is always created but stays hidden unless showBrowser is set. The
                // early return keeps the numbered USB code section below off network pages.
                LinkLabel browser = new LinkLabel { Text = showBrowser ? "브라우저 연결 닫기" : "앱 없이 브라우저로 연결", AutoSize = true, Name = "browserConnection", Margin = new Padding(0, 12, 0, 12) }; browser.LinkClicked += delegate { showBrowser = !showBrowser; RenderStep(); }; content.Controls.Add(browser); codeLabel = TextBlock(FormattedCode(), 30f, true); codeLabel.Name = "connectionCode"; codeLabel.ForeColor = WizardTheme.Accent; codeLabel.Visible = showBrowser; if (showBrowser) TextBlock("태블릿 브라우저에서 " + pairAddress + " 을 열고 코드를 입력하세요.", 11f, false); Status(); return; }
            TextBlock("2  태블릿에 아래 연결 코드를 입력하세요.", 12f, true);
            // The code is shown in a larger bold Consolas font only for USB, where typing it on
            // the tablet is the main step.
            codeLabel = TextBlock(FormattedCode(), 32f, true); DpiFonts.Use(codeLabel, 32f, FontStyle.Bold, "Consolas"); codeLabel.ForeColor = WizardTheme.Accent;
            codeLabel.Name = "connectionCode";
            Status(); LinkLabel help = new LinkLabel { Text = flow.Kind == ConnectionKind.Usb ? "브라우저가 계속 안 열릴 때" : "주소가 열리지 않을 때", AutoSize = true, Margin = new Padding(0, 0, 0, 8) }; help.LinkClicked += delegate { ShowPairHelp(); }; content.Controls.Add(help);
        }
        /// <summary>
        /// An 8-character code is split for reading, so "12345678" becomes "1234 5678". Any other
        /// length, including the empty string when there is no server, shows the dash placeholder.
        /// </summary>
        string FormattedCode() { string code = server == null ? "" : server.PairCode; return code.Length == 8 ? code.Substring(0, 4) + " " + code.Substring(4) : "---- ----"; }

        /// <summary>
        /// A dormant session shows a page for reconnecting later and keeps the saved pairing; an
        /// active session shows usage hints and controls for the session.
        /// </summary>
        void BuildConnected() {
            if (sessionDisplayDormant) {
                Head(sessionEndedExplicitly ? "연결을 종료했습니다" : "태블릿 연결 대기", "PC의 태블릿용 추가 화면은 꺼져 있습니다. 다시 사용할 때 태블릿 앱에서 PC에 연결을 누르세요.", "display", "PC → 태블릿 연결");
                TextBlock("보내는 쪽: 이 PC\n표시하는 쪽: 태블릿", 14f, true);
                TextBlock("저장된 PC와 태블릿 정보는 유지됩니다. 연결 코드를 다시 등록할 필요가 없습니다.", 11f, false);
                // Clears the explicit-end flag and asks the server to accept the next session, so
                // the tablet app can reconnect without a new code.
                Action("PC에서 연결 다시 허용", delegate {
                    sessionEndedExplicitly = false;
                    if (server != null) server.AllowNextSession();
                    ShowNotice("태블릿 앱에서 PC에 연결을 누르세요.", false); RenderStep(); }, true);
            } else {
                Head("연결됨", "태블릿에서 PC 화면을 표시하고 있습니다.", "connected", "태블릿 화면 수신 확인");
                TextBlock(extended ? "태블릿이 새로운 작업 공간이 되었어요." : "태블릿에 PC와 같은 화면이 보여요.", 14f, true);
                TextBlock(extended ? "PC에서 창을 선택한 뒤\nWindows + Shift + ← / →를 눌러\n태블릿 화면 쪽으로 옮겨보세요." : "PC에서 앱을 열거나 화면을 움직여보세요.\n태블릿에서도 같은 화면을 볼 수 있습니다.", 12f, false);
                TextBlock("PC 창은 연결 후 트레이에서 계속 실행됩니다.\n트레이 아이콘을 두 번 누르면 다시 열립니다.", 10f, false);
                // Saving a quick profile is offered only for non-USB connections.
                Action("PC와 태블릿 연결 종료", delegate { EndCurrentSession(); }); Action("화질 · 터치 · 빠른 연결 설정", delegate { OpenConnectionSettings(); }); if (flow.Kind != ConnectionKind.Usb) Action("이 화면 설정 기억하기", delegate { SaveQuickProfile(); ShowNotice("저장된 태블릿 앱에서 코드 없이 다시 연결할 수 있습니다.", false); });
            } Status(); }
        /// <summary>
        /// Joins adapter id and address. Null gives an empty string, so losing a selection also
        /// counts as a change of identity.
        /// </summary>
        static string NetworkIdentity(NetworkChoice n) { return n == null ? "" : n.AdapterId + "|" + n.Address; }
        /// <summary>
        /// Reloads the network list and tries to keep the previous choice; a different result
        /// invalidates the tablet confirmation.
        /// </summary>
        void RefreshNetworks() {
            NetworkChoice previous = selectedNetwork;
            networks = NetworkDiscovery.GetChoices();
            // USB tethering mode keeps only USB network adapters.
            if (flow.Kind == ConnectionKind.UsbNetwork) networks = networks.Where(n => n.UsbNetwork).ToArray();
            // On a first selection it takes the first adapter whose UsbNetwork matches
            // preferUsbNetwork, otherwise it resolves the saved adapter and address. Either path
            // can yield null.
            selectedNetwork = previous == null ? networks.FirstOrDefault(n => n.UsbNetwork == preferUsbNetwork) : NetworkDiscovery.ResolveSaved(networks, previous.AdapterId, previous.Address);
            if (previous != null && NetworkIdentity(previous) != NetworkIdentity(selectedNetwork)) { sameWifiConfirmed = false; flow.DeviceReady = false; }
        }
        /// <summary>
        /// Derives the four readiness flags from the current fields. It does nothing on the Method
        /// step, before a connection kind is in use.
        /// </summary>
        void ApplyEvidence() {
            if (flow.Step == FlowStep.Method) return; bool usb = flow.Kind == ConnectionKind.Usb;
            flow.ToolsReady = usb ? AdbBridge.Find() != null : selectedNetwork != null;
            // For USB, any detected state (Ready, Unauthorized, Offline, Multiple) or the user's
            // cable checkbox counts as attached; authorisation is checked separately in
            // PermissionReady. For networks, the selected network counts once the tablet is
            // confirmed on it, the confirmation a network change clears.
            flow.DeviceReady = usb ? cableConfirmed || currentUsb.State == UsbDeviceState.Ready || currentUsb.State == UsbDeviceState.Unauthorized || currentUsb.State == UsbDeviceState.Offline || currentUsb.State == UsbDeviceState.Multiple : selectedNetwork != null && sameWifiConfirmed;
            flow.PermissionReady = usb ? currentUsb.State == UsbDeviceState.Ready : NetworkAccess.IsReady(selectedNetwork, CheckConnectionPermission(selectedNetwork, allowedPeer));
            // Matches the selected device and also its stable id when one is stored, so a
            // different display that reuses the device name is rejected.
            DisplayChoice chosen = DisplayTopology.GetDisplays().FirstOrDefault(d => d.Device == selectedScreen && (string.IsNullOrEmpty(selectedDisplayId) || d.StableId == selectedDisplayId));
            // && binds tighter than ||. The display is ready when the matched display is eligible,
            // or when extended mode has an installed control that owns the selected id.
            flow.DisplayReady = chosen != null && DisplayTopology.Eligible(new[] { chosen }, extended).Length == 1 || extended && DisplayControl.Installed && DisplayControl.OwnsTarget(selectedDisplayId);
            // With live checks in extended mode, an outdated display control always overrides
            // readiness.
            if (extended && liveChecks && !DisplayControl.Current) flow.DisplayReady = false;
        }
        /// <summary>
        /// Sets the status line from the step and connection kind; each branch returns so that only
        /// one message applies.
        /// </summary>
        void UpdatePageStatus() {
            // A dormant app-route session from the Pair step onwards overrides every step message,
            // and a display close error takes priority over the waiting text. The USB route starts
            // dormant too, but waits for its code, so its pages keep their own status.
            if (server != null && sessionDisplayDormant && flow.Kind != ConnectionKind.Usb && flow.Step >= FlowStep.Pair) {
                if (sessionDisplayCloseError.Length > 0) SetStatus("PC 추가 화면 정리를 확인하세요", sessionDisplayCloseError, false, true);
                else SetStatus(sessionEndedExplicitly ? "PC·태블릿 연결 종료 완료" : "태블릿 앱 연결 대기", "PC의 추가 화면은 꺼져 있습니다. 태블릿 앱에서 PC에 연결을 누르면 다시 켜집니다.", true, false);
                return;
            }
            bool usb = flow.Kind == ConnectionKind.Usb;
            // For network connections, readiness on this step means a network is selected and its
            // connection permission passes.
            if (flow.Step == FlowStep.Prepare) { if (usb) SetStatus(flow.ToolsReady ? "PC 준비가 끝났어요" : "연결 도구 준비를 기다리고 있어요", flow.ToolsReady ? "다음 단계에서 케이블을 연결합니다." : "약관을 확인하고 위 버튼으로 도구를 준비해주세요.", flow.ToolsReady, false); else { bool allowed = selectedNetwork != null && CheckConnectionPermission(selectedNetwork, allowedPeer); SetStatus(selectedNetwork == null ? "사용할 네트워크를 선택하세요" : (allowed ? "태블릿 연결 준비가 됐습니다" : "이 네트워크의 연결을 허용하세요"), selectedNetwork == null ? "Wi-Fi에 연결하거나 USB 테더링을 켠 뒤 새로 고침을 누르세요." : (allowed ? "보낼 화면을 선택하세요." : "아래 ‘연결 허용하고 계속’을 누르세요."), allowed, false); } return; }
            if (flow.Step == FlowStep.Attach) { if (usb) SetStatus(currentUsb.State == UsbDeviceState.Ready ? "이미 태블릿 사용 승인이 되어 있어요" : (flow.DeviceReady ? "케이블 연결을 확인했어요" : "케이블 연결을 기다리고 있어요"), currentUsb.State == UsbDeviceState.Ready ? "다음 단계에서 승인 상태를 확인합니다." : (flow.DeviceReady ? "다음 단계에서 태블릿의 PC 사용 승인을 확인해요." : "꽂은 뒤 위 체크를 선택하면 다음으로 갈 수 있습니다."), flow.DeviceReady, false); else SetStatus(sameWifiConfirmed ? "태블릿 네트워크 연결을 확인했어요" : "태블릿 네트워크를 확인해주세요", sameWifiConfirmed ? "다음 단계에서 Windows 연결을 허용합니다." : (flow.Kind == ConnectionKind.UsbNetwork ? "USB 테더링을 켠 뒤 위 체크를 선택하세요." : "태블릿 설정에서 Wi-Fi를 선택한 뒤 위 체크를 선택하세요."), sameWifiConfirmed, false); return; }
            // The USB status follows the device state. For network connections it also disables
            // actionButton once permission is allowed or while busy, which stops a repeated grant.
            if (flow.Step == FlowStep.Authorize) { if (usb) { switch (currentUsb.State) { case UsbDeviceState.Ready: SetStatus("태블릿의 사용 승인을 확인했어요", "이제 태블릿에 보낼 화면을 고를 수 있습니다.", true, false); break; case UsbDeviceState.Unauthorized: SetStatus("태블릿에서 ‘허용’을 눌러주세요", "태블릿 잠금을 풀고 USB 디버깅 승인 창을 확인하세요. PC가 자동으로 다시 확인합니다.", false, false); break; case UsbDeviceState.Multiple: SetStatus("사용할 태블릿 한 대만 연결해주세요", "다른 Android 기기의 USB 케이블을 빼면 자동으로 다시 확인합니다.", false, true); break; case UsbDeviceState.Offline: SetStatus("태블릿 응답을 기다리고 있어요", "태블릿 잠금을 풀어주세요. 계속 같다면 케이블을 뺐다가 다시 꽂아주세요.", false, false); break; case UsbDeviceState.Error: SetStatus("태블릿 상태를 확인하지 못했어요", currentUsb.Message ?? "케이블과 USB 디버깅을 확인한 뒤 다시 확인하세요.", false, true); break; default: SetStatus("태블릿에서 USB 디버깅을 켜주세요", "태블릿 설정 → 개발자 옵션 → USB 디버깅을 켜세요. 메뉴가 안 보이면 ‘설정 방법 보기’를 눌러주세요.", false, false); break; } }
                else { bool allowed = CheckConnectionPermission(selectedNetwork, allowedPeer); if (flow.PermissionReady) SetStatus("선택한 연결의 허용을 확인했어요", FirewallSetup.DiscoveryEnabled(selectedNetwork, allowedPeer) ? "태블릿 연결과 PC 자동 검색을 사용할 준비가 됐습니다." : "태블릿 연결을 사용할 수 있습니다. 자동 검색이 안 되면 PC 주소를 직접 입력하세요.", true, false); else SetStatus("선택한 연결에서 태블릿을 허용해주세요", "네트워크 종류를 바꾸지 않아도 됩니다. 연결 허용 후 상태를 다시 확인하세요.", false, false); if (actionButton != null) actionButton.Enabled = !busy && !allowed; } return; }
            // Extended mode without an installed control takes priority over the general display
            // message, because OwnsTarget cannot succeed until it is installed.
            if (flow.Step == FlowStep.Display && extended && liveChecks && !DisplayControl.Installed) { SetStatus("가상 화면 자동 해제를 준비하세요", "위 준비 버튼을 누른 뒤 Windows 관리자 권한 창에서 허용하세요. 이 PC에서 한 번만 필요합니다.", false, false); return; }
            if (flow.Step == FlowStep.Display) { SetStatus(flow.DisplayReady ? "보낼 화면이 준비됐어요" : (extended ? "새 보조 화면 준비가 필요해요" : "보낼 화면을 찾지 못했어요"), flow.DisplayReady ? "다음을 누르면 화면 전송과 태블릿 연결을 시작합니다." : "위 안내에 따라 준비하거나 ‘PC와 같은 화면 보기’를 선택하세요.", flow.DisplayReady, false); return; }
            if (flow.Step == FlowStep.Pair && server == null) { SetStatus("PC 연결 준비가 필요합니다", "왼쪽에서 연결 준비와 보낼 화면을 확인하세요.", false, false); return; }
            if (flow.Step == FlowStep.Pair) { SetStatus(flow.Kind == ConnectionKind.Usb ? "태블릿에서 코드 입력을 기다리고 있어요" : "태블릿 앱 연결을 기다리고 있어요", flow.Kind == ConnectionKind.Usb ? "화면 전송이 확인되면 완료 화면으로 넘어갑니다." : "앱의 최초 연결 요청이 오면 이 PC에서 허용하세요.", false, false); return; }
            // The Connected step also rewrites the title and subtitle, depending on whether the
            // viewer is receiving frames.
            if (flow.Step == FlowStep.Connected) { bool receiving = server != null && server.ViewerReceiving; string clientName = server == null ? "" : server.ActiveClientName; title.Text = receiving ? "연결됐어요. 이제 사용해보세요" : "화면 수신을 다시 확인하고 있어요"; subtitle.Text = receiving ? "태블릿이 PC 화면을 받고 있습니다." : "태블릿 연결과 일시 정지 상태를 확인해주세요.";
                if (receiving) SetStatus("태블릿으로 화면을 보내고 있어요", (string.IsNullOrEmpty(clientName) ? "Android 태블릿" : clientName) + " · " + (usb ? "USB 케이블" : "Wi-Fi"), true, false); else SetStatus("화면 수신을 다시 확인하고 있어요", "태블릿에서 일시 정지를 풀거나 케이블·Wi-Fi 연결을 확인하세요.", false, false); }
        }
        /// <summary>
        /// Updates the back and next buttons from the flow; it also measures the navigation area
        /// and clears the footer hint when nothing is pending.
        /// </summary>
        void UpdateNavigation() {
            // Back is hidden on the network Prepare step, which ShowAppPreparation uses as the
            // entry page.
            back.Visible = flow.CanGoBack && (flow.Kind == ConnectionKind.Usb || flow.Step != FlowStep.Prepare);
            back.Enabled = !busy && back.Visible;
            // Next stays enabled on Connected even though the flow cannot advance, because there
            // it acts as the end or settings button.
            next.Enabled = !busy && (flow.Step == FlowStep.Connected || flow.CanAdvance);
            switch (flow.Step) {
                case FlowStep.Method: next.Text = flow.Kind == ConnectionKind.Usb ? "USB로 시작 →" : (flow.Kind == ConnectionKind.UsbNetwork ? "USB 테더링으로 시작 →" : "Wi-Fi로 시작 →"); break;
                case FlowStep.Prepare: next.Text = flow.Kind == ConnectionKind.Usb ? "태블릿 연결 안내 →" : (CheckConnectionPermission(selectedNetwork, allowedPeer) ? "보낼 화면 선택 →" : "연결 허용하고 계속 →"); break;
                case FlowStep.Attach: next.Text = flow.Kind == ConnectionKind.Usb ? "PC 사용 승인 확인 →" : "Windows 연결 허용 →"; break;
                case FlowStep.Authorize: next.Text = "보낼 화면 고르기 →"; break;
                case FlowStep.Display: next.Text = "태블릿에서 화면 열기 →"; break;
                case FlowStep.Pair: next.Text = "태블릿 연결 기다리는 중"; break;
                default: next.Text = sessionDisplayDormant ? "연결 설정" : "연결 종료"; break;
            }
            next.BackColor = next.Enabled ? WizardTheme.Accent : WizardTheme.Line;
            next.ForeColor = next.Enabled ? Color.White : WizardTheme.Muted;
            MeasureNavigation();
            // The footer hint is cleared only when not busy and no notice is pending, so active
            // messages are not wiped.
            if (!busy && notice.Length == 0) { footerHint.ForeColor = WizardTheme.Muted; footerHint.Text = ""; }
        }
        /// <summary>
        /// Restarts a Wi-Fi setup: stops the server, clears quick-session flags, resets the flow
        /// and moves to its first step. A selected network is taken as same-Wi-Fi confirmation.
        /// </summary>
        void ShowAppPreparation() { StopServer(false); quickSession = quickPending = false; flow.Reset(); flow.SelectKind(ConnectionKind.Wifi); flow.GoNext(); RefreshNetworks(); sameWifiConfirmed = selectedNetwork != null; ApplyEvidence(); RenderStep(); }
        /// <summary>
        /// Maps steps to stages using enum order. Steps before Display give 0, steps from Display
        /// up to Pair give 1, steps from Pair up to Connected give 2, and Connected or later gives
        /// 3.
        /// </summary>
        int AppStage() { if (flow.Step < FlowStep.Connected) return flow.Step < FlowStep.Pair ? (flow.Step < FlowStep.Display ? 0 : 1) : 2; return 3; }
    }
}
