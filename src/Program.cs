/*
 * Starts the desktop app as a single instance. A firewall command-line request is handled and
 * exits before the instance check. A second launch asks the running copy to restore its window,
 * unless it was started with --background. The first instance then runs the main form and listens
 * for those restore requests.
 */
using System;
using System.Windows.Forms;

namespace TabletBridge
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            PrilaTec.Streaming.DesktopDuplication.EnablePhysicalDisplayCoordinates();
            Branding.Initialize();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Returns before the single-instance mutex is taken, so a firewall command can run
            // while the app is already open.
            if (FirewallSetup.TryHandleCommand(args)) return;
            using (ApplicationInstance instance = new ApplicationInstance("Local\\TabletBridge.Desktop"))
            {
                if (!instance.IsPrimary)
                {
                    if (Array.IndexOf(args, "--background") < 0) instance.ActivateExisting();
                    return;
                }
                try
                {
                    ShortcutRegistration.TryRegister();
                    using (MainForm form = new MainForm())
                    {
                        form.Shown += delegate
                        {
                            // Listening starts only once the form is shown, so its handle exists
                            // when a restore request arrives.
                            instance.Listen(delegate
                            {
                                try
                                {
                                    // BeginInvoke queues the restore onto the form's UI thread. If
                                    // the handle is destroyed between the check and the call, the
                                    // resulting InvalidOperationException is ignored.
                                    if (!form.IsDisposed && form.IsHandleCreated) form.BeginInvoke((MethodInvoker)delegate { form.RestoreWindow(); });
                                }
                                catch (InvalidOperationException) { }
                            });
                        };
                        Application.Run(form);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during registration or the form's run ends in an error message
                    // box instead of an unhandled crash.
                    DpiMessage.Show(ex.Message, "TabletBridge 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
