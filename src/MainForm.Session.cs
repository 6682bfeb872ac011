/*
 * Holds the main form's session lifecycle and the small form services the wizard pages call. A
 * server starts dormant: pairing switches the tablet's display off until a viewer signs in, the
 * server's ViewerSessionStarted brings the display back and starts capture
 * (MainForm.SessionDisplay.cs), and ViewerSessionEnded or an end on the PC suspends them again
 * while the server keeps waiting.
 * StopServer and OnClosing tear the server down for good. Beside that live the footer notice, the
 * busy state, back navigation, footer measuring, the DPI layout pass, the quick-connect profile and
 * its startup entry, and the openers of the setup dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TabletBridge
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// The DPI the wizard is laid out for, which DpiFonts reads for every control on this form;
        /// ApplyMainLayout chooses it, so it can be lower than the monitor's DPI.
        /// </summary>
        internal int LayoutDpi { get { return currentLayoutDpi; } }

        /// <summary>
        /// Writes a message into the footer hint. Setting notice keeps UpdateNavigation from
        /// clearing it until the next RenderStep.
        /// </summary>
        private void ShowNotice(string text, bool error)
        {
            notice = text;
            footerHint.Text = text;
            footerHint.ForeColor = error ? Color.FromArgb(185, 61, 52) : WizardTheme.Ink;
        }

        /// <summary>
        /// Opens a web address, a settings page or a file through the shell.
        /// </summary>
        private void Open(string target)
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception ex) { ShowNotice("열지 못했습니다. " + ex.Message, true); }
        }

        /// <summary>
        /// Marks work that runs outside RunOperation. A close refused while busy (OnClosing) is
        /// carried out once the work ends; it is posted so the caller's remaining steps finish on
        /// a form that is still open.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            content.Enabled = !value;
            UpdateNavigation();
            if (!value && closeRequested && !closing) BeginInvoke(new MethodInvoker(Close));
        }

        /// <summary>
        /// Ends the server for good: the session display is suspended first, while the server
        /// still exists, then the server is disposed. keepViewerClosed is kept as the
        /// explicit-end state, so a replacement server can start with the viewer still closed.
        /// </summary>
        private void StopServer(bool keepViewerClosed)
        {
            if (server == null) return;
            SuspendSessionDisplay(keepViewerClosed);
            server.Dispose();
            server = null;
            pairAddress = "";
            // Only the USB route connects adb; removing the port reverse is queued on the
            // bridge's own task chain and never throws.
            if (adb.Target != null) adb.DisconnectAsync();
        }

        /// <summary>
        /// The USB route ends through Disconnect, which also restarts the wizard. The app routes
        /// keep their server so a saved tablet can come back: the viewer session is ended on
        /// purpose (the tablet gets 410) and the display goes dormant.
        /// </summary>
        private async void EndCurrentSession()
        {
            // Disconnect refuses while an operation runs, so the display is left alone as well.
            if (server == null || busy) return;
            if (flow.Kind == ConnectionKind.Usb)
            {
                // Disconnect ends the viewer session and disposes the server; capture and the
                // display are released here first.
                SuspendSessionDisplay(true);
                await Disconnect();
                if (!closing) { RenderStep(); ShowNotice("PC·태블릿 연결을 종료했습니다.", false); }
                return;
            }
            server.EndViewerSession(true);
            SuspendSessionDisplay(true);
        }

        /// <summary>
        /// The server raises these on its own threads, so each is posted to the UI thread. As in
        /// BeginPairAsync, a missing handle is ignored and events from a server that has since been
        /// replaced are dropped.
        /// </summary>
        private void WireSessionLifecycle(BridgeServer nextServer)
        {
            nextServer.ViewerSessionStarted += delegate
            {
                try
                {
                    BeginInvoke(new MethodInvoker(async delegate
                    {
                        if (closing || !ReferenceEquals(server, nextServer)) return;
                        await RestoreSessionDisplayAsync(nextServer);
                    }));
                }
                catch (InvalidOperationException) { }
            };
            nextServer.ViewerSessionEnded += delegate(bool intentional)
            {
                try
                {
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        if (closing || !ReferenceEquals(server, nextServer)) return;
                        // The USB route pairs again with the new code, so its code page comes
                        // back, unless the PC is ending it: Disconnect holds busy and restarts
                        // the wizard itself.
                        if (flow.Kind == ConnectionKind.Usb && !busy) { flow.View(FlowStep.Pair); flow.HasSession = false; }
                        SuspendSessionDisplay(intentional);
                    }));
                }
                catch (InvalidOperationException) { }
            };
            nextServer.Notice += delegate(string text)
            {
                try
                {
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        if (closing || !ReferenceEquals(server, nextServer)) return;
                        ShowNotice(text, false);
                    }));
                }
                catch (InvalidOperationException) { }
            };
        }

        /// <summary>
        /// Puts the session display to sleep while the server keeps listening: capture stops, a
        /// virtual display owned by the display control is switched off and its lease released.
        /// Calling it again is harmless, because each part is already off. A failure to switch off
        /// or release is kept in sessionDisplayCloseError, which UpdatePageStatus shows.
        /// </summary>
        private void SuspendSessionDisplay(bool explicitEnd)
        {
            capture.Stop();
            string error = "";
            if (ControlsVirtualDevice)
            {
                // The selected id can still be "mtt:auto"; the real target path is looked up, and
                // when none is present there is nothing left to switch off.
                string target = DisplayTopology.FindControlledTarget(selectedDisplayId);
                if (target != null)
                {
                    int code = SetSessionDisplay(target, false);
                    if (code != 0) error = "PC의 태블릿용 추가 화면을 끄지 못했습니다. 상태 " + code;
                }
            }
            if (displayLease != null)
            {
                // Cleared before disposing, so a failed release is not tried again.
                DisplayControl.Lease lease = displayLease;
                displayLease = null;
                try { lease.Dispose(); }
                catch (Exception ex) { error = ex.Message; }
            }
            sessionDisplayDormant = true;
            sessionEndedExplicitly = explicitEnd;
            sessionDisplayCloseError = error;
            // A closing form is not rebuilt.
            if (!closing) RenderStep();
        }

        /// <summary>
        /// True when the session uses an extended display that the display control owns, so it is
        /// acquired, switched on and off through DisplayControl rather than left to Windows.
        /// </summary>
        private bool ControlsVirtualDevice
        {
            get { return extended && DisplayControl.Installed && DisplayControl.OwnsTarget(selectedDisplayId); }
        }

        /// <summary>
        /// Saves what TryQuickConnectAsync needs to repeat this connection. StartWithWindows is
        /// kept from the stored profile. The profile is enabled only while devices are remembered,
        /// because a quick connect needs a saved tablet to answer.
        /// </summary>
        private void SaveQuickProfile()
        {
            // The quick profile describes an app route; a USB browser session must not overwrite
            // it.
            if (flow.Kind == ConnectionKind.Usb) return;
            QuickProfile profile = remembered.Profile;
            profile.Enabled = remembered.Devices.Length > 0;
            // ConnectionKind values are stored as they are: 2 is UsbNetwork, 1 is Wi-Fi.
            profile.Kind = (int)flow.Kind;
            profile.NetworkId = selectedNetwork == null ? "" : selectedNetwork.AdapterId;
            profile.NetworkAddress = selectedNetwork == null ? "" : selectedNetwork.Address;
            profile.PeerAddress = allowedPeer;
            profile.DisplayId = selectedDisplayId;
            profile.Extended = extended;
            profile.Fps = capture.Fps;
            profile.Quality = capture.Quality;
            profile.MaxWidth = capture.MaxWidth;
            profile.AllowTouch = AllowInput;
            remembered.SetProfile(profile);
        }

        /// <summary>
        /// Adds or removes this user's Windows startup entry. --background makes the launch connect
        /// the saved tablet and stay in the tray, and keeps a second launch from raising the
        /// running window (Program.Main).
        /// </summary>
        private void RegisterStartup(bool enabled)
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (enabled) run.SetValue("TabletBridge", "\"" + Application.ExecutablePath + "\" --background");
                else run.DeleteValue("TabletBridge", false);
            }
        }

        /// <summary>
        /// Whether the tablet may control the PC: the running server's setting, else the saved
        /// profile's.
        /// </summary>
        private bool AllowInput
        {
            get { return server != null ? server.AllowInput : remembered.Profile.AllowTouch; }
        }

        /// <summary>
        /// A user close while a server runs only hides to the tray, so the saved tablet can still
        /// connect; the tray's exit item sets forceExit. A close while busy is refused and
        /// remembered, and the operation is cancelled; RunOperation or SetBusy closes once it ends.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !forceExit && server != null)
            {
                e.Cancel = true;
                HideToTray(!sessionDisplayDormant);
                return;
            }
            if (busy)
            {
                e.Cancel = true;
                closeRequested = true;
                if (operation != null) operation.Cancel();
                return;
            }
            // closing is set first, so work that resumes after the lifetime token is cancelled
            // leaves the form alone.
            closing = true;
            lifetime.Cancel();
            StopServer(false);
        }

        /// <summary>
        /// Windows display settings changed. The work is posted, as DpiDialog does, so it runs on
        /// the UI thread after the change has settled. Nothing is rebuilt while busy, because the
        /// running step still updates the controls it created.
        /// </summary>
        private void ScreensChanged(object sender, EventArgs e)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(new MethodInvoker(delegate
                {
                    if (closing || busy) return;
                    ApplyEvidence();
                    // The same test Poll makes: a live session whose display is no longer ready.
                    if (server != null && !sessionDisplayDormant && !restoringSessionDisplay &&
                        flow.Step > FlowStep.Display && !flow.DisplayReady)
                        HandleDisplayChange();
                    else RenderKeepingNotice();
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The display being sent has gone during a session. The viewer session ends (not on
        /// purpose, so a saved tablet may come back) and the display goes dormant; it is suspended
        /// here directly because an already expired session raises no end event.
        /// </summary>
        private void HandleDisplayChange()
        {
            if (server == null) return;
            server.EndViewerSession(false);
            SuspendSessionDisplay(false);
            ShowNotice("태블릿에 보내던 PC 화면을 찾지 못해 연결을 멈췄어요. 화면 설정을 확인한 뒤 태블릿에서 다시 연결하세요.", true);
        }

        /// <summary>
        /// The USB tablet stopped answering after it was ready. The wizard returns to Attach with
        /// the USB evidence cleared, and the new generation drops any probe still in flight.
        /// </summary>
        private void RestartUsbCheck()
        {
            StopServer(false);
            discoveryGeneration++;
            currentUsb = new UsbDeviceStatus { State = UsbDeviceState.None };
            usbUnreadyCount = 0;
            cableConfirmed = false;
            flow.View(FlowStep.Attach);
            ApplyEvidence();
            RenderStep();
            ShowNotice("태블릿 USB 연결이 끊겼어요. 케이블을 다시 연결하고 태블릿 잠금을 풀어주세요.", true);
        }

        /// <summary>
        /// Probes the USB tablet now instead of waiting for the next poll. userRequested adds a
        /// notice when the tablet has not yet allowed this PC, so the click visibly did something.
        /// </summary>
        private async Task RefreshCableAuthorizationAsync(bool userRequested)
        {
            int gen = discoveryGeneration;
            UsbDeviceStatus usb;
            try { usb = await DeviceDiscovery.ProbeAsync(lifetime.Token); }
            catch (OperationCanceledException) { return; }
            if (closing || gen != discoveryGeneration) return;
            currentUsb = usb;
            ApplyEvidence();
            RenderStep();
            if (userRequested && usb.State != UsbDeviceState.Ready)
                ShowNotice("아직 태블릿의 사용 승인을 확인하지 못했어요. 태블릿 화면의 승인 창을 확인하세요.", false);
        }

        /// <summary>
        /// Steps back one page. A running server is stopped first, as GoToStageAsync does, so a
        /// session never outlives the page it was started from.
        /// </summary>
        private void GoBack()
        {
            if (busy || !flow.CanGoBack) return;
            if (server != null) StopServer(false);
            quickSession = quickPending = false;
            flow.GoBack();
            ApplyEvidence();
            RenderStep();
        }

        /// <summary>
        /// Widens the back, cancel and next columns when their text needs more room than the design
        /// widths (115, 105 and 240 px at 96 DPI). The buttons hold pixel fonts at the layout DPI,
        /// so the measured text is already in layout pixels.
        /// </summary>
        private void MeasureNavigation()
        {
            Button[] buttons = { back, cancel, next };
            int[] design = { 115, 105, 240 };
            for (int i = 0; i < buttons.Length; i++)
            {
                // Room for the flat border, inner padding and the 5 px left margin.
                int needed = TextRenderer.MeasureText(buttons[i].Text, buttons[i].Font).Width + Px(28);
                navigationFooter.ColumnStyles[i + 1].Width = Math.Max(Px(design[i]), needed);
            }
        }

        /// <summary>
        /// Lays the wizard out at the largest DPI, up to the window's own, at which the design
        /// client size still fits the monitor's working area, as DpiDialog does. arrangingMain stops
        /// the size changes made here from starting another Reflow.
        /// </summary>
        private void ApplyMainLayout()
        {
            arrangingMain = true;
            try
            {
                int monitorDpi = IsHandleCreated ? Math.Max(96, (int)GetDpiForWindow(Handle)) : Math.Max(96, DeviceDpi);
                Rectangle work = Screen.FromControl(this).WorkingArea;
                // The largest client area that fits the working area once the frame is subtracted.
                Size maximum = new Size(Math.Max(1, work.Width - Width + ClientSize.Width), Math.Max(1, work.Height - Height + ClientSize.Height));
                currentLayoutDpi = DpiLayout.FitDpi(mainDesign.LogicalClient, maximum, monitorDpi);
                mainDesign.Apply(this, currentLayoutDpi);
            }
            finally { arrangingMain = false; }
        }

        /// <summary>
        /// Takes a display preparation's result into the wizard. A prepared target becomes the
        /// selected display, and the device name is cleared so the rebuilt page picks it by that
        /// id.
        /// </summary>
        private void StoreDisplayResult(DisplayResult result)
        {
            if (result.Ready && !string.IsNullOrEmpty(result.TargetDisplayId))
            {
                selectedDisplayId = result.TargetDisplayId;
                selectedScreen = null;
            }
            StoreDisplayResult(result.Ready);
        }

        /// <summary>
        /// Sets the display step's readiness, so Next follows the preparation's outcome even when
        /// the caller returns without rebuilding the page; the next ApplyEvidence recomputes it.
        /// </summary>
        private void StoreDisplayResult(bool ready)
        {
            flow.DisplayReady = ready;
        }

        /// <summary>
        /// Guided repair starts with the display tab. The wizard is refreshed afterwards, because
        /// the dialog can install tools or allow the network.
        /// </summary>
        private void StartGuidedRepair()
        {
            using (SetupForm form = new SetupForm(0)) form.ShowDialog(this);
            ApplyEvidence();
            RenderStep();
        }

        private void ShowUsbHelp()
        {
            using (SetupForm form = new SetupForm(1)) form.ShowDialog(this);
            ApplyEvidence();
            RenderStep();
        }

        /// <summary>
        /// Opens the USB tab for the browser route and the network tab for the app routes.
        /// </summary>
        private void ShowPairHelp()
        {
            using (SetupForm form = new SetupForm(flow.Kind == ConnectionKind.Usb ? 1 : 2)) form.ShowDialog(this);
            ApplyEvidence();
            RenderStep();
        }

        /// <summary>
        /// Leaves a quick connect for Poll to retry on its next eligible tick. The command is the
        /// launch that asked for it; nothing else is read from it here.
        /// </summary>
        private void QueueQuickRetry(Bridge.LaunchCommand command)
        {
            quickPending = true;
        }

        /// <summary>
        /// A ConnectSaved launch comes from the Windows startup entry, so once the saved tablet's
        /// connection is running or retrying, the window on the desktop gives way to the tray
        /// icon. A quick connect that stopped for the user's action keeps the window open.
        /// </summary>
        private void ReplaceQuickDesktop()
        {
            if (server != null || quickPending) HideToTray(false);
        }
    }
}
