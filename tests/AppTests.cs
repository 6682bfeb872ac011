/*
 * The tablet app's routes over TLS on loopback: enrollment the PC user allows, remembering a
 * paired tablet and its later saved-device login, and the refusals and expiry they rest on.
 */
using System;
using System.Text;
using Xunit;

namespace TabletBridge.Tests
{
    [Collection(Sandbox.Name)]
    public sealed class AppTests
    {
        /// <summary>
        /// Two distinct tablet ids: Other is a second enrolled device, used to show that a valid
        /// secret is still refused with 409 while Id holds the session.
        /// </summary>
        const string Id = "tablet-0123456789abcdef", Other = "tablet-fedcba9876543210";

        /// <summary>
        /// Builds the body that /api/app-connect takes. A fresh random nonce is used unless one is
        /// passed, so Begin("short") below can test the nonce rule.
        /// </summary>
        static object Begin(string nonce = null) => new { id = Id, name = "Galaxy Tab", nonce = nonce ?? Sandbox.RandomText() };

        [Fact]
        public void TabletAppEnrollsWhenThePcAllows()
        {
            // The first out value, the cleartext port, is discarded here. Every request in this
            // test goes to the TLS port.
            using (var server = ServerTests.Start(true, out _, out int port))
            using (var client = new Client(port, tls: true))
            {
                // Both locals are written by the server's event handlers and read by the
                // assertions below.
                AppConnectionPrompt prompt = null; bool remembered = false;
                server.AppConnectionRequested += p => prompt = p;
                server.DeviceRemembered += () => remembered = true;
                string nonce = Sandbox.RandomText();
                // The reply carries the request id, the claim secret and the verification code
                // that this test checks.
                var start = client.Json("/api/app-connect", Begin(nonce));
                Assert.Equal(200, start.Status);
                // The prompt event follows the reply on the server's thread.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => prompt != null, 5000));

                // The code both screens show: SHA-256 of the pinned fingerprint and the nonce.
                string fingerprint;
                using (var cert = Sandbox.Certificate()) fingerprint = Sandbox.Sha256(cert.RawData);
                Assert.Equal(fingerprint, server.Fingerprint);
                // Worked out here independently of the server: the first 12 characters of
                // Sandbox.Sha256 over the pinned fingerprint, a newline and the nonce. Both the
                // reply and the PC prompt must show this value.
                string expected = Sandbox.Sha256(Encoding.UTF8.GetBytes(fingerprint + "\n" + nonce)).Substring(0, 12);
                Assert.Equal(expected, start["verification"]);
                Assert.Equal(expected, prompt.Verification);
                Assert.Equal("Galaxy Tab", prompt.Name);

                var claim = new { request = start["request"], claim = start["claim"] };
                // Until the PC user decides, polling reports "waiting" and hands out no token.
                Assert.Equal("waiting", client.Json("/api/app-connect/status", claim)["state"]);
                Assert.True(server.ResolveAppConnection(prompt.RequestId, true));
                // Checked right after the call with no wait, so DeviceRemembered fires inside
                // ResolveAppConnection.
                Assert.True(remembered);
                var granted = client.Json("/api/app-connect/status", claim);
                Assert.Equal("approved", granted["state"]);
                // The secret handed over on approval is the one the remembered-device store
                // accepts for Id. It is what the tablet later sends to /api/connect-saved.
                Assert.True(server.Remembered.Authenticate(Id, granted["secret"]));
                // The token from the approved poll is a working session token.
                Assert.Equal(200, client.Send("GET", "/api/status", token: granted["token"]).Status);
            }
        }

        [Fact]
        public void RememberedTabletLogsInAgainWithItsSecret()
        {
            using (var server = ServerTests.Start(true, out _, out int port))
            using (var client = new Client(port, tls: true))
            {
                // Saving a device needs an existing session, so the test pairs first and uses that
                // token.
                string token = ServerTests.Pair(client, server);
                var saved = client.Json("/api/remember-device", new { id = Id, name = "Galaxy Tab" }, token);
                Assert.Equal(200, saved.Status);
                // The reply's pc.identity equals Remembered.ServerId, which lets the tablet
                // recognise this PC later.
                Assert.Equal(server.Remembered.ServerId, ((System.Collections.Generic.Dictionary<string, object>)saved.Json["pc"])["identity"]);
                Assert.Equal(200, client.Json("/api/disconnect", new { }, token).Status);

                var login = client.Json("/api/connect-saved", new { id = Id, secret = saved["secret"] });
                Assert.Equal(200, login.Status);
                Assert.Equal(200, client.Send("GET", "/api/status", token: login["token"]).Status);
            }
        }

        [Fact]
        public void SavedLoginChecksSecretDeviceAndEndedSession()
        {
            using (var server = ServerTests.Start(true, out int plain, out int port))
            using (var client = new Client(port, tls: true))
            using (var cleartext = new Client(plain))
            {
                // Enroll writes both devices straight into the store and returns their secrets,
                // which skips the prompt flow.
                string secret = server.Remembered.Enroll(Id, "A"), other = server.Remembered.Enroll(Other, "B");
                // Even with the right secret, a saved login over the cleartext port is refused
                // with 401.
                Assert.Equal(401, cleartext.Json("/api/connect-saved", new { id = Id, secret }).Status);

                string token = client.Json("/api/connect-saved", new { id = Id, secret })["token"];
                // A different remembered tablet cannot take over the running session.
                Assert.Equal(409, client.Json("/api/connect-saved", new { id = Other, secret = other }).Status);
                // The same tablet takes its own session over with a fresh token.
                string again = client.Json("/api/connect-saved", new { id = Id, secret })["token"];
                Assert.Equal(401, client.Send("GET", "/api/status", token: token).Status);

                // After the tablet ended the session on purpose, only an interactive login starts one.
                client.Json("/api/disconnect", new { intentional = true }, again);
                Assert.Equal(410, client.Json("/api/connect-saved", new { id = Id, secret }).Status);
                Assert.Equal(200, client.Json("/api/connect-saved", new { id = Id, secret, interactive = true }).Status);

                // With the session ended, the refusals below come from the secret check and the
                // rate limit, not from a busy session.
                server.DisconnectViewer();
                for (int i = 0; i < 5; i++) Assert.Equal(401, client.Json("/api/connect-saved", new { id = Id, secret = Sandbox.RandomText() }).Status);
                // After five wrong secrets, the right secret is refused too, with 429.
                Assert.Equal(429, client.Json("/api/connect-saved", new { id = Id, secret }).Status);
            }
        }

