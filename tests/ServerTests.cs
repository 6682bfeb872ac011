/*
 * BridgeServer over loopback HTTP, as the USB route uses it: the viewer page, code pairing, frames
 * from a running CaptureEngine, and the checks every request passes (Host/Origin, request parsing,
 * codes and tokens, input, ended sessions, the APK download).
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace TabletBridge.Tests
{
    /// <summary>
    /// Exercises BridgeServer end to end over loopback sockets. Start places a server on two free
    /// ports with its own devices file, and Pair posts the current pair code to obtain a bearer
    /// token. Every request then goes through the raw-socket Client, so its bytes are exactly as
    /// written. The tests also read server state such as PairCode, HasAuthenticatedViewer and
    /// SessionWasClosed, and call server methods to end or expire sessions. The order of calls
    /// matters, because a pair code works once and only one viewer holds a session at a time.
    /// </summary>
    [Collection(Sandbox.Name)]
    public sealed class ServerTests
    {
        /// <summary>A server on free ports with its own devices file; TLS uses the test certificate.</summary>
        internal static BridgeServer Start(bool tls, out int usb, out int secure, CaptureEngine capture = null)
        {
            usb = Sandbox.FreePort();
            // FreePort releases its port before returning, so two calls can hand back the same
            // number; the loop retries until the secure port differs.
            do secure = Sandbox.FreePort(); while (secure == usb);
            var devices = new RememberedDevices(Path.Combine(Sandbox.NewFolder(), "remembered-devices.dat"));
            var server = new BridgeServer(capture ?? new CaptureEngine(), devices, usb, secure, Sandbox.Certificate);
            server.Start(tls, tls ? "127.0.0.1" : null);
            return server;
        }

        internal static string Pair(Client client, BridgeServer server)
        {
            // A 200 reply carries the session token under "token". Pairing also replaces PairCode,
            // so each call reads the code that is current at that moment.
            var reply = client.Json("/api/pair", new { code = server.PairCode, name = "Tab" });
            Assert.Equal(200, reply.Status);
            return reply["token"];
        }

        [Fact]
        public void UsbViewerPairsAndStreamsFrames()
        {
            var capture = new CaptureEngine();
            // A screen is selected and capture is started before any frames can exist. Stop sits
            // in finally, so a failed assertion never leaves capture running.
            capture.SelectScreen(Screen.PrimaryScreen.DeviceName);
            capture.Start();
            bool started = false;
            try
            {
                using (var server = Start(false, out int port, out _, capture))
                using (var client = new Client(port))
                {
                    // The handler is attached before pairing, so the start event cannot be missed;
                    // SpinUntil then gives it up to 5 seconds to fire.
                    server.ViewerSessionStarted += () => started = true;
                    var page = client.Send("GET", "/");
                    Assert.Equal(200, page.Status);
                    Assert.StartsWith("text/html", page.Headers["Content-Type"]);
                    // The page must carry a Content-Security-Policy that allows scripts from its
                    // own origin.
                    Assert.Contains("script-src 'self'", page.Headers["Content-Security-Policy"]);
                    Assert.Equal(200, client.Send("GET", "/viewer.js").Status);

                    string token = Pair(client, server);
                    Assert.True(System.Threading.SpinWait.SpinUntil(() => started, 5000));
                    Assert.True(server.HasAuthenticatedViewer);
                    Assert.Equal(200, client.Send("GET", "/api/status", token: token).Status);

                    Reply frame = null;
                    // A 409 means no frame is ready yet. The loop makes up to 100 tries, 100 ms
                    // apart (about 10 seconds in all), and the first request goes out without a
                    // sleep.
                    for (int i = 0; i < 100 && (frame == null || frame.Status == 409); i++)
                    {
                        if (frame != null) System.Threading.Thread.Sleep(100);
                        frame = client.Send("GET", "/api/frame", token: token);
                    }
                    Assert.Equal(200, frame.Status);
                    Assert.Equal("image/jpeg", frame.Headers["Content-Type"]);
                    // 0xFF 0xD8 are the JPEG start-of-image marker.
                    Assert.Equal(new byte[] { 0xFF, 0xD8 }, frame.Body.Take(2));

                    // The Xvfb screen does not change: most long polls end with nothing new, but the
                    // last frame comes again under a new number, so past the server's 8 seconds the
                    // viewer still counts as receiving.
                    long after = long.Parse(frame.Headers["X-Frame-Sequence"]);
                    // Polling runs for 9 seconds, past the server's 8. Each call passes the last
                    // sequence seen together with wait=1, and the server echoes the wait back in
                    // X-Frame-Wait. A 204 means nothing newer arrived; a 200 moves after forward.
                    bool nothingNew = false, again = false;
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    while (clock.ElapsedMilliseconds < 9000)
                    {
                        var next = client.Send("GET", "/api/frame?after=" + after + "&wait=1", token: token);
                        Assert.Equal("1", next.Headers["X-Frame-Wait"]);
                        if (next.Status == 204) { nothingNew = true; continue; }
                        Assert.Equal(200, next.Status);
                        after = long.Parse(next.Headers["X-Frame-Sequence"]);
                        again = true;
                    }
                    // Both outcomes must have occurred at least once during the 9 seconds.
                    Assert.True(nothingNew && again);
                    // The delivered frame was recorded before this connection's next request.
                    Assert.True(server.ViewerReceiving);
                }
            }
            finally { capture.Stop(); }
        }

        [Fact]
        public void RequestsForOtherHostsOrOriginsAreRefused()
        {
            using (var server = Start(false, out int port, out _))
            using (var client = new Client(port))
            {
                // An empty host makes Send leave the Host header out altogether.
                Assert.Equal(403, client.Send("GET", "/", host: "").Status);
                // The refusals cover a wrong port, a foreign name, userinfo before the address, a
                // foreign origin, and the right address with the https scheme.
                Assert.Equal(403, client.Send("GET", "/", host: "127.0.0.1:" + (port + 1)).Status);
                Assert.Equal(403, client.Send("GET", "/", host: "attacker.example:" + port).Status);
                Assert.Equal(403, client.Send("GET", "/", host: "user@127.0.0.1:" + port).Status);
                Assert.Equal(403, client.Send("GET", "/", origin: "http://attacker.example").Status);
                Assert.Equal(403, client.Send("GET", "/", origin: "https://127.0.0.1:" + port).Status);
                // The refusals kept the connection open, and the page's own names pass.
                Assert.Equal(200, client.Send("GET", "/", origin: "http://127.0.0.1:" + port).Status);
                Assert.Equal(200, client.Send("GET", "/", host: "localhost:" + port).Status);
            }
        }

        static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

        [Fact]
        public void MalformedRequestsGet400AndTheConnectionCloses()
        {
            using (var server = Start(false, out int port, out _))
            {
                // Every raw request below carries a valid Host, so each one fails for its own
                // reason only.
                string host = "Host: 127.0.0.1:" + port + "\r\n";
                // Each request ends where the server stops reading, so no unread bytes reset the
                // connection before the 400 arrives.
                string big = "GET / HTTP/1.1\r\n" + host + "X-Big: ";
                // Each request breaks one rule: HTTP/1.0, a path beginning with //, a
                // 2048-character path, a head that reaches 16385 bytes without ending, a non-ASCII
                // byte in a header, a repeated Host, a folded header line, a chunked body, a
                // Content-Length of 4097, a signed length, and a body length on a GET.
                byte[][] requests =
                {
                    Ascii("GET / HTTP/1.0\r\n" + host + "\r\n"),
                    Ascii("GET //other HTTP/1.1\r\n" + host + "\r\n"),
                    Ascii("GET /" + new string('a', 2048) + " HTTP/1.1\r\n" + host + "\r\n"),
                    Ascii(big + new string('a', 16385 - big.Length)),
                    Ascii("GET / HTTP/1.1\r\n" + host + "X-Name: caf").Concat(new byte[] { 0xE9 }).ToArray(),
                    Ascii("GET / HTTP/1.1\r\n" + host + host + "\r\n"),
                    Ascii("GET / HTTP/1.1\r\n" + host + " X-Folded: yes\r\n\r\n"),
                    Ascii("POST /api/pair HTTP/1.1\r\n" + host + "Transfer-Encoding: chunked\r\n\r\n"),
                    Ascii("POST /api/pair HTTP/1.1\r\n" + host + "Content-Length: 4097\r\n\r\n"),
                    Ascii("POST /api/pair HTTP/1.1\r\n" + host + "Content-Length: +2\r\n\r\n"),
                    Ascii("GET / HTTP/1.1\r\n" + host + "Content-Length: 2\r\n\r\n"),
                };
                foreach (byte[] request in requests)
                    using (var client = new Client(port))
                    {
                        var reply = client.Raw(request);
                        // If the assertion fails, the message names the failing request by its
                        // first 40 bytes.
                        Assert.True(reply.Status == 400, Encoding.ASCII.GetString(request, 0, 40));
                        Assert.Equal("close", reply.Headers["Connection"]);
                    }
            }
        }

        [Fact]
        public void PairCodesAreSingleUseOneViewerAtATimeAndRateLimited()
        {
            using (var server = Start(false, out int port, out _))
            using (var client = new Client(port))
            {
                string used = server.PairCode;
                // Pairing uses up the code and replaces it with a new one.
                Pair(client, server);
                Assert.NotEqual(used, server.PairCode);
                // The used code now gets 401; this is the first wrong code.
                Assert.Equal(401, client.Json("/api/pair", new { code = used }).Status);
                // The right code while a viewer is connected: busy, not counted as a failure.
                Assert.Equal(409, client.Json("/api/pair", new { code = server.PairCode }).Status);
                // A JSON array in place of an object gets 400.
                Assert.Equal(400, client.Send("POST", "/api/pair", "[1]").Status);
                // Together with the one above, these make five 401s for wrong codes.
                for (int i = 0; i < 4; i++) Assert.Equal(401, client.Json("/api/pair", new { code = "1234567" }).Status);
                // Freeing the single viewer slot means the next refusal cannot be a 409. The 429
                // therefore comes from the rate limit, even though the right code is sent.
                server.DisconnectViewer();
                var limited = client.Json("/api/pair", new { code = server.PairCode });
                Assert.Equal(429, limited.Status);
                Assert.Equal("60", limited.Headers["Retry-After"]);
            }
        }

        [Fact]
        public void SessionCallsNeedTheTokenAndInputIsCheckedAndLimited()
        {
            using (var server = Start(false, out int port, out _))
            using (var client = new Client(port))
            {
                // With no Authorization header, session calls get 401.
                Assert.Equal(401, client.Send("GET", "/api/status").Status);
                // A random token in the app's own 43-character form is still refused.
                Assert.Equal(401, client.Send("GET", "/api/frame", token: Sandbox.RandomText()).Status);
                string token = Pair(client, server);
                // Remembering a device needs TLS; over cleartext the path does not exist.
                Assert.Equal(404, client.Json("/api/remember-device", new { id = "tablet-0123456789abcdef" }, token).Status);

                var click = new { kind = "click", x = 0.5, y = 0.5 };
                // Input is off by default, so even a valid click gets 403 until AllowInput is set.
                Assert.Equal(403, client.Json("/api/input", click, token).Status);
                server.AllowInput = true;
                // The rejected events are an unknown kind, an x past 1, a scroll delta of 121, and
                // a coordinate given as text; each gets 400.
                Assert.Equal(400, client.Json("/api/input", new { kind = "drag", x = 0.5, y = 0.5 }, token).Status);
                Assert.Equal(400, client.Json("/api/input", new { kind = "click", x = 1.5, y = 0.5 }, token).Status);
                Assert.Equal(400, client.Json("/api/input", new { kind = "scroll", x = 0.5, y = 0.5, delta = 121 }, token).Status);
                Assert.Equal(400, client.Json("/api/input", new { kind = "click", x = "left", y = 0.5 }, token).Status);
                // No screen is selected, so valid events reach CaptureEngine.Input and get 409;
                // the 61st within one second is refused before that.
                var sent = System.Diagnostics.Stopwatch.StartNew();
                // Sends 61 valid clicks back to back on one connection.
                var statuses = Enumerable.Range(0, 61).Select(i => client.Json("/api/input", click, token).Status).ToList();
                // The limit is checked only if all 61 went out within 900 ms, so a slow machine
                // skips the assertions rather than failing them.
                if (sent.ElapsedMilliseconds < 900)
                {
                    Assert.All(statuses.Take(60), s => Assert.Equal(409, s));
                    Assert.Equal(429, statuses[60]);
                }
            }
        }

        [Fact]
        public void EndedSessionsAnswer410OnlyWhenEndedOnPurpose()
        {
            using (var server = Start(false, out int port, out _))
            using (var client = new Client(port))
            {
                // Stays null until ViewerSessionEnded fires, then holds the intentional flag the
                // event reports.
                bool? ended = null;
                server.ViewerSessionEnded += intentional => ended = intentional;
                string first = Pair(client, server);
                // A disconnect posted with intentional = true raises the event with true and sets
                // SessionWasClosed.
                Assert.Equal(200, client.Json("/api/disconnect", new { intentional = true }, first).Status);
                Assert.True(ended);
                Assert.True(server.SessionWasClosed);
                // The old token now gets 410 rather than 401.
                Assert.Equal(410, client.Send("GET", "/api/frame", token: first).Status);
                // Must report true within 5000 ms.
                Assert.True(server.WaitForSessionEndDelivery(5000));

                string second = Pair(client, server);
                // A disconnect from the server side reports intentional = false, and the token
                // afterwards gets a plain 401, not 410.
                server.DisconnectViewer();
                Assert.False(ended);
                Assert.Equal(401, client.Send("GET", "/api/status", token: second).Status);

                // A viewer silent for more than 15 seconds is dropped; a fresh one is not.
                string third = Pair(client, server);
                // At the current time the viewer is fresh, so nothing is expired.
                Assert.False(server.ExpireAbandonedViewer(DateTime.UtcNow));
                // Sixteen seconds on is past the 15-second limit, so the viewer is dropped and its
                // token stops working.
                Assert.True(server.ExpireAbandonedViewer(DateTime.UtcNow.AddSeconds(16)));
                Assert.Equal(401, client.Send("GET", "/api/status", token: third).Status);
            }
        }

        [Fact]
        public void AppInfoAndApkCarryTheSameHash()
        {
            using (var server = Start(false, out int port, out _))
            using (var client = new Client(port))
            {
                // Asked without a token: app-info and the APK download are open before pairing.
                var info = client.Send("GET", "/api/app-info");
                Assert.Equal(200, info.Status);
                Assert.Equal(true, info.Json["available"]);
                Assert.Equal(false, info.Json["native"]);
                var apk = client.Send("GET", "/android/TabletBridge.apk");
                Assert.Equal(200, apk.Status);
                // ZIP archives, and so APKs, begin with the letter P.
                Assert.Equal((byte)'P', apk.Body[0]);
                // Both the app-info field and the download header must give the lower-case hex of
                // the served bytes.
                string hash = Sandbox.Sha256(apk.Body).ToLowerInvariant();
                Assert.Equal(hash, info["sha256"]);
                Assert.Equal(hash, apk.Headers["X-APK-SHA256"]);
                // The download's file name uses the same version that app-info reports.
                Assert.Contains("TabletBridge-Android-" + info["version"] + ".apk", apk.Headers["Content-Disposition"]);
            }
            // Something that is not a ZIP is never offered.
            using (var server = Start(false, out int port, out _))
            using (var client = new Client(port))
            {
                // The package reader is replaced with bytes that are not a ZIP. App-info then
                // reports the package as unavailable, and the download gets 404.
                server.AndroidPackageReader = () => Encoding.ASCII.GetBytes("<html>not an apk</html>");
                Assert.Equal(false, client.Send("GET", "/api/app-info").Json["available"]);
                Assert.Equal(404, client.Send("GET", "/android/TabletBridge.apk").Status);
            }
        }
    }
}
