/*
 * Restores the tablet's display for a signed-in viewer. RestoreSessionDisplayAsync may attach a
 * virtual display, retries turning it on, waits for a matching screen and starts capture. After
 * every await it rechecks that the same server and an authenticated viewer are still current.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace TabletBridge
{
internal sealed partial class MainForm : Form
{
/// <summary>
/// Runs at most once at a time per form, and gives up silently whenever the form closes, the server
/// is replaced or the viewer leaves; real failures end the viewer session and show a notice.
/// </summary>
private async Task RestoreSessionDisplayAsync(BridgeServer expected)
{
// Skips re-entry, and skips a live session whose capture is already running, so only dormant or
// stopped sessions are rebuilt.
if (restoringSessionDisplay || closing || server != expected ||
(!sessionDisplayDormant && capture.Running)) return;
restoringSessionDisplay = true;
DisplayControl.Lease lease = null;
try
{
if (extended && ControlsVirtualDevice)
{
// Attaching runs on the thread pool, so the session may have ended by the time it returns; the
// recheck below disposes the new lease instead of keeping it.
lease = await Task.Run(() => DisplayControl.Acquire());
if (closing || server != expected || !expected.HasAuthenticatedViewer)
{
if (lease != null) lease.Dispose();
return;
}
// Stored only after the recheck, so the lease is kept only while a viewer is still present.
displayLease = lease;
}
if (extended)
{
// Preset to a nonzero status so that, if no target is ever found, the loop still ends in the
// failure path with a status to report.
int code = 1168;
// Up to 40 tries 150 ms apart, about six seconds, to let the controlled target appear and accept
// the change.
for (int attempt = 0; attempt < 40; attempt++)
{
if (closing || server != expected || !expected.HasAuthenticatedViewer) return;
var target = ControlsVirtualDevice ? DisplayTopology.FindControlledTarget(selectedDisplayId) : selectedDisplayId;
if (!string.IsNullOrEmpty(target))
{
selectedDisplayId = target;
// Copied into a local so the thread-pool lambda uses the id chosen in this attempt.
var expectedId = selectedDisplayId;
code = await Task.Run(() => SetSessionDisplay(expectedId, true));
if (code == 0) break;
}
await Task.Delay(150);
}
if (code != 0)
throw new InvalidOperationException("PC의 태블릿용 추가 화면을 켜지 못했습니다. 상태 " + code);
}
DisplayChoice tablet = null;
for (int attempt = 0; attempt < 30; attempt++)
{
if (closing || server != expected || !expected.HasAuthenticatedViewer) return;
var eligibleDisplays = DisplayTopology.Eligible(DisplayTopology.GetDisplays(), extended);
// In extended mode only the fixed tablet monitor device matches; otherwise the saved id may match
// the stable id, monitor name or device name; with no saved id, the first display that is not
// mirrored wins.
tablet = eligibleDisplays.FirstOrDefault(choice => extended
? choice.Device.Equals(DisplayTopology.PcTabletMonitorDevice, StringComparison.OrdinalIgnoreCase)
: selectedDisplayId.Length != 0
? choice.StableId.Equals(selectedDisplayId, StringComparison.OrdinalIgnoreCase) ||
choice.Name.Equals(selectedDisplayId, StringComparison.OrdinalIgnoreCase) ||
choice.Device.Equals(selectedDisplayId, StringComparison.OrdinalIgnoreCase)
: !choice.Mirrored);
if (tablet != null) break;
await Task.Delay(150);
}
if (tablet == null) throw new InvalidOperationException("PC에서 태블릿에 보낼 화면을 찾지 못했습니다.");
selectedScreen = tablet.Device;
// Capture starts only after a screen is found, and clearing the dormant flag stops the guard at
// the top from running again while capture is live.
capture.SelectScreen(selectedScreen); capture.Start(); sessionDisplayDormant = false; sessionEndedExplicitly = false;
ApplyEvidence();
if (remembered.Devices.Length > 0)
{ SaveQuickProfile(); quickSession = remembered.Profile.Enabled; }
RenderStep();
}
catch (Exception error)
{
// Only the server this call was started for is told to end its session, never a replacement.
if (server == expected) expected.EndViewerSession(true, null);
if (!closing) ShowNotice(error.Message, true);
}
finally
{
restoringSessionDisplay = false;
// Runs on every exit, including early returns, so a display brought up for a vanished session is
// put back to sleep.
if (closing || server != expected || !expected.HasAuthenticatedViewer)
SuspendSessionDisplay(sessionEndedExplicitly);
}
}
}
}
