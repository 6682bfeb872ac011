/*
 * Stand-in for TabletBridge.DisplayService.exe, the elevated display service that switches the
 * virtual display driver's monitor on and off for tablet sessions. The real service drives a
 * device, which cannot be done here, so this one only speaks its side of the protocol: it switches
 * no device and answers every known command with OK. The app embeds this exe as the resource
 * TabletBridge.DisplayService and DisplayControl runs it elevated.
 *
 *   --install <SID>  copies itself to %ProgramData%\BRASATIA\TabletBridgeDisplay, starts that copy
 *                    with --serve, waits until its pipe is up and then writes the install marker
 *                    HKLM\SOFTWARE\BRASATIA\TabletBridgeDisplay (Version 1, OwnerSid, Build 411)
 *                    that DisplayControl.Installed and Current read. Exit code 0 on success.
 *   --serve <SID>    answers IDLE, ACQUIRE, RELEASE and PING on the pipe
 *                    BRASATIA.TabletBridge.Display.v1, one ASCII line in, "OK" or "ERR text" out,
 *                    for the owner SID only. One instance per machine.
 *
 * Unlike a real service it is not started again after Windows restarts; running the app's display
 * preparation again starts it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TabletBridge.DisplayService
{
    internal static class Program
    {
        private const string Config = @"SOFTWARE\BRASATIA\TabletBridgeDisplay";
        private const string Pipe = "BRASATIA.TabletBridge.Display.v1";
        private const string Running = @"Global\BRASATIA.TabletBridge.Display";
        /// <summary>
        /// Set by the serving copy once its first pipe instance exists, so --install writes the
        /// marker only when the app can already connect.
        /// </summary>
        private const string Ready = @"Global\BRASATIA.TabletBridge.Display.Ready";

        private static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--install") return Install(new SecurityIdentifier(args[1]));
            if (args.Length == 2 && args[0] == "--serve") { Serve(new SecurityIdentifier(args[1])); return 0; }
            Console.Error.WriteLine("usage: TabletBridge.DisplayService --install <SID> | --serve <SID>");
            return 2;
        }

        private static int Install(SecurityIdentifier owner)
        {
            Mutex existing;
            // A copy that already serves keeps serving, and its exe cannot be overwritten anyway.
            if (Mutex.TryOpenExisting(Running, out existing)) existing.Dispose();
            else
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRASATIA", "TabletBridgeDisplay");
                Directory.CreateDirectory(dir);
                // The app deletes the exe it ran, so the serving copy lives elsewhere.
                string copy = Path.Combine(dir, "TabletBridge.DisplayService.exe");
                File.Copy(Assembly.GetEntryAssembly().Location, copy, true);
                using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, Ready))
                {
                    Process.Start(new ProcessStartInfo(copy, "--serve " + owner.Value) { UseShellExecute = false, CreateNoWindow = true }).Dispose();
                    if (!ready.WaitOne(10000)) { Console.Error.WriteLine("The display service did not start."); return 1; }
                }
            }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Config))
            {
                k.SetValue("Version", 1, RegistryValueKind.DWord);
                k.SetValue("OwnerSid", owner.Value, RegistryValueKind.String);
                k.SetValue("Build", 411, RegistryValueKind.DWord);
            }
            return 0;
        }

        private static void Serve(SecurityIdentifier owner)
        {
            bool created;
            using (var running = new Mutex(true, Running, out created))
            {
                if (!created) return;
                // The app runs unelevated as the owner, so it gets read and write; this process
                // needs full control to create further instances of the pipe.
                var security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                bool signalled = false;
                while (true)
                {
                    // Several instances, because a Lease holds one pipe open while IDLE uses another.
                    var pipe = new NamedPipeServerStream(Pipe, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, security);
                    if (!signalled)
                    {
                        using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, Ready)) ready.Set();
                        signalled = true;
                    }
                    pipe.WaitForConnection();
                    new Thread(Answer) { IsBackground = true }.Start(pipe);
                }
            }
        }

        /// <summary>
        /// Answers one line at a time until the client closes the pipe, sends something invalid or
        /// stays silent for 15 s (a Lease pings every 3 s).
        /// </summary>
        private static void Answer(object state)
        {
            using (var pipe = (NamedPipeServerStream)state)
            {
                try
                {
                    string line;
                    while ((line = ReadLine(pipe, 15000, 1024, true)) != null)
                    {
                        // Each command would switch the virtual display in the real service; here
                        // they only succeed.
                        string reply = line == "IDLE" || line == "ACQUIRE" || line == "RELEASE" || line == "PING"
                            ? "OK" : "ERR 알 수 없는 가상 화면 제어 명령입니다.";
                        byte[] b = Encoding.UTF8.GetBytes(reply + "\n");
                        pipe.Write(b, 0, b.Length);
                        pipe.Flush();
                    }
                }
                catch (IOException) { }
                catch (TimeoutException) { }
            }
        }

        /// <summary>
        /// The app's DisplayPipe.ReadLine: reads one byte at a time up to limit bytes within one
        /// timeout for the whole line and returns the text before "\n" without a trailing "\r",
        /// null at end of stream. In ASCII mode a non-printable byte throws IOException.
        /// </summary>
        private static string ReadLine(Stream stream, int timeoutMs, int limit, bool ascii)
        {
            byte[] b = new byte[limit]; Stopwatch age = Stopwatch.StartNew();
            using (var ctl = new CancellationTokenSource())
            {
                Task delay = Task.Delay(timeoutMs, ctl.Token);
                try
                {
                    for (int n = 0; n < b.Length; n++)
                    {
                        if (age.ElapsedMilliseconds >= timeoutMs) throw new TimeoutException("Display command timed out.");
                        Task<int> read = Task<int>.Factory.FromAsync(stream.BeginRead, stream.EndRead, b, n, 1, null);
                        if (!ReferenceEquals(Task.WhenAny(read, delay).GetAwaiter().GetResult(), read))
                        {
                            // Observe any late failure of the abandoned read.
                            read.ContinueWith(delegate(Task<int> t) { GC.KeepAlive(t.Exception); },
                                CancellationToken.None,
                                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                                    TaskContinuationOptions.ExecuteSynchronously,
                                TaskScheduler.Default);
                            throw new TimeoutException("Display command timed out.");
                        }
                        if (read.GetAwaiter().GetResult() == 0) return null;
                        byte v = b[n];
                        if (v == 0x0A) return Encoding.UTF8.GetString(b, 0, n).TrimEnd('\r');
                        if (ascii && (v < 32 || v > 126)) throw new IOException("Invalid display command.");
                    }
                    throw new IOException("Display control message is too long.");
                }
                finally { ctl.Cancel(); }
            }
        }
    }
}
