/*
 * Runs one tablet enrollment at a time under a single lock. Begin records a pending request and
 * returns a request id and a secret claim to the tablet. The PC side reads Prompt and calls
 * Resolve to allow or deny. The tablet then calls Poll with its claim to collect the issued token
 * and secret, or Cancel to give up. Every request lapses two minutes after Begin, and ClearCore
 * wipes all state whenever a session ends or is replaced.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TabletBridge
{
    internal sealed class AppEnrollment
    {
        private readonly object gate = new object();
        private readonly Func<DateTime> now;
        /// <summary>
        /// The one request in flight. Its state moves from waiting to approved or denied; expiry is
        /// not stored as a state but checked against ExpiresUtc on every read.
        /// </summary>
        private AppConnectionPrompt pending;
        /// <summary>
        /// Only the SHA-256 of the claim is kept, so the raw claim exists only in the result Begin
        /// returned.
        /// </summary>
        private string claimHash;
        private string state;
        private AppEnrollmentGrant grant;

        public AppEnrollment() : this(() => DateTime.UtcNow) { }
        internal AppEnrollment(Func<DateTime> clock) { now = clock; }

        public AppEnrollmentStart Begin(string id, string name, string remote, string fingerprint, string nonce)
        {
            // 43 characters is the unpadded base64url length of 32 bytes, the same form RandomText
            // produces.
            if (nonce == null || !Regex.IsMatch(nonce, @"\A[A-Za-z0-9_-]{43}\z")) throw new ArgumentException("올바른 기기 확인값이 필요합니다.");
            if (!RememberedDevices.ValidId(id)) throw new ArgumentException("올바른 기기 식별자가 필요합니다.");
            lock (gate)
            {
                // A live waiting or approved request blocks a new one, while a denied or expired
                // request is simply replaced.
                if (pending != null && now() < pending.ExpiresUtc && (state == "waiting" || state == "approved"))
                    throw new InvalidOperationException("이미 태블릿의 연결 허용을 기다리고 있습니다.");
                ClearCore();
                var claim = RandomText();
                // CR and LF become spaces and the name is cut to 60 characters so it stays one
                // short line in the prompt.
                name = (name ?? "Android").Replace('\r', ' ').Replace('\n', ' ');
                if (name.Length > 60) name = name.Substring(0, 60);
                pending = new AppConnectionPrompt
                {
                    RequestId = RandomText(), DeviceId = id, Name = name, Remote = remote,
                    Verification = Verification(fingerprint, nonce), ExpiresUtc = now().AddMinutes(2)
                };
                claimHash = Hash(claim); state = "waiting";
                return new AppEnrollmentStart { request = pending.RequestId, claim = claim, verification = pending.Verification };
            }
        }

        public AppConnectionPrompt Prompt
        {
            get
            {
                lock (gate) return pending == null ? null : new AppConnectionPrompt
                {
                    RequestId = pending.RequestId, DeviceId = pending.DeviceId, Name = pending.Name,
                    Remote = pending.Remote, Verification = pending.Verification, ExpiresUtc = pending.ExpiresUtc
                };
            }
        }

        public bool Resolve(string request, bool allow, Func<AppEnrollmentGrant> create)
        {
            lock (gate)
            {
                // Only an unexpired request that is still waiting can be resolved, so a second
                // Resolve for the same request returns false.
                if (pending == null || pending.RequestId != request || now() >= pending.ExpiresUtc || state != "waiting") return false;
                if (!allow) { state = "denied"; return true; }
                // create runs inside the lock; if it returns an incomplete grant, the exception
                // leaves the state at waiting.
                var value = create();
                if (value == null || string.IsNullOrEmpty(value.Token) || string.IsNullOrEmpty(value.Secret))
                    throw new InvalidOperationException("기기 연결을 저장하지 못했습니다.");
                grant = value; state = "approved";
                return true;
            }
        }

        public AppEnrollmentStatus Poll(string request, string claim)
        {
            lock (gate)
            {
                if (!Matches(request, claim)) return null;
                // Expiry wins over any state, so a grant that is not collected within two minutes
                // is never handed out here.
                if (now() >= pending.ExpiresUtc) return new AppEnrollmentStatus { state = "expired" };
                return new AppEnrollmentStatus { state = state, token = grant == null ? null : grant.Token, secret = grant == null ? null : grant.Secret };
            }
        }

        public string Cancel(string request, string claim)
        {
            lock (gate)
            {
                if (!Matches(request, claim)) return null;
                // Returns the issued token so the caller can revoke it. The result is an empty
                // string when no grant was issued and null when the request or claim does not
                // match.
                var token = grant == null ? "" : grant.Token;
                ClearCore();
                return token;
            }
        }

        public bool HasExpiredUnclaimedSession(string token)
        {
            // True when a grant was issued for this token but the request expired before the
            // tablet collected it.
            lock (gate) return pending != null && grant != null && now() >= pending.ExpiresUtc && Same(grant.Token, token);
        }

        public void Acknowledge(string deviceId)
        {
            lock (gate) if (pending != null && grant != null && pending.DeviceId == deviceId) ClearCore();
        }

        public bool IsWaiting(string request)
        {
            lock (gate) return pending != null && pending.RequestId == request && state == "waiting" && now() < pending.ExpiresUtc;
        }

        public void Clear() { lock (gate) ClearCore(); }

        private void ClearCore()
        {
            pending = null; claimHash = null; state = null;
            if (grant != null) { grant.Token = null; grant.Secret = null; }
            grant = null;
        }

        private bool Matches(string request, string claim)
        {
            return pending != null && request == pending.RequestId && claim != null &&
                   claim.Length == 43 && Same(claimHash, Hash(claim));
        }

        internal static string Verification(string fingerprint, string nonce)
        {
            var normalized = (fingerprint ?? "").Replace(":", "").Replace(" ", "").ToUpperInvariant();
            if (!Regex.IsMatch(normalized, @"\A[0-9A-F]{64}\z")) throw new ArgumentException("올바른 PC 인증서가 필요합니다.");
            using (var sha = SHA256.Create())
            {
                // Example: a fingerprint written as AB:CD:… with spaces is reduced to 64 uppercase
                // hex digits and hashed together with a newline and the nonce. The first 6 hash
                // bytes become a 12-character hex code.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized + "\n" + nonce));
                return BitConverter.ToString(bytes, 0, 6).Replace("-", "");
            }
        }
        private static string RandomText()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        private static string Hash(string value)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
        private static bool Same(string a, string b)
        {
            if (a == null || b == null) return false;
            var diff = a.Length ^ b.Length;
            // The length difference is folded into diff, so strings of different lengths never
            // compare equal, even when one is a prefix of the other.
            for (var i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
