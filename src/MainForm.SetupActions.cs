/*
 * Connects the setup window's actions to async setup work: finding or preparing the display driver
 * installer and launching it, importing a chosen ZIP, switching Windows to extended display, and
 * moving between flow steps. Shared form state (closing, busy, server, flow) decides whether work
 * continues. After each awaited operation the code checks closing or IsDisposed before touching
 * the form again. Several async void handlers only await a Task-returning method.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TabletBridge
{
    internal sealed partial class MainForm : Form
    {
        private async Task RequestElevationAsync(IProgress<SetupProgress> report)
        {
            // The message is reported before ConfigureAsync starts, so it is already on screen
            // when the permission prompt appears.
            report.Report(new SetupProgress { Message = "Windows 권한 요청에서 ‘예’를 선택하세요.", Percent = -1 });
            await FirewallSetup.ConfigureAsync(true, selectedNetwork, NetworkAccess.Peer(allowedPeer));
        }

        private async Task ConfigureNetworkAccessAsync()
        {
            await RunOperation(ConfirmConnectionPermissionAsync, false);
            // The operation may end while the form is shutting down, so the UI is only refreshed
            // if closing is still false.
            if (!closing)
            {
                RefreshNetworks();
                ApplyEvidence();
                RenderKeepingNotice();
            }
        }

        private async void ImportVdc()
        {
            // The using block spans the whole import and PrepareDisplayAsync, so dialog.FileName
            // stays readable inside the lambda.
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "공식 VDC 설치 ZIP 선택",
                Filter = "VDC 공식 설치 ZIP (*.zip)|*.zip",
                CheckFileExists = true,
                Multiselect = false,
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // ready is set only when the import call returns, so it is still null if no path
                // came back, and PrepareDisplayAsync is then skipped.
                string ready = null;
                await RunOperation(async (report, token) =>
                {
                    ready = await SetupService.ImportVdcArchiveAsync(dialog.FileName, report, token);
                }, true);
                if (ready == null || closing)
                    return;
                await PrepareDisplayAsync();
            }
        }

        private async void ExtendDisplay()
        {
            int result = DisplayTopology.Extend();
            // ApplyEvidence runs 900 ms after Extend, and the form may have closed during that
            // wait, hence the IsDisposed check.
            await Task.Delay(900);
            if (IsDisposed)
                return;
            ApplyEvidence();
            RenderStep();
            // A zero result shows no notice. Any other value is shown as an error notice that
            // includes the number.
            if (result != 0)
                ShowNotice("Windows 확장 모드 전환 결과: " + result, true);
        }

        private async Task Setup()
        {
            // The preparation step runs only when FindVdc returns null. The lambda writes its
            // result into the captured path.
            string path = SetupService.FindVdc();
            if (path == null)
            {
                Func<IProgress<SetupProgress>, CancellationToken, Task> work = async (report, token) =>
                {
                    path = await SetupService.PrepareVdcAsync(report, token);
                };
                await RunOperation(work, true);
                if (path == null || closing)
                    return;
            }
            try
            {
                // A launch failure becomes an error notice instead of an exception.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
                ShowNotice("공식 설치 창에서 Display Driver → Install을 누르고 돌아오세요.", false);
            }
            catch (Exception ex)
            {
                ShowNotice("설치 창을 열지 못했습니다. " + ex.Message, true);
            }
        }

        private async void SetupPrivileged()
        {
            await PrepareDisplayControlAsync();
        }

        private async void RetryPrivileged()
        {
            await PrepareDisplayControlAsync();
        }

        private async void SetupDisplay()
        {
            await PrepareDisplayAsync();
        }

        private async void ShowDisplayStep()
        {
            await NavigateAppAsync(FlowStep.Display);
        }

        private async void OpenTablet()
        {
            await OpenTabletAsync();
        }

        private async Task NavigateAppAsync(FlowStep target)
        {
            // While busy, every target is refused.
            if (busy)
            {
                ShowNotice("진행 중인 준비를 마친 뒤 이동하세요.", false);
                return;
            }
            if (target == FlowStep.Prepare)
            {
                ShowAppPreparation();
                return;
            }
            // A Pair request keeps a running server when the flow has reached Pair or later. Any
            // other non-Prepare request stops the server first.
            if (target == FlowStep.Pair && server != null && flow.Step >= FlowStep.Pair)
            {
                RenderStep();
                return;
            }
            if (server != null)
                StopServer(false);
            quickSession = quickPending = false;
            flow.View(FlowStep.Display);
            ApplyEvidence();
            // Every target other than Prepare and Pair ends on the Display step.
            if (target != FlowStep.Pair)
            {
                RenderStep();
                return;
            }
            if (flow.CanAdvance)
            {
                await BeginPairAsync(false, null);
                return;
            }
            // When the flow cannot advance, Pair is only shown, with a notice, and no pairing
            // starts.
            flow.View(FlowStep.Pair);
            RenderStep();
            ShowNotice("연결 준비와 보낼 화면을 확인한 뒤 연결할 수 있습니다.", false);
        }
    }
}
