/*
 * Keeps paired devices and the quick-start profile in one JSON document, encrypted with DPAPI for
 * the current Windows user and read in the constructor and again by Load. Every later read and
 * change goes through a lock. Each change rewrites the whole file. If an existing file cannot be
 * read, the object starts empty, records LoadError, and refuses every save so that the unreadable
 * file is left untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TabletBridge
{
    sealed class QuickProfile
    {
        public bool Enabled;
        public bool Extended;
        public bool StartWithWindows;
        public bool AllowTouch;
        public int Kind;
        public int Fps = 15;
        public int Quality = 75;
        public int MaxWidth = 1600;
        public string DisplayId = "";
        public string NetworkId = "";
        public string NetworkAddress = "";
        public string PeerAddress = "";
    }
    sealed class RememberedDevice
    {
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// Holds the Base64 SHA-256 of the device secret. The secret itself is never stored.
        /// </summary>
        public string SecretHash = "";
        public string AddedUtc = "";
    }
    sealed class DeviceState
    {
        public int Version = 1;
        /// <summary>
        /// A new state gets a fresh GUID, so a missing or unreadable file also produces a new
        /// ServerId.
        /// </summary>
        public string ServerId = Guid.NewGuid().ToString("N");
        public List<RememberedDevice> Devices = new List<RememberedDevice>();
        public QuickProfile Profile = new QuickProfile();
    }
    /// <summary>Device credentials and launch preferences scoped to the current Windows user profile.</summary>
    sealed class RememberedDevices
    {
        /// <summary>
        /// Extra input passed to both Protect and Unprotect. Changing it makes every existing file
        /// fail to decrypt.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BRASATIA TabletBridge remembered devices v1");
        readonly object gate = new object();
        readonly string file;
        DeviceState state;
        public RememberedDevices() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TabletBridge", "remembered-devices.dat")) { }
        internal RememberedDevices(string path)
        {
            file = path;
            Read();
        }
        /// <summary>
        /// Reads the file into state, leaving fresh defaults and LoadError set when it cannot be
        /// read. Shared by the constructor and Load.
        /// </summary>
        void Read()
        {
            state = new DeviceState();
            // A missing file leaves the defaults in place with LoadError null, so the first save
            // can create the file.
            if (!File.Exists(file)) return;
            try
            {
                byte[] sealedData = File.ReadAllBytes(file);
                // The size limit is checked before anything is decrypted.
                if (sealedData.Length > 131072) throw new InvalidDataException("저장된 기기 설정의 크기가 올바르지 않습니다.");
                byte[] plain = ProtectedData.Unprotect(sealedData, Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    JavaScriptSerializer reader = new JavaScriptSerializer { MaxJsonLength = 131072, RecursionLimit = 12 };
                    state = reader.Deserialize<DeviceState>(Encoding.UTF8.GetString(plain));
                    // A count above 8 is rejected, matching the limit that Enroll enforces.
                    if (state == null || state.Version != 1 || string.IsNullOrEmpty(state.ServerId) || state.Devices == null || state.Devices.Count > 8 || state.Profile == null) throw new InvalidDataException("저장된 기기 설정을 읽지 못했습니다. 기존 파일은 보존했습니다.");
                }
                finally { Array.Clear(plain, 0, plain.Length); }
            }
            catch (Exception ex)
            {
                // InvalidDataException is not an IOException, so it is listed for the size and
                // validation failures above. Exception types not in this list propagate to the caller.
                if (!(ex is IOException || ex is InvalidDataException || ex is CryptographicException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)) throw;
                state = new DeviceState();
                LoadError = "기존 저장 기기 파일을 읽지 못했습니다. 기존 파일은 보존했습니다.";
            }
        }
        public string LoadError { get; private set; }
        /// <summary>
        /// When the file was last written, as UTC ticks, or 0 without a file. Every session with
        /// remembered devices saves the quick profile, so this is when they were last used. Set by
        /// Load.
        /// </summary>
        public long LastUsedUtc { get; private set; }
        /// <summary>
        /// Reads the file again, so changes made since the constructor (by another copy of the app,
        /// or a file that has become readable) are picked up. Returns true when devices are
        /// remembered and the quick profile is enabled, i.e. when a saved tablet can connect.
        /// </summary>
        public bool Load()
        {
            lock (gate)
            {
                LoadError = null;
                Read();
                LastUsedUtc = File.Exists(file) ? File.GetLastWriteTimeUtc(file).Ticks : 0;
                return state.Devices.Count > 0 && state.Profile.Enabled;
            }
        }
        public string ServerId { get { lock (gate) return state.ServerId; } }
        /// <summary>
        /// Returns a copy, so a caller's edits take effect only through SetProfile.
        /// </summary>
        public QuickProfile Profile { get { lock (gate) return Clone(state.Profile); } }
        /// <summary>
        /// The copies leave out SecretHash, so callers never receive the stored hashes.
        /// </summary>
        public RememberedDevice[] Devices { get { lock (gate) return state.Devices.Select(d => new RememberedDevice { Id = d.Id, Name = d.Name, AddedUtc = d.AddedUtc }).ToArray(); } }
        /// <summary>
        /// Accepts 16 to 80 letters, digits, underscores or hyphens. The \A and \z anchors also
        /// reject a trailing newline.
        /// </summary>
        public static bool ValidId(string id) { return id != null && System.Text.RegularExpressions.Regex.IsMatch(id, "\\A[A-Za-z0-9_-]{16,80}\\z"); }
        /// <summary>
        /// Re-enrolling a known id keeps its AddedUtc and replaces its secret. A ninth new id is
        /// rejected. The plaintext secret is returned only here, and its hash is what gets saved. A
        /// null name becomes "Android", and names are cut to 60 characters.
        /// </summary>
        public string Enroll(string id, string name)
        {
            if (!ValidId(id)) throw new ArgumentException("잘못된 기기 식별자입니다.");
            lock (gate)
            {
                var d = state.Devices.FirstOrDefault(x => x.Id == id);
                if (d == null)
                {
                    if (state.Devices.Count >= 8) throw new InvalidOperationException("저장 가능한 기기는 최대 8대입니다.");
                    d = new RememberedDevice { Id = id, AddedUtc = DateTime.UtcNow.ToString("o") };
                    state.Devices.Add(d);
                }
                string secret = NewSecret();
                string displayName = name ?? "Android";
                d.Name = displayName.Substring(0, Math.Min(60, displayName.Length));
                d.SecretHash = Hash(secret);
                Save();
                return secret;
            }
        }
        public bool Authenticate(string id, string secret)
        {
            // 43 is the length NewSecret produces. Any other length fails before the lock is
            // taken.
            if (!ValidId(id) || secret == null || secret.Length != 43) return false;
            lock (gate)
            {
                var d = state.Devices.FirstOrDefault(x => x.Id == id);
                return d != null && FixedEquals(d.SecretHash, Hash(secret));
            }
        }
        /// <summary>
        /// Only Enabled and StartWithWindows are reset. The other profile settings survive.
        /// </summary>
        public void ForgetAll()
        {
            lock (gate)
            {
                state.Devices.Clear();
                state.Profile.Enabled = false;
                state.Profile.StartWithWindows = false;
                Save();
            }
        }
        public void SetProfile(QuickProfile profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            lock (gate)
            {
                state.Profile = Clone(profile);
                Save();
            }
        }
        static QuickProfile Clone(QuickProfile p)
        {
            return new QuickProfile { Enabled = p.Enabled, Extended = p.Extended, StartWithWindows = p.StartWithWindows, Kind = p.Kind, DisplayId = p.DisplayId, NetworkId = p.NetworkId, NetworkAddress = p.NetworkAddress, PeerAddress = p.PeerAddress, Fps = p.Fps, Quality = p.Quality, MaxWidth = p.MaxWidth, AllowTouch = p.AllowTouch };
        }
        /// <summary>
        /// Writes to a temporary file with a unique name, then swaps it in with File.Replace, or
        /// File.Move on the first save, so the saved file is not left partly written.
        /// </summary>
        void Save()
        {
            if (LoadError != null) throw new InvalidOperationException(LoadError);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(state));
            byte[] sealedData;
            try { sealedData = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser); }
            finally { Array.Clear(plain, 0, plain.Length); }
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, sealedData);
            if (File.Exists(file)) { File.Replace(temp, file, null); return; }
            File.Move(temp, file);
        }
        static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
        /// <summary>
        /// XORs the lengths, then ORs together the XOR of each character pair across the shorter
        /// length without stopping early. The result is zero only for identical strings.
        /// </summary>
        static bool FixedEquals(string a, string b)
        {
            if (a == null || b == null) return false;
            int r = a.Length ^ b.Length;
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++) r |= a[i] ^ b[i];
            return r == 0;
        }
        /// <summary>
        /// 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming the '=' and
        /// swapping '+' and '/' for '-' and '_' leaves a 43-character URL-safe string.
        /// </summary>
        static string NewSecret()
        {
            byte[] b = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
