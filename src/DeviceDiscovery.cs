/*
 * Probes adb for a single USB-attached Android device within one shared 4-second budget and maps
 * the result to a UsbDeviceState with a user message. ProbeAsync lets only one probe run at a time
 * and runs the blocking Probe on the thread pool. Probe locates adb and asks "-d get-state". Only
 * when that reports "device" does it ask "-d get-serialno". Run starts each adb process, watches
 * it against the shared stopwatch and the token, and kills it on any failure. ParseProbe and
 * ParseDevices classify adb text by known phrases, and Status attaches the fixed message for every
 * state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TabletBridge
{
    internal static class DeviceDiscovery
    {
        /// <summary>
        /// Total budget for all adb calls of one probe. Probe creates the stopwatch once and passes
        /// it to both Run calls, so get-serialno only gets the time that get-state left over.
        /// </summary>
        private const int ProbeTimeoutMs = 4000;
        /// <summary>
        /// One-slot gate, so a second caller waits (cancellably) instead of starting a parallel adb
        /// process.
        /// </summary>
        private static readonly SemaphoreSlim ProbeGate = new SemaphoreSlim(1, 1);

        private sealed class ProbeResult
        {
            public string Output;
            public string Error;
            public int ExitCode;
        }

        /// <summary>
        /// The gate is released in finally, so a cancelled or failing probe never leaves it held. A
        /// cancelled wait never entered the try, so it releases nothing.
        /// </summary>
        public static async Task<UsbDeviceStatus> ProbeAsync(CancellationToken token)
        {
            await ProbeGate.WaitAsync(token).ConfigureAwait(false);
            try { return await Task.Run(() => Probe(token), token).ConfigureAwait(false); }
            finally { ProbeGate.Release(); }
        }

        private static UsbDeviceStatus Probe(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Cancellation is rethrown to the caller. A TimeoutException from Run becomes Error
            // with its own timeout message. Process-start, stream and argument failures become the
            // generic Error.
            try
            {
                string exe = AdbBridge.Find();
                // When adb is not found, the result is ToolsMissing and no process is started.
                if (string.IsNullOrEmpty(exe)) return Status(UsbDeviceState.ToolsMissing, "");
                var deadline = Stopwatch.StartNew();
                var state = Run(exe, "-d get-state", deadline, token);
                // The serial passed here is empty, so a successful get-state yields Ready with no
                // serial yet. Any other state, such as Unauthorized or Multiple, is returned at
                // once.
                var probe = ParseProbe(state.Output, state.Error, state.ExitCode, "");
                if (probe.State != UsbDeviceState.Ready) return probe;
                var serialResult = Run(exe, "-d get-serialno", deadline, token);
                string serial = LastLine(serialResult.Output);
                // A failed get-serialno has its own output classified the same way as get-state.
                if (serialResult.ExitCode != 0) return ParseProbe(serialResult.Output, serialResult.Error, serialResult.ExitCode, "");
                // A serial of "unknown" or one holding characters outside letters, digits, dot,
                // underscore and hyphen gives Error rather than Ready.
                if (!ValidSerial(serial)) return Status(UsbDeviceState.Error, "");
                return Status(UsbDeviceState.Ready, serial);
            }
            catch (OperationCanceledException) { throw; }
            catch (TimeoutException) { return new UsbDeviceStatus { State = UsbDeviceState.Error, Message = "기기 확인 시간이 초과되었습니다. USB 케이블과 휴대폰 화면을 확인하세요." }; }
            catch (Win32Exception) { return Status(UsbDeviceState.Error, ""); }
            catch (IOException) { return Status(UsbDeviceState.Error, ""); }
            catch (UnauthorizedAccessException) { return Status(UsbDeviceState.Error, ""); }
            catch (InvalidOperationException) { return Status(UsbDeviceState.Error, ""); }
            catch (ArgumentException) { return Status(UsbDeviceState.Error, ""); }
        }

        /// <summary>
        /// Success only when the exit code is 0 and the last non-empty line equals "device",
        /// ignoring case. Otherwise stderr and stdout are joined, lowercased and matched in order:
        /// multiple, unauthorized, offline, none, else Error. For example, "error: more than one
        /// device/emulator" gives Multiple, even though it also contains "device".
        /// </summary>
        internal static UsbDeviceStatus ParseProbe(string output, string error, int exitCode, string serial)
        {
            if (exitCode == 0 && LastLine(output).Equals("device", StringComparison.OrdinalIgnoreCase))
            {
                // An empty serial is accepted and stays empty. A non-empty one must pass
                // ValidSerial.
                if (!string.IsNullOrEmpty(serial) && !ValidSerial(serial))
                    return Status(UsbDeviceState.Error, "");
                return Status(UsbDeviceState.Ready, serial ?? "");
            }
            string msg = ((error ?? "") + "\n" + (output ?? "")).ToLowerInvariant();
            if (msg.Contains("more than one") || msg.Contains("multiple devices")) return Status(UsbDeviceState.Multiple, "");
            if (msg.Contains("unauthorized") || msg.Contains("not authorized")) return Status(UsbDeviceState.Unauthorized, "");
            if (msg.Contains("offline")) return Status(UsbDeviceState.Offline, "");
            if (msg.Contains("no devices") || msg.Contains("no device") ||
                msg.Contains("device not found") || msg.Contains("no emulators"))
                return Status(UsbDeviceState.None, "");
            return Status(UsbDeviceState.Error, "");
        }

        /// <summary>
        /// Parses a device listing: the "List of devices" header and lines starting with "*" are
        /// skipped. Each remaining line is split on whitespace into serial and state.
        /// </summary>
        internal static UsbDeviceStatus ParseDevices(string output)
        {
            var usb = new List<UsbDeviceStatus>();
            string[] lines = (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("*", StringComparison.Ordinal)) continue;
                string[] parts = Regex.Split(line, @"\s+");
                // A line with only one token has no state and is ignored.
                if (parts.Length < 2) continue;
                string serial = parts[0], state = parts[1].ToLowerInvariant();
                // Only physical USB transports count; network, emulator and
                // mDNS entries are skipped.
                if (serial.IndexOf(':') >= 0 || serial.StartsWith("emulator-", StringComparison.OrdinalIgnoreCase) ||
                    serial.IndexOf("_adb-tls-", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    serial.IndexOf("._tcp", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (!ValidSerial(serial)) continue;
                // Known states map directly. A state of recovery, sideload, bootloader or "no"
                // counts as an Error entry. Any other state is not counted at all.
                if (state == "device") usb.Add(Status(UsbDeviceState.Ready, serial));
                else if (state == "unauthorized") usb.Add(Status(UsbDeviceState.Unauthorized, serial));
                else if (state == "offline") usb.Add(Status(UsbDeviceState.Offline, serial));
                else if (state == "recovery" || state == "sideload" || state == "bootloader" || state == "no") usb.Add(Status(UsbDeviceState.Error, serial));
            }
            // Two or more counted entries give Multiple whatever their states, so one "device"
            // line plus one "unauthorized" line yields Multiple, not Ready.
            if (usb.Count > 1) return Status(UsbDeviceState.Multiple, "");
            if (usb.Count == 1) return usb[0];
            // With no counted entry, the whole text is classified as a failure (exit code 1), so
            // messages such as "offline" still map. An unmatched Error is turned into None, so an
            // empty list reads as nothing connected.
            var error = ParseProbe("", output, 1, "");
            return error.State == UsbDeviceState.Error ? Status(UsbDeviceState.None, "") : error;
        }

        /// <summary>
        /// Example: "R58M1234ABC" passes, while "abc:5555" fails the pattern on the colon.
        /// </summary>
        private static bool ValidSerial(string serial)
        {
            // Real USB serials are short ASCII tokens; anything else is
            // malformed input.
            return !string.IsNullOrEmpty(serial) &&
                !serial.Equals("unknown", StringComparison.OrdinalIgnoreCase) &&
                !serial.StartsWith("emulator-", StringComparison.OrdinalIgnoreCase) &&
                serial.IndexOf("_adb-tls-", StringComparison.OrdinalIgnoreCase) < 0 &&
                Regex.IsMatch(serial, @"\A[A-Za-z0-9._-]{1,128}\z");
        }

        /// <summary>
        /// Returns the last non-empty line, trimmed, so earlier lines in the output do not affect
        /// the result. Null or blank text gives "".
        /// </summary>
        private static string LastLine(string text)
        {
            string[] lines = (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Length == 0 ? "" : lines[lines.Length - 1].Trim();
        }

        /// <summary>
        /// Error and any state without its own case get the default message. A null serial becomes
        /// "".
        /// </summary>
        private static UsbDeviceStatus Status(UsbDeviceState state, string serial)
        {
            string message;
            switch (state)
            {
            case UsbDeviceState.ToolsMissing: message = "USB 연결 도구를 먼저 준비하세요."; break;
            case UsbDeviceState.None: message = "Android 기기를 데이터 USB 케이블로 연결하세요."; break;
            case UsbDeviceState.Unauthorized: message = "휴대폰 화면에서 'USB 디버깅 허용'을 눌러주세요."; break;
            case UsbDeviceState.Offline: message = "기기가 오프라인입니다. 케이블을 다시 꽂고 휴대폰 잠금을 해제하세요."; break;
            case UsbDeviceState.Multiple: message = "USB 기기가 여러 대입니다. 사용할 Android 한 대만 연결하세요."; break;
            case UsbDeviceState.Ready: message = "USB 연결과 휴대폰 승인을 확인했습니다."; break;
            default: message = "기기를 확인하지 못했습니다. USB 케이블과 Android USB 드라이버를 확인하세요."; break;
            }
            return new UsbDeviceStatus { State = state, Serial = serial ?? "", Message = message };
        }

        /// <summary>
        /// Runs one adb command and returns its output and exit code. It throws TimeoutException
        /// once the shared stopwatch passes ProbeTimeoutMs and OperationCanceledException on
        /// cancel.
        /// </summary>
        private static ProbeResult Run(string executable, string arguments,
            Stopwatch deadline, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Checked before starting, so an exhausted budget never launches another adb process.
            if (deadline.ElapsedMilliseconds >= ProbeTimeoutMs) throw new TimeoutException();
            var psi = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(psi))
            {
                if (process == null) throw new InvalidOperationException("ADB process was not created.");
                // Both streams are read from the start, so a full stdout or stderr pipe buffer
                // cannot stall the child while we wait for it to exit.
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                // The registration kills the process as soon as the token is cancelled, even while
                // the loop sits in WaitForExit.
                using (CancellationTokenRegistration registration = token.Register(() => Kill(process)))
                {
                    try
                    {
                        // Polls every 40 ms so cancellation and the deadline are noticed promptly.
                        while (!process.WaitForExit(40))
                        {
                            token.ThrowIfCancellationRequested();
                            if (deadline.ElapsedMilliseconds >= ProbeTimeoutMs) throw new TimeoutException();
                        }
                        // After exit the readers may still be draining; this wait is also bounded
                        // by the deadline.
                        while (!stdout.IsCompleted || !stderr.IsCompleted)
                        {
                            token.ThrowIfCancellationRequested();
                            if (deadline.ElapsedMilliseconds >= ProbeTimeoutMs) throw new TimeoutException();
                            Thread.Sleep(10);
                        }
                        // A cancel arriving after the process finished still wins over returning a
                        // result.
                        token.ThrowIfCancellationRequested();
                        return new ProbeResult {
                            Output = stdout.GetAwaiter().GetResult(),
                            Error = stderr.GetAwaiter().GetResult(),
                            ExitCode = process.ExitCode
                        };
                    }
                    catch
                    {
                        // Timeout, cancel and any other failure kill a still-running adb before
                        // rethrowing, so no child outlives a failed call.
                        Kill(process);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Used from cancel callbacks and cleanup, so errors for an exited or inaccessible process
        /// are swallowed.
        /// </summary>
        private static void Kill(Process process)
        {
            try { if (!process.HasExited) process.Kill(); }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
        }
    }
}
