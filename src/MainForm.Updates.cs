/*
 * Handles the form's load, resize and DPI events, the tool-setup operation, the application's own
 * update check, progress display and small filters for the network and display lists. Loading
 * starts the update clock and an automatic update check. A manual check follows the same path but
 * reports its outcome in message boxes. Setup runs through RunOperation, whose progress reports
 * reach OperationProgressed. The closing flag and the lifetime token stop work from touching the
 * form once shutdown begins.
 */
using System;
using System.IO.Compression;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TabletBridge
{
	internal sealed partial class MainForm : Form
	{
		async void MainForm_Load(object sender, EventArgs e)
		{
			updateClock.Start();
			// Passing false makes this an automatic check, so it runs only when
			// ApplicationUpdate.Enabled is true and shows no dialogs.
			await CheckApplicationUpdateAsync(false);
		}

		void MainForm_SizeChanged(object sender, EventArgs e)
		{
			// Skipped until layout is ready, and while the window is minimized or maximized.
			if (layoutReady && WindowState == FormWindowState.Normal)
			{
				Reflow();
			}
		}

		void MainForm_DpiChanged(object sender, EventArgs e)
		{
			QueueMainLayout();
		}

		async Task PrepareAdbAsync()
		{
			if (licenseAccepted && !busy)
			{
				await RunOperation(async delegate(IProgress<SetupProgress> report, CancellationToken token)
				{
					await SetupService.PrepareAdbAsync(true, report, token);
				}, true);
				// The form may start closing during the await, so the UI is refreshed only if it
				// is still open.
				if (!closing)
				{
					ApplyEvidence();
					if (flow.ToolsReady)
					{
						RenderKeepingNotice();
					}
					else
					{
						UpdateConsent();
						UpdatePageStatus();
						UpdateNavigation();
					}
				}
			}
		}

		async Task CheckApplicationUpdateAsync(bool manual)
		{
			// The checkingApplicationUpdate flag prevents overlapping checks. A manual check
			// ignores ApplicationUpdate.Enabled.
			if (!checkingApplicationUpdate && !closing && (manual || ApplicationUpdate.Enabled))
			{
				checkingApplicationUpdate = true;
				try
				{
					ApplicationRelease release = await ApplicationUpdate.CheckAsync(lifetime.Token);
					if (release == null)
					{
						applicationUpdateStatus = "최신 버전입니다.";
						if (manual)
						{
                            DpiMessage.Show(this, applicationUpdateStatus, "TabletBridge 업데이트", MessageBoxButtons.OK, MessageBoxIcon.None);
                        }
						return;
					}
                    applicationUpdateStatus = "새 버전을 받는 중입니다.";
                    // The downloaded update is kept in readyApplicationUpdate so that
                    // TryApplyApplicationUpdate can install it.
                    readyApplicationUpdate = await ApplicationUpdate.DownloadAsync(release, lifetime.Token);
					applicationUpdateStatus = "버전 " + release.Version + " 설치 준비 완료";
					if (manual)
					{
						manualUpdateRequested = true;
					}
					if (!TryApplyApplicationUpdate() && manual)
					{
                        DpiMessage.Show(this, "업데이트가 준비되었습니다. 태블릿 연결을 종료하면 자동으로 설치합니다.", "TabletBridge 업데이트", MessageBoxButtons.OK, MessageBoxIcon.None);
                    }
				}
				catch (OperationCanceledException)
				{
				}
				catch (Exception ex)
				{
					// Cancellation through the lifetime token is swallowed silently, while any
					// other failure sets this status.
					applicationUpdateStatus = "업데이트 서버에 연결하지 못했습니다.";
					if (manual)
					{
                        DpiMessage.Show(this, applicationUpdateStatus + "\n" + ex.Message, "TabletBridge 업데이트", MessageBoxButtons.OK, MessageBoxIcon.None);
                    }
				}
				finally
				{
					// Always cleared, even on the early return or an error, so that later checks
					// can run.
					checkingApplicationUpdate = false;
				}
			}
		}

		void OperationProgressed(SetupProgress p)
		{
			if (!closing && busy)
			{
				footerHint.Text = p.Message;
				// A negative Percent shows a marquee. Other values are clamped to 0–100, so 130
				// becomes 100.
				progress.Style = p.Percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
				if (p.Percent >= 0)
				{
					progress.Value = Math.Max(0, Math.Min(100, p.Percent));
				}
			}
		}

		static NetworkChoice[] DiscoverNetworks()
		{
			return NetworkDiscovery.GetChoices();
		}

		static bool UsbNetworkFilter(NetworkChoice n)
		{
			return n.UsbNetwork;
		}

		bool NetworkPreferenceFilter(NetworkChoice n)
		{
			return n.UsbNetwork == preferUsbNetwork;
		}
		static DisplayControl.Lease AcquireDisplayLease()
		{
			return DisplayControl.Acquire();
		}

		bool DisplayChoiceSelected(DisplayChoice d)
		{
			// Compares StableId with selectedDisplayId, ignoring case.
			return string.Equals(d.StableId, selectedDisplayId, StringComparison.OrdinalIgnoreCase);
		}
		sealed class ScreenItem
		{
			public readonly string Device;

			readonly string label;

			public ScreenItem(Screen screen)
			{
				Device = screen.DeviceName;
				label = (screen.Primary ? "PC 주 화면" : "보조 화면") + " · " + screen.Bounds.Width + " × " + screen.Bounds.Height;
			}

			public override string ToString()
			{
				return label;
			}
		}
	}
}