        [Fact]
        public void EnrollmentRefusalsDenialCancelAndRateLimit()
        {
            using (var server = ServerTests.Start(true, out int plain, out int port))
            using (var client = new Client(port, tls: true))
            using (var cleartext = new Client(plain))
            {
                // Over cleartext, enrollment is refused with 403, where a saved login gets 401.
                Assert.Equal(403, cleartext.Json("/api/app-connect", Begin()).Status);
                Assert.Equal(405, client.Send("GET", "/api/app-connect").Status);
                // A nonce of "short" is rejected with 400.
                Assert.Equal(400, client.Json("/api/app-connect", Begin("short")).Status);
                // An id of "x" with no name is also rejected with 400.
                Assert.Equal(400, client.Json("/api/app-connect", new { id = "x", nonce = Sandbox.RandomText() }).Status);

                var first = client.Json("/api/app-connect", Begin());
                // While one request is pending, a second start is refused with 409.
                Assert.Equal(409, client.Json("/api/app-connect", Begin()).Status);
                Assert.Equal(401, client.Json("/api/app-connect/status", new { request = first["request"], claim = Sandbox.RandomText() }).Status);
                // A request resolves only once. The second call returns false and the denial
                // stands.
                Assert.True(server.ResolveAppConnection(first["request"], false));
                Assert.False(server.ResolveAppConnection(first["request"], true));
                Assert.Equal("denied", client.Json("/api/app-connect/status", new { request = first["request"], claim = first["claim"] })["state"]);

                // Cancelling an allowed request also ends the session it had started.
                var second = client.Json("/api/app-connect", Begin());
                var claim = new { request = second["request"], claim = second["claim"] };
                Assert.True(server.ResolveAppConnection(second["request"], true));
                // The token is collected before cancelling, so the test can check that cancelling
                // revokes it.
                string token = client.Json("/api/app-connect/status", claim)["token"];
                bool ended = false;
                // Subscribed only after the token is collected, so the flag records the end that
                // cancelling causes.
                server.ViewerSessionEnded += intentional => ended = true;
                Assert.Equal("cancelled", client.Json("/api/app-connect/cancel", claim)["state"]);
                // A cancelled request no longer answers status polls.
                Assert.Equal(401, client.Json("/api/app-connect/status", claim).Status);
                Assert.Equal(401, client.Send("GET", "/api/status", token: token).Status);
                // The PC is told, so it suspends the display the session had brought up.
                Assert.True(ended);

                // Five starts a minute per address: two so far.
                for (int i = 0; i < 3; i++)
                {
                    var next = client.Json("/api/app-connect", Begin());
                    Assert.Equal(200, next.Status);
                    // Each one is cancelled so the next start is not refused with 409 for a
                    // pending request.
                    client.Json("/api/app-connect/cancel", new { request = next["request"], claim = next["claim"] });
                }
                Assert.Equal(429, client.Json("/api/app-connect", Begin()).Status);
            }
        }

        [Fact]
        public void EnrollmentLapsesAfterTwoMinutes()
        {
            var now = DateTime.UtcNow;
            // The clock is a lambda over the local now, so reassigning now moves AppEnrollment's
            // time.
            var enrollment = new AppEnrollment(() => now);
            // A 64-character string is accepted as a fingerprint, while "not a fingerprint" throws
            // ArgumentException.
            string fingerprint = new string('A', 64);
            Assert.Throws<ArgumentException>(() => enrollment.Begin(Id, "Tab", "127.0.0.1", "not a fingerprint", Sandbox.RandomText()));

            var waiting = enrollment.Begin(Id, "Tab", "127.0.0.1", fingerprint, Sandbox.RandomText());
            // Exactly two minutes after the start already counts as lapsed.
            now = now.AddMinutes(2);
            Assert.False(enrollment.IsWaiting(waiting.request));
            // Resolving a lapsed request returns false, and the request then polls as "expired".
            Assert.False(enrollment.Resolve(waiting.request, true, () => new AppEnrollmentGrant { Token = "t", Secret = "s" }));
            Assert.Equal("expired", enrollment.Poll(waiting.request, waiting.claim).state);

            // An allowed grant the tablet never collects is not handed out late, and its session
            // counts as expired.
            var allowed = enrollment.Begin(Id, "Tab", "127.0.0.1", fingerprint, Sandbox.RandomText());
            Assert.True(enrollment.Resolve(allowed.request, true, () => new AppEnrollmentGrant { Token = "t", Secret = "s" }));
            // Right after approval the session "t" does not yet count as expired.
            Assert.False(enrollment.HasExpiredUnclaimedSession("t"));
            now = now.AddMinutes(2);
            var late = enrollment.Poll(allowed.request, allowed.claim);
            Assert.Equal("expired", late.state);
            Assert.Null(late.token);
            Assert.True(enrollment.HasExpiredUnclaimedSession("t"));
        }
    }
}
