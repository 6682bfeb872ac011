/*
 * Drives the tablet connection flow from the main form. Poll runs repeatedly: it probes USB or
 * rescans networks, keeps the chosen network in step with what exists, and advances or rewinds the
 * shared flow state machine. TryQuickConnectAsync rebuilds that flow from the saved profile and
 * starts pairing. OpenConnectionSettings edits capture settings and the profile in a modal dialog.
 * PrepareDisplayControlAsync installs the virtual display control. All of them share flow, server,
 * the selected network, the quickPending/quickSession pair and the polling/closing/busy flags, and
 * discoveryGeneration lets late async results be dropped.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TabletBridge
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// The early returns above the try exit before polling is set, so they leave nothing to
        /// reset; inside the try, the finally clears polling on every exit path, which keeps
        /// overlapping timer ticks out.
        /// </summary>
        async Task Poll()
        {
            int gen;
            if (polling || closing || busy || flow.Step == FlowStep.Method) return;
            if (TryApplyApplicationUpdate()) return;
            polling = true;
            // Snapshot the generation so that a probe or scan finishing after discovery was
            // restarted is discarded at the checks after each await.
            gen = discoveryGeneration;
            try
            {
                if (server != null)
                {
                    // Runs on every poll before any branch, so an abandoned viewer expires and a
                    // failed display lease ends the session even while quick connect is retrying.
                    server.ExpireAbandonedViewer(DateTime.UtcNow);
                    if (displayLease != null && displayLease.Failed) server.EndViewerSession(false, null);
                }
                // The counter only increments when the first two conditions hold, because &&
                // short-circuits, so a pending quick connect is retried on its 3rd, 6th, 9th…
                // eligible poll.
                if (quickPending && !restoringSessionDisplay && (++quickRetryTick) % 3 == 0)
                {
                    await TryQuickConnectAsync();
                    return;
                }
                else if (flow.Kind == ConnectionKind.Usb && flow.Step >= FlowStep.Attach)
                {
                    UsbDeviceStatus usb = await DeviceDiscovery.ProbeAsync(lifetime.Token);
                    if (closing || gen != discoveryGeneration) return;
                    currentUsb = usb;
                    // Counts consecutive non-ready probes. Ready, not ready (1), not ready (2)
                    // restarts the USB check once at Display or later, but an Error state never
                    // does.
                    usbUnreadyCount = usb.State == UsbDeviceState.Ready ? 0 : usbUnreadyCount + 1;
                    if (flow.Step >= FlowStep.Display && usbUnreadyCount >= 2 && usb.State != UsbDeviceState.Error)
                    {
                        RestartUsbCheck();
                        return;
                    }
                }
                else if (flow.Kind != ConnectionKind.Usb && (++networkTick) % 3 == 1)
                {
                    NetworkChoice[] found = await Task.Run(() => NetworkDiscovery.GetChoices());
                    if (closing || gen != discoveryGeneration) return;
                    var selectedBefore = selectedNetwork;
                    var selectedIdentityBefore = NetworkIdentity(selectedBefore);
                    // What the Prepare page lists: the networks of the chosen card.
                    string listedBefore = string.Join(",", networks.Where(NetworkPreferenceFilter).Select(NetworkIdentity));
                    // A USB-network flow only offers adapters flagged UsbNetwork.
                    networks = flow.Kind != ConnectionKind.UsbNetwork ? found
                        : found.Where(n => n.UsbNetwork).ToArray();

                    // In a quick session the saved profile decides the network. If the resolved
                    // one differs from what was selected before the scan, quick connect is rerun,
                    // which stops the server and rebuilds the flow.
                    if (quickSession)
                    {
                        var q = remembered.Profile;
                        NetworkChoice profileNetwork = NetworkDiscovery.ResolveSaved(
                            networks, q.NetworkId, q.NetworkAddress);
                        if (!restoringSessionDisplay && selectedIdentityBefore !=
                            NetworkIdentity(profileNetwork))
                        {
                            await TryQuickConnectAsync();
                            return;
                        }
                    }
                    else if (!quickPending)
                    {
                        // For a manual choice, keep the previous adapter by id and address, or
                        // default to the first found network of the chosen card when nothing was
                        // chosen.
                        selectedNetwork = selectedBefore == null ? networks.FirstOrDefault(NetworkPreferenceFilter)
                            : NetworkDiscovery.ResolveSaved(
                                networks, selectedBefore.AdapterId, selectedBefore.Address);
                    }

                    // An empty previous identity means nothing was chosen, so only a real change
                    // of the selected network resets the Wi-Fi confirmation and device readiness.
                    if (selectedIdentityBefore.Length > 0 &&
                        selectedIdentityBefore != NetworkIdentity(selectedNetwork) &&
                        !quickSession)
                    {
                        sameWifiConfirmed = false;
                        flow.DeviceReady = false;
                        if (flow.Step >= FlowStep.Attach)
                        {
                            // Past Prepare, the steps taken rest on the old network, so the flow is
                            // replayed from scratch with the same kind: reset, select, one step,
                            // refresh evidence, and one more step if allowed. The user lands at the
                            // re-check step.
                            ConnectionKind kind = flow.Kind;
                            StopServer(false);
                            flow.Reset(); flow.SelectKind(kind); flow.GoNext();
                            ApplyEvidence();
                            if (flow.CanAdvance) flow.GoNext();
                            RenderStep();
                            ShowNotice("PC 네트워크가 바뀌었어요. 태블릿 연결을 다시 확인해주세요.", true);
                            return;
                        }
                        RenderStep();
                    }
                    // Otherwise the Prepare page is rebuilt when the scan changed its list or made
                    // the first pick, so the list shows the network the status line speaks of.
                    else if (flow.Step == FlowStep.Prepare && (selectedIdentityBefore != NetworkIdentity(selectedNetwork) ||
                        listedBefore != string.Join(",", networks.Where(NetworkPreferenceFilter).Select(NetworkIdentity))))
                        RenderKeepingNotice();
                }
                if (closing) return;
                // Refreshes flow readiness from current state before the display and pairing
                // checks below read it.
                ApplyEvidence();
                // Past the Display step with a live server, a display that is no longer ready is
                // handled here unless the session display is dormant or being restored.
                if (server != null && !sessionDisplayDormant && !restoringSessionDisplay &&
                    flow.Step > FlowStep.Display && !flow.DisplayReady)
                {
                    HandleDisplayChange();
                    return;
                }
                if (flow.Step == FlowStep.Pair && server != null)
                {
                    // The code label is refreshed each poll; HasSession follows whether the viewer
                    // is receiving, which is what lets Pair advance.
                    if (codeLabel != null) codeLabel.Text = FormattedCode();
                    flow.HasSession = server.ViewerReceiving;
                    if (flow.CanAdvance) { flow.GoNext(); RenderStep(); ObserveViewerSession(); return; }
                }
                ObserveViewerSession();
                // Re-render the Display step when the monitor count no longer matches screenCount.
                if (flow.Step == FlowStep.Display && screenCount != Screen.AllScreens.Length) { RenderStep(); return; }
                UpdatePageStatus(); UpdateNavigation();
            }
            catch (OperationCanceledException) { }
            catch (Exception err) { if (!closing) ShowNotice("연결 상태를 확인하지 못했어요. " + err.Message, true); }
            finally { polling = false; }
        }

        void OpenConnectionSettings()
        {
            // Declared first so the link and button handlers and the apply callback can capture
            // it. It is assigned before ShowDialog, so none can run while it is still null.
            DpiDialog form = null;

            TabColor.ApplyCaption(Handle);
            OptionCard card;
            var root = PageRoot("연결 설정", "화질·영역과 태블릿 조작을 바꿉니다. 첫 연결에는 값을 알 필요가 없고, ‘추천값으로 연결’은 그대로 시작합니다.", out card);

            var fpsResolution = new Panel { Location = new Point(24, 124), Size = new Size(712, 92) };
            fpsResolution.Controls.Add(Info("프레임 속도"));
            var fps = Combo(0, 30, 712, new object[] { 10, 15, 24, 30, 45, 60 },
                capture.Fps, c => DpiText(c, 45));
            fpsResolution.Controls.Add(fps);
            fpsResolution.Controls.Add(Info("표시 해상도"));
            var size = Combo(0, 76, 712, new object[] { 1024, 1280, 1440, 1600, 1920 },
                capture.MaxWidth, c => DpiText((int)c + " px", 47));
            fpsResolution.Controls.Add(size);
            card.Controls.Add(fpsResolution);
            card.Controls.Add(Info("화질", 24, 244));
            // TrackBar.Value must lie within 1–100 here or setting it throws, so capture.Quality
            // has to stay in that range.
            var quality = new TrackBar
            {
                Location = new Point(24, 280), Size = new Size(712, DpiText(45, 45)),
                Minimum = 1, Maximum = 100, TickFrequency = 10, Value = capture.Quality
            };
            card.Controls.Add(quality);
            var touch = Check("태블릿에서 PC 조작 허용", 24, 360);
            touch.Checked = AllowInput;
            card.Controls.Add(touch);
            var startWithWindows = Check("PC 전원을 켤 때 자동으로 연결", 24, 404);
            startWithWindows.Checked = remembered.Profile.StartWithWindows;
            card.Controls.Add(startWithWindows);
            Label dsummary; LinkLabel dchange;
            DisplayRow(card, DisplaySummary(), out dsummary, out dchange);
            // The display row is shown read-only in this dialog.
            dchange.Visible = false;
            var autoUpdate = Check("새 버전 자동 확인 및 설치", 24, 448);
            autoUpdate.Checked = ApplicationUpdate.Enabled;
            card.Controls.Add(autoUpdate);
            var remove = new LinkLabel { Text = "태블릿 연결 허용 해제", AutoSize = true, Location = new Point(24, 492) };
            // Withdraws the firewall permission, closes the dialog, then stops the server and
            // resets the flow to Wi-Fi. The link is disabled during the call so it cannot run
            // twice.
            remove.LinkClicked += async (s, e) =>
            {
                remove.Enabled = false;
                try
                {
                    await FirewallSetup.ConfigureAsync(false, null, "");
                    if (!form.IsDisposed) form.Close();
                    if (!closing)
                    {
                        StopServer(false); flow.Reset(); flow.SelectKind(ConnectionKind.Wifi); sameWifiConfirmed = false;
                        RenderStep();
                        ShowNotice("이 PC의 태블릿 네트워크 연결 허용을 해제했습니다.", false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation only re-enables the link; other errors are reported in the
                    // dialog if it is still open.
                    if (!remove.IsDisposed) remove.Enabled = true;
                }
                catch (Exception ex)
                {
                    if (!form.IsDisposed)
                    {
                        DpiMessage.Show(form, ex.Message, "태블릿 연결 허용 해제", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        remove.Enabled = true;
                    }
                }
            };
            card.Controls.Add(remove);
            var note = Small("개인정보·안전 설정은 하나의 선택 확인 창에 모아 둡니다", CardContentX, CardContentBottom - 36);
            note.Size = new Size(CardWidth - CardContentX - CardContentPadding, 36);
            card.Controls.Add(note);
            var cta = new Button
            {
                Text = "다른 설정 모두 보기", Tag = BtnBlue, Location = new Point(24, 534), Size = new Size(CardWidth - 48, 66)
            };
            // Closes this dialog without applying it; the setup dialog opens once it is gone.
            bool showSetup = false;
            cta.Click += delegate { showSetup = true; form.Close(); };
            root.Controls.Add(BottomAction(cta, 532, 66));
            // Apply writes fps, width and quality into capture. Touch input is applied only to a
            // running server. The startup option is stored only when the quick profile is enabled:
            // the profile is saved first, re-read, changed and stored again before registering
            // startup.
            form = new DpiDialog(this, "연결 설정", "적용", (s, e) => {
                capture.Fps = (int)fps.SelectedItem;
                capture.MaxWidth = (int)size.SelectedItem;
                capture.Quality = quality.Value;
                if (server != null) server.AllowInput = touch.Checked;
                if (remembered.Profile.Enabled)
                {
                    SaveQuickProfile();
                    QuickProfile p = remembered.Profile;
                    p.StartWithWindows = startWithWindows.Checked; remembered.SetProfile(p);
                    RegisterStartup(p.StartWithWindows);
                }
                form.Close();
            }, (s, e) => { ApplicationUpdate.Enabled = autoUpdate.Checked; });
            form.Controls.Add(root);
            using (form) form.ShowDialog(this);
            if (showSetup) StartGuidedRepair();
        }

        async Task TryQuickConnectAsync()
        {
            QuickProfile profile = remembered.Profile;
            if (!profile.Enabled || busy || closing || restoringSessionDisplay) return;
            // Read before StopServer so the value describes the session being replaced.
            bool endedExplicitly = sessionEndedExplicitly || (server != null && server.SessionWasClosed);
            quickSession = false;
            StopServer(endedExplicitly);
            // quickPending is set before any early return, so Poll keeps retrying unless a path
            // below clears it.
            quickPending = true;
            flow.Reset();
            // Profile kind UsbNetwork selects USB networking; any other value is treated as Wi-Fi.
            ConnectionKind kind = profile.Kind == (int)ConnectionKind.UsbNetwork ? ConnectionKind.UsbNetwork : ConnectionKind.Wifi;
            flow.SelectKind(kind);
            flow.GoNext();
            networks = NetworkDiscovery.GetChoices();
            if (kind == ConnectionKind.UsbNetwork)
                networks = networks.Where(n => n.UsbNetwork).ToArray();
            selectedNetwork = NetworkDiscovery.ResolveSaved(networks, profile.NetworkId, profile.NetworkAddress);
            allowedPeer = profile.PeerAddress ?? "";
            extended = profile.Extended;
            selectedDisplayId = profile.DisplayId;
            selectedScreen = null;
            // No matching network yet; quickPending stays true, so Poll tries again later.
            if (selectedNetwork == null)
            {
                ApplyEvidence();
                RenderStep();
                ShowNotice("저장된 PC 네트워크의 주소를 기다리는 중입니다. 다른 네트워크는 목록에서 선택하세요.", false);
                return;
            }
            preferUsbNetwork = selectedNetwork.UsbNetwork;
            if (!CheckConnectionPermission(selectedNetwork, allowedPeer))
            {
                // A missing permission needs the user, so automatic retries stop.
                quickPending = false;
                ApplyEvidence();
                RenderStep();
                ShowNotice("‘연결 허용하고 계속’을 누르면 선택한 네트워크에서 연결할 수 있습니다.", true);
                return;
            }
            // The saved display is looked up among eligible displays. In extended mode an
            // installed virtual display control that owns the saved id gets a synthesized virtual
            // choice with an empty device.
            DisplayChoice display = DisplayTopology.Eligible(DisplayTopology.GetDisplays(), extended)
                .FirstOrDefault(d => d.StableId == profile.DisplayId);
            if (display == null && extended && DisplayControl.Installed && DisplayControl.OwnsTarget(profile.DisplayId))
                display = new DisplayChoice { StableId = profile.DisplayId, Virtual = true, Device = "" };
            sameWifiConfirmed = true;
            // Steps the flow toward Display, refreshing evidence before each step and stopping
            // when a step is refused.
            while (flow.Step < FlowStep.Display)
            {
                ApplyEvidence();
                if (!flow.GoNext()) break;
            }
            // No display, or extended mode without a current display control, needs user action,
            // so retries stop.
            if (display == null || (extended && !DisplayControl.Current))
            {
                quickPending = false;
                ApplyEvidence();
                RenderStep();
                ShowNotice(extended && !DisplayControl.Current
                    ? "가상 화면 제어 준비 또는 업데이트를 실행하세요."
                    : "태블릿에 보낼 화면을 다시 선택하세요.", true);
                return;
            }
            selectedScreen = display.Device;
            selectedDisplayId = display.StableId;
            capture.Fps = profile.Fps;
            capture.Quality = profile.Quality;
            capture.MaxWidth = profile.MaxWidth;
            if (flow.Step == FlowStep.Display)
            {
                // Pairing runs only if the flow reached Display. Afterwards a missing server keeps
                // quickPending for another retry, while a running one marks a quick session that
                // Poll tracks against the profile network.
                await BeginPairAsync(endedExplicitly, profile.AllowTouch);
                quickPending = server == null;
                quickSession = server != null;
            }
            // Started with --background, the form hides to the tray after an attempt that reaches
            // this line; the early returns above skip it.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--background") >= 0) HideToTray(false);
        }

        async Task PrepareDisplayControlAsync()
        {
            // Installation is refused while an authenticated viewer is connected.
            if (server != null && server.HasAuthenticatedViewer)
            {
                ShowNotice("태블릿 연결을 종료한 뒤 준비하세요.", false);
                return;
            }
            await RunOperation(async (report, token) =>
            {
                // The single progress report carries Percent -1 along with its message.
                report.Report(new SetupProgress { Message = "Windows 권한 창에서 가상 화면 자동 연결·해제를 허용하세요.", Percent = -1 });
                await DisplayControl.InstallAsync();
            }, false);
            // Readiness is refreshed after installation so the flow sees the new control state,
            // and the current notice is kept.
            if (!closing) { ApplyEvidence(); RenderKeepingNotice(); }
        }
    }
}
