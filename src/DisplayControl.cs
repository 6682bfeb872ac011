/*
 * Installs and talks to an elevated display service that adds a virtual monitor, keeping the
 * physical monitor layout in place around it. InstallAsync extracts an embedded executable, runs
 * it with the runas verb, checks the registry marker and then sends IDLE. Each command goes over a
 * local named pipe as one UTF-8 line, and the reply line must be "OK" or "ERR <text>". Acquire
 * captures the physical layout, sends ACQUIRE, waits for the virtual target and restores the
 * layout. It returns a Lease that keeps the pipe open and pings it. Disposing the Lease sends
 * RELEASE and restores the layout again. PrepareSelectedAsync switches Windows to extended mode for
 * a picked display, and ApplyPreparedDisplayAsync hands a prepared virtual display to the service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TabletBridge
{
    internal static class DisplayControl
    {
        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE that Installed and Current read to decide whether the
        /// service is set up.
        /// </summary>
        private const string Config = @"SOFTWARE\BRASATIA\TabletBridgeDisplay";
        private const string Pipe = "BRASATIA.TabletBridge.Display.v1";
        /// <summary>
        /// True only when the key exists, Version is 1 and OwnerSid equals the current user's SID,
        /// ignoring case. Any read failure counts as not installed.
        /// </summary>
        internal static bool Installed
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Config))
                    {
                        return k != null &&
                            Convert.ToInt32(k.GetValue("Version", 0)) == 1 &&
                            string.Equals(k.GetValue("OwnerSid") as string,
                                WindowsIdentity.GetCurrent().User.Value,
                                StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch (Exception) { return false; }
            }
        }
        /// <summary>
        /// Also requires a Build value of at least 411. InstallAsync uses this as its success test
        /// after the installer exits.
        /// </summary>
        internal static bool Current
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Config))
                        return Installed && Convert.ToInt32(k.GetValue("Build", 0)) >= 411;
                }
                catch (Exception) { return false; }
            }
        }
        /// <summary>
        /// True for the id "mtt:auto" or for device paths starting with the \\?\DISPLAY#MTT prefix.
        /// Null or empty is false.
        /// </summary>
        internal static bool OwnsTarget(string id)
        {
            return id == "mtt:auto" || (!string.IsNullOrEmpty(id) &&
                id.StartsWith(@"\\?\DISPLAY#MTT", StringComparison.OrdinalIgnoreCase));
        }

        internal static async Task InstallAsync()
        {
            // A fresh GUID-named folder per install keeps concurrent or leftover runs from
            // colliding.
            string dir = Path.Combine(Path.GetTempPath(), "TabletBridge-Display-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "TabletBridge.DisplayService.exe");
            try
            {
                // A missing embedded resource aborts before any elevation prompt is shown.
                using (var s = typeof(DisplayControl).Assembly.GetManifestResourceStream("TabletBridge.DisplayService"))
                {
                    if (s == null) throw new InvalidOperationException("가상 화면 제어 설치 파일이 없습니다.");
                    using (var f = File.Create(exe)) s.CopyTo(f);
                }
                using (var p = new Process())
                {
                    // The runas verb needs UseShellExecute, so no output can be captured; only the
                    // exit code and registry are checked. The argument carries the same SID that
                    // Installed compares with OwnerSid.
                    var psi = new ProcessStartInfo(exe, "--install " + WindowsIdentity.GetCurrent().User.Value)
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = dir
                    };
                    p.StartInfo = psi;
                    p.Start();
                    // The blocking wait runs on the pool, and the continuation resumes on the
                    // caller's context.
                    await Task.Run(() => p.WaitForExit()).ConfigureAwait(true);
                    // A zero exit code is not enough; the registry must also show the current
                    // build for this user.
                    if (p.ExitCode != 0 || !Current) throw new InvalidOperationException("가상 화면 자동 연결 준비를 완료하지 못했습니다.");
                }
                // Return the display service to idle before reporting success.
                // Idle blocks on pipe I/O (up to 2.5 s to connect and 12 s for the reply), so it
                // runs on the pool too.
                await Task.Run(() => Idle()).ConfigureAwait(true);
            }
            finally
            {
                // Deletes the extracted file, and the folder only if it is empty. An IOException
                // here is ignored so it cannot replace the install outcome.
                try { if (File.Exists(exe)) File.Delete(exe); if (Directory.Exists(dir) && Directory.GetFiles(dir).Length == 0) Directory.Delete(dir); }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Heading for the state ApplyPreparedDisplayAsync left: its message once a display was
        /// handed to the control, or why none was. Read when Current is still false afterwards.
        /// </summary>
        internal static string StatusTitle { get { return statusTitle; } }
        private static string statusTitle = "가상 화면 자동 연결이 준비되지 않았어요";

        /// <summary>
        /// Switches Windows to extended mode and looks the picked display up again by its stable
        /// id, since Windows renumbers screens while it rearranges them. Never throws for a display
        /// that fails to come back; the result says so instead.
        /// </summary>
        internal static async Task<DisplayResult> PrepareSelectedAsync(DisplayChoice choice)
        {
            string target = choice.Virtual ? choice.StableId : null;
            // SetDisplayConfig can block while the screens change, so it runs on the pool.
            int code = await Task.Run(() => DisplayTopology.Extend()).ConfigureAwait(true);
            if (code != 0)
                return new DisplayResult { Error = "Windows 디스플레이 설정이 확장 모드를 거부했습니다. (코드 " + code + ")", TargetDisplayId = target };
            // Up to 20 looks 150 ms apart (about 3 s) for the screens to settle.
            for (int i = 0; i < 20; i++)
            {
                DisplayChoice found = DisplayTopology.GetDisplays().FirstOrDefault(d =>
                    string.Equals(d.StableId, choice.StableId, StringComparison.OrdinalIgnoreCase));
                if (found != null) return new DisplayResult { Ready = true, TargetDisplayId = found.Virtual ? found.StableId : null };
                await Task.Delay(150).ConfigureAwait(true);
            }
            return new DisplayResult { TargetDisplayId = target };
        }

        /// <summary>
        /// Hands a prepared virtual display to the service so it is switched on when a tablet
        /// connects and off when it leaves: installs or updates the service when it is not
        /// current (InstallAsync ends with IDLE), else just sends IDLE. A display the control does
        /// not own is left alone; StatusTitle then says why.
        /// </summary>
        internal static async Task ApplyPreparedDisplayAsync(string targetId, string message)
        {
            if (!OwnsTarget(targetId))
            {
                statusTitle = "선택한 화면은 자동 연결·해제를 지원하지 않아요";
                return;
            }
            if (!Current) await InstallAsync().ConfigureAwait(true);
            else await Task.Run(() => Idle()).ConfigureAwait(true);
            statusTitle = message;
        }

        /// <summary>
        /// Impersonation level lets the service impersonate this client. A 2.5 s connect timeout
        /// becomes an IOException with a user message. The pipe is disposed on every failure, so a
        /// caller only ever owns a connected stream.
        /// </summary>
        private static NamedPipeClientStream Connect()
        {
            var pipe = new NamedPipeClientStream(".", Pipe, PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
            try { pipe.Connect(2500); return pipe; }
            catch (TimeoutException ex) { pipe.Dispose(); throw new IOException("가상 화면 제어 서비스에 연결할 수 없습니다. PC에서 가상 화면 제어 준비를 다시 실행하세요.", ex); }
            catch { pipe.Dispose(); throw; }
        }
        /// <summary>
        /// Sends one line and blocks for one reply of at most 1024 bytes within 12 s. End of
        /// stream, "ERR x" (reported as x) and any other non-OK reply all raise IOException.
        /// </summary>
        private static void Send(Stream pipe, string command)
        {
            byte[] b = Encoding.UTF8.GetBytes(command + "\n");
            pipe.Write(b, 0, b.Length);
            pipe.Flush();
            string r = DisplayPipe.ReadLine(pipe, 12000, 1024, false);
            if (r == null) throw new IOException("가상 화면 제어 연결이 종료되었습니다.");
            if (r != "OK") throw new IOException(r.StartsWith("ERR ") ? r.Substring(4) : "가상 화면 제어 응답을 확인하지 못했습니다.");
        }
        /// <summary>
        /// Uses its own short-lived connection, closed right after the reply.
        /// </summary>
        internal static void Idle()
        {
            using (NamedPipeClientStream pipe = Connect()) Send(pipe, "IDLE");
        }
        /// <summary>
        /// Restores the captured layout before ACQUIRE, then polls up to 60 × 100 ms (about 6 s)
        /// for the virtual target, then restores it again. Not finding the target in time is not an
        /// error.
        /// </summary>
        internal static Lease Acquire()
        {
            DisplayTopology.PhysicalLayout physical = DisplayTopology.CapturePhysical();
            Restore(physical);
            NamedPipeClientStream pipe = Connect();
            try
            {
                Send(pipe, "ACQUIRE");
                for (int i = 0; i < 60 && DisplayTopology.FindControlledTarget("mtt:auto") == null; i++)
                    Thread.Sleep(100);
                Restore(physical);
                // Ownership of the pipe passes to the Lease. On any failure the catch disposes the
                // pipe and restores the layout before rethrowing.
                return new Lease(pipe);
            }
            catch { pipe.Dispose(); Restore(physical); throw; }
        }
        private static void Restore(DisplayTopology.PhysicalLayout physical)
        {
            // Retry briefly, then report the failure so a monitor is not
            // silently left disabled.
            int error = 0;
            // Up to 20 tries 100 ms apart (about 2 s). The last nonzero code from RestorePhysical
            // is appended to the message.
            for (int i = 0; i < 20; i++)
            {
                error = DisplayTopology.RestorePhysical(physical);
                if (error == 0) return;
                Thread.Sleep(100);
            }
            throw new IOException("물리 모니터 배치를 복원하지 못했습니다. " + error);
        }
        /// <summary>
        /// The gate lock makes heartbeat and Dispose take turns, so Close runs once against the
        /// pipe.
        /// </summary>
        internal sealed class Lease : IDisposable
        {
            private NamedPipeClientStream pipe;
            private Timer heartbeat;
            /// <summary>
            /// Volatile because it is written on the timer thread and read by other threads.
            /// </summary>
            private volatile bool failed;
            internal bool Failed { get { return failed; } }
            private readonly object gate = new object();
            internal Lease(NamedPipeClientStream p)
            {
                pipe = p;
                // Pings every 3 s after a first 3 s delay. A failed PING closes without RELEASE
                // and sets Failed. Later ticks then return early because pipe is null.
                heartbeat = new Timer(delegate(object state)
                {
                    lock (gate)
                    {
                        if (pipe == null) return;
                        try { Send(pipe, "PING"); }
                        catch (Exception)
                        {
                            try { Close(false); } catch (Exception) { }
                            finally { failed = true; }
                        }
                    }
                }, null, 3000, 3000);
            }
            private void Close(bool graceful)
            {
                // Fields are cleared first, so a second Close returns immediately.
                NamedPipeClientStream p = pipe; pipe = null;
                Timer h = heartbeat; heartbeat = null;
                if (h != null) h.Dispose();
                if (p == null) return;
                DisplayTopology.PhysicalLayout current = null;
                try
                {
                    // Capture the current physical layout, let the service
                    // release the virtual display, then restore that layout.
                    current = DisplayTopology.CapturePhysical();
                    // A non-graceful close skips RELEASE because the pipe has already failed.
                    if (graceful) Send(p, "RELEASE");
                }
                finally
                {
                    // The pipe is disposed even if capture or RELEASE throws. The layout is
                    // restored only when capture succeeded, after waiting up to about 6 s for the
                    // virtual target to disappear.
                    p.Dispose();
                    if (current != null)
                    {
                        for (int i = 0; i < 60 && DisplayTopology.FindControlledTarget("mtt:auto") != null; i++)
                            Thread.Sleep(100);
                        Restore(current);
                    }
                }
            }
            /// <summary>
            /// Shares the heartbeat's lock, so a ping in flight finishes before RELEASE is sent.
            /// </summary>
            public void Dispose() { lock (gate) Close(true); }
        }
    }
    internal static class DisplayPipe
    {
        /// <summary>
        /// Reads one byte per call up to limit bytes and returns the text before "\n" without a
        /// trailing "\r". It returns null at end of stream, even if some bytes were already read.
        /// Filling all limit bytes without a newline throws IOException; with limit 1024, 1024
        /// bytes and no "\n" fail.
        /// </summary>
        internal static string ReadLine(Stream stream, int timeoutMs, int limit, bool ascii)
        {
            byte[] b = new byte[limit]; Stopwatch age = Stopwatch.StartNew();
            using (var ctl = new CancellationTokenSource())
            {
                Task delay = Task.Delay(timeoutMs, ctl.Token);
                // The one delay task bounds the whole line, not each byte, and finally cancels it
                // once reading ends.
                try
                {
                    for (int n = 0; n < b.Length; n++)
                    {
                        if (age.ElapsedMilliseconds >= timeoutMs) throw new TimeoutException("가상 화면 제어 응답 시간이 초과되었습니다.");
                        Task<int> read = Task<int>.Factory.FromAsync(
                            stream.BeginRead, stream.EndRead, b, n, 1, null);
                        // If the delay wins, the pending read is abandoned and a continuation
                        // observes its later fault.
                        if (!ReferenceEquals(Task.WhenAny(read, delay).GetAwaiter().GetResult(), read))
                        {
                            // Observe any late failure of the abandoned read.
                            read.ContinueWith(
                                delegate(Task<int> t) { GC.KeepAlive(t.Exception); },
                                CancellationToken.None,
                                TaskContinuationOptions.NotOnRanToCompletion |
                                    TaskContinuationOptions.NotOnCanceled |
                                    TaskContinuationOptions.ExecuteSynchronously,
                                TaskScheduler.Default);
                            throw new TimeoutException("가상 화면 제어 응답 시간이 초과되었습니다.");
                        }
                        if (read.GetAwaiter().GetResult() == 0) return null;
                        byte v = b[n];
                        // Bytes are decoded only once the whole line has arrived, so multi-byte
                        // UTF-8 characters split across single-byte reads decode correctly.
                        if (v == 0x0A) return Encoding.UTF8.GetString(b, 0, n).TrimEnd('\r');
                        // In ASCII mode, reject non-printable bytes promptly.
                        if (ascii && (v < 32 || v > 126))
                            throw new IOException("Invalid display command.");
                    }
                    throw new IOException("Display control message is too long.");
                }
                finally { ctl.Cancel(); }
            }
        }
    }
}
