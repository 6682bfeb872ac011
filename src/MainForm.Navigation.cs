/*
 * Drives the wizard's page changes and the streaming server's lifetime. Page jumps and the Next
 * button either move the shared flow object between steps or, at the display step, hand off to
 * pairing. Pairing builds a new server, routes its tablet prompts and remembered-device events
 * back to the UI thread, starts it, and only then stores it in the shared server field. Long tasks
 * run through RunOperation, which holds the busy flag, a cancellation source and the progress
 * controls until the task ends, so Disconnect is refused while another operation is running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TabletBridge
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Non-USB kinds have three pages: 0 maps to Prepare, 1 to Display, and any other index to
        /// Pair, so stage 4 also lands on Pair. For USB, indexes 0 to 5 cast straight to FlowStep
        /// and other indexes are ignored.
        /// </summary>
        private async Task GoToStageAsync(int stage)
        {
            if (busy) { ShowNotice("진행 중인 준비를 마친 뒤 이동하세요.", false); return; }
            if (flow.Kind != ConnectionKind.Usb)
            {
                await NavigateAppAsync(stage == 0 ? FlowStep.Prepare : stage == 1 ? FlowStep.Display : FlowStep.Pair);
                return;
            }
            if (stage < 0 || stage > 5) return;
            FlowStep target = (FlowStep)stage;
            if (target == FlowStep.Pair && server != null) { RenderStep(); return; }
            // Any target other than Pair with a running server stops the server first, so a
            // session never outlives the page it was started from.
            if (server != null) StopServer(false);
            quickSession = quickPending = false;
            // Pair is reached through Display. Pairing starts only if Display can advance;
            // otherwise the flow shows Pair with no server.
            if (target == FlowStep.Pair)
            {
                flow.View(FlowStep.Display);
                ApplyEvidence();
                if (flow.CanAdvance) { await BeginPairAsync(false, null); return; }
            }
            flow.View(target);
            ApplyEvidence();
            RenderStep();
        }
        private async Task Next()
        {
            if(busy) return;
            if (flow.Step == FlowStep.Connected)
            {
                // On Connected, Next either reopens app preparation when the session display is
                // dormant or ends the session.
                if (sessionDisplayDormant) ShowAppPreparation(); else EndCurrentSession();
                return;
            }
            if (flow.Kind != ConnectionKind.Usb && flow.Step == FlowStep.Prepare)
            {
                if (selectedNetwork == null) { ShowNotice("태블릿과 연결할 네트워크를 선택하세요.", true); return; }
                try { allowedPeer = NetworkAccess.Peer(allowedPeer); }
                catch (ArgumentException ex) { ShowNotice(ex.Message, true); return; }
                // RunOperation catches every failure, so permission is checked again afterwards to
                // find out whether confirming it worked. The closing check covers the form being
                // closed during the await.
                if (!CheckConnectionPermission(selectedNetwork, allowedPeer))
                {
                    await RunOperation(ConfirmConnectionPermissionAsync, false);
                    if (closing) return;
                }
                if (!NetworkAccess.IsReady(selectedNetwork, CheckConnectionPermission(selectedNetwork, allowedPeer)))
                {
                    RenderKeepingNotice();
                    return;
                }
                await NavigateAppAsync(FlowStep.Display);
                return;
            }
            if (!flow.CanAdvance) return;
            // Display starts pairing instead of calling GoNext, because pairing advances the flow
            // itself once the server is running.
            if (flow.Step == FlowStep.Display)
            {
                await BeginPairAsync(false, null);
                return;
            }
            if (!flow.GoNext()) return;
            ApplyEvidence();
            RenderStep();
            if (liveChecks && (flow.Step == FlowStep.Attach || flow.Step == FlowStep.Authorize)) await Poll();
        }
        private async Task BeginPairAsync(bool keepViewerClosed, bool? savedAllowTouch)
        {
            try
            {
                ApplyEvidence();
                if (!flow.CanAdvance) return;
                // When PairingOverride is set, it replaces the whole server setup.
                if (PairingOverride != null) { await PairingOverride(); return; }
                BridgeServer nextServer = new BridgeServer(capture, remembered);
                WireSessionLifecycle(nextServer);
                // These events may be raised off the UI thread, so they are marshalled with
                // BeginInvoke. The InvalidOperationException from a form without a handle is
                // swallowed. The ReferenceEquals checks drop events from a server that has since
                // been replaced.
                nextServer.AppConnectionRequested += delegate(AppConnectionPrompt prompt)
                {
                    try {
                        BeginInvoke(new MethodInvoker(delegate
                        {
                            if (closing || !ReferenceEquals(server, nextServer)) return;
                            RestoreWindow();
                            try {
                                using (AppConnectDialog dialog = new AppConnectDialog(prompt, delegate { return ReferenceEquals(server, nextServer) && nextServer.IsAppConnectionWaiting(prompt.RequestId); }))
                                    if (!nextServer.ResolveAppConnection(prompt.RequestId, dialog.ShowDialog(this) == DialogResult.Yes) && !closing)
                                        ShowNotice("태블릿 요청이 만료되었거나 연결 상태가 바뀌었습니다. 앱에서 다시 요청하세요.", true);
                            } catch (Exception ex) {
                                // If the dialog or saving fails, the request is declined so it
                                // does not stay pending.
                                nextServer.ResolveAppConnection(prompt.RequestId, false);
                                if (!closing) ShowNotice("태블릿 연결을 저장하지 못했습니다. " + ex.Message, true);
                            }
                        }));
                    } catch (InvalidOperationException) { }
                };
                nextServer.DeviceRemembered += delegate
                {
                    try { BeginInvoke(new MethodInvoker(delegate
                    {
                        if (!ReferenceEquals(server, nextServer) || closing) return;
                        SaveQuickProfile(); quickSession = remembered.Profile.Enabled;
                    })); } catch (InvalidOperationException) { }
                };
                // A failed Start disposes the new server and rethrows to the outer catch, so the
                // server field never holds a server that did not start.
                try { nextServer.Start(flow.Kind != ConnectionKind.Usb, selectedNetwork == null ? null : selectedNetwork.Address, keepViewerClosed); }
                catch { nextServer.Dispose(); throw; }
                server = nextServer;
                if (savedAllowTouch.HasValue) server.AllowInput = savedAllowTouch.Value;
                if (flow.Kind != ConnectionKind.Usb && remembered.Devices.Length > 0) { SaveQuickProfile(); quickSession = remembered.Profile.Enabled; }
                // USB uses plain HTTP on loopback port 17890. Network kinds use HTTPS on the
                // selected address at port 17891.
                pairAddress = flow.Kind == ConnectionKind.Usb ? "http://127.0.0.1:" + BridgeServer.Port : "https://" + selectedNetwork.Address + ":" + BridgeServer.SecurePort;
                flow.GoNext(); RenderStep();
                SuspendSessionDisplay(keepViewerClosed);
                // A failure here, such as the ADB connection failing, reaches the outer catch and
                // stops the server that was just started.
                if (flow.Kind == ConnectionKind.Usb) await OpenTabletAsync();
            }
            catch (Exception ex) { StopServer(keepViewerClosed); ShowNotice("화면 전송을 시작하지 못했어요. 이전 TabletBridge 창을 닫고 다시 시도하세요. " + ex.Message, true); }
        }
        private Task OpenTabletAsync()
        {
            return RunReportedAsync(async delegate(IProgress<SetupProgress> report) { report.Report(new SetupProgress{Message="태블릿에 브라우저를 열고 있습니다…",Percent=-1}); await adb.ConnectAsync(); });
        }
        private async Task RunReportedAsync(Func<IProgress<SetupProgress>,Task> action)
        {
            // The Progress instance is created on the UI thread, so its reports run there. This
            // work does not hold busy, where OperationProgressed acts, so they become notices.
            await action(new Progress<SetupProgress>(p => ShowNotice(p.Message, false)));
        }
        private async Task RunOperation(Func<IProgress<SetupProgress>,CancellationToken,Task> action,bool cancellable)
        {
            if (busy) return;
            // The linked source cancels when either this operation or the form's lifetime token is
            // cancelled.
            busy = true; operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            lastOperationError = "";
            errorDetailsLink.Visible = false;
            notice = ""; progress.Visible = true; progress.Style = ProgressBarStyle.Marquee; cancel.Visible = cancellable; content.Enabled = false;
            footerHint.ForeColor = WizardTheme.Muted;
            footerHint.Text = "준비 중입니다…"; UpdateNavigation();
            Progress<SetupProgress> report = new Progress<SetupProgress>(OperationProgressed);
            try { await action(report, operation.Token); if (!closing) ShowNotice("준비가 끝났습니다.", false); }
            catch(OperationCanceledException) { if (!closing) ShowNotice("준비를 취소했어요. 다시 시도할 수 있습니다.", false); }
            catch (Exception ex) { if (!closing) { lastOperationError = ex.Message; errorDetailsLink.Visible = true; ShowNotice("설정을 완료하지 못했어요. 아래 오류 내용 · 처리 방법 보기를 눌러주세요.", true); } }
            finally { busy = false; operation.Dispose(); operation = null; progress.Visible = false; cancel.Visible = false; content.Enabled = true; if (closeRequested) Close(); else if (!closing) { ApplyEvidence(); UpdatePageStatus(); UpdateNavigation(); } }
        }
        private async Task ConfirmConnectionPermissionAsync(IProgress<SetupProgress> report, CancellationToken token)
        {
            report.Report(new SetupProgress{Message="선택한 네트워크의 연결을 허용합니다.",Percent=-1});
            await FirewallSetup.ConfigureAsync(true, selectedNetwork, allowedPeer);
        }
        private async Task Disconnect()
        {
            if (busy || server == null) return;
            await RunOperation(async delegate(IProgress<SetupProgress> report, CancellationToken token)
            {
                // The stop notice reaches the tablet before the reverse is removed and the server
                // disposed: a session ended on purpose answers the viewer's next request with 410,
                // which shows its ended page. The wait is short, as a viewer that has gone asks
                // no more.
                if (adb.Target != null)
                {
                    report.Report(new SetupProgress{Message="태블릿에 중지 표시를 보내는 중입니다…",Percent=-1});
                    BridgeServer ending = server;
                    if (ending.HasAuthenticatedViewer && ending.EndViewerSession(true)) await Task.Run(() => ending.WaitForSessionEndDelivery(2000));
                    await adb.DisconnectAsync();
                }
                report.Report(new SetupProgress{Message="전송을 중지하는 중입니다…",Percent=-1});
                if (server != null) server.Dispose();
                // The transport and flow are replaced with fresh instances, so the wizard starts
                // over from a new ConnectionFlow.
                server=null; pairAddress=""; adb=new AdbBridge(); flow = new ConnectionFlow(); ApplyEvidence();
            }, false);
        }
    }
}
