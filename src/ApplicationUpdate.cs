/*
 * Checks a signed release feed and downloads the installer it names. Parse accepts the feed only
 * when its payload carries a valid RSA signature. The installer address must be on the feed's own
 * host and port under a fixed path, and the release must be newer than the running version.
 * DownloadAsync saves to a temporary file and moves it into place only after Matches confirms the
 * size, SHA-256, an executable header and the file version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TabletBridge
{
    internal sealed class ApplicationRelease
    {
        internal string Version;
        internal string Url;
        internal string Sha256;
        internal long Bytes;
    }

    internal static class ApplicationUpdate
    {
        internal static readonly Uri Feed =
            new Uri("https://updates.example:8443/download/tabletbridge/latest.json");

        /// <summary>
        /// Auto-update is on unless the per-user registry value exists and is zero; a missing key
        /// also counts as on.
        /// </summary>
        internal static bool Enabled
        {
            get
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\BRASATIA\TabletBridge"))
                    return key == null || Convert.ToInt32(key.GetValue("AutoUpdate", 1), CultureInfo.InvariantCulture) != 0;
            }
            set
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\BRASATIA\TabletBridge"))
                    key.SetValue("AutoUpdate", value ? 1 : 0);
            }
        }

        /// <summary>
        /// Updates are applied only when no operation, viewer or popup is active.
        /// </summary>
        internal static bool CanApply(bool operation, bool viewer, bool popup)
        {
            return !operation && !viewer && !popup;
        }

        internal static ApplicationRelease Parse(byte[] envelope, Version current, string publicKey, Uri feed)
        {
            if (envelope == null || envelope.Length == 0 || envelope.Length > 32768) throw new InvalidDataException("업데이트 안내 크기가 올바르지 않습니다.");
            var serializer = new JavaScriptSerializer { MaxJsonLength = 32768, RecursionLimit = 8 };
            var item = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(envelope));
            var payload = Convert.FromBase64String(Convert.ToString(item["payload"], CultureInfo.InvariantCulture));
            var signature = Convert.FromBase64String(Convert.ToString(item["signature"], CultureInfo.InvariantCulture));
            if (payload.Length == 0 || payload.Length > 16384 || signature.Length > 1024)
                throw new InvalidDataException("업데이트 서명이 올바르지 않습니다.");
            // VerifyData on this provider checks a PKCS#1 v1.5 signature over the raw payload
            // bytes with SHA-256. The payload's JSON is parsed only after this check succeeds.
            using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("업데이트 배포 서명을 확인하지 못했습니다.");
            }
            var value = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
            var version = Convert.ToString(value["version"], CultureInfo.InvariantCulture);
            var url = Convert.ToString(value["url"], CultureInfo.InvariantCulture);
            var hash = Convert.ToString(value["sha256"], CultureInfo.InvariantCulture);
            var size = Convert.ToInt64(value["bytes"], CultureInfo.InvariantCulture);
            Version parsed;
            Uri uri;
            // Versions need exactly three numeric parts, and the declared installer size must be
            // between 1 KiB and 256 MiB.
            if (!Regex.IsMatch(version ?? "", @"^\d{1,4}\.\d{1,4}\.\d{1,4}$") || !Version.TryParse(version, out parsed) ||
                !Regex.IsMatch(hash ?? "", @"\A[0-9A-Fa-f]{64}\z") || size < 1024 || size > 256L * 1024 * 1024 ||
                url == null || url.Length > 1024 || !Uri.TryCreate(url, UriKind.Absolute, out uri))
                throw new InvalidDataException("업데이트 안내 항목이 올바르지 않습니다.");
            // The address must use HTTPS on the feed's host and port with no user info, query or
            // fragment, and a fixed installer path. A signed payload therefore cannot direct the
            // download anywhere else.
            if (uri.Scheme != Uri.UriSchemeHttps || uri.DnsSafeHost != feed.DnsSafeHost || uri.Port != feed.Port ||
                uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 ||
                !Regex.IsMatch(uri.AbsolutePath, @"\A/download/tabletbridge/TabletBridge-Setup-\d+\.\d+\.\d+\.exe\z"))
                throw new InvalidDataException("공식 업데이트 파일 주소가 아닙니다.");
            if (parsed <= new Version(current.Major, current.Minor, Math.Max(0, current.Build))) return null;
            return new ApplicationRelease { Version = version, Url = url, Sha256 = hash.ToUpperInvariant(), Bytes = size };
        }

        private static byte[] Fetch(Uri uri, long limit, CancellationToken token)
        {
            return UpdateTransfer.Fetch(uri, limit, token);
        }

        internal static Task<ApplicationRelease> CheckAsync(CancellationToken token)
        {
            return Task.Run(delegate {
                // The feed download is capped at 32768 bytes, the same limit Parse enforces.
                return Parse(Fetch(Feed, 32768, token), typeof(ApplicationUpdate).Assembly.GetName().Version,
                    "<RSAKeyValue><Modulus>00MN5EXXVGYcA6Wf2ubd/WqoerDT2aTA/2cIDuvH6D/YP304qsNjqsW50IMeaghu3aWuBfhhGMV02rnWOJhPBqWCjlrMqXSJU5GrP4IBVkuZMSyBdCTc4xVgomsCms0h/OwbZp7Ys5KopXKtW9MQjLJnz0cwEa7JYHeyRu/aecO0vHD+/mWRXNFXfoaAPA8yC2DbhWm8vEI/UUdbO8v60Lnlr+1OamT5P8XOGmGU9kaTaQjW2oNhhvwFTpy9KADf6jG4NU2rOowJfUqt35X/iVBjOsXod7UdeI+HHl7o/cuDKklo80gbXEMLmK6HJV6Cymt/QzuTnMRkWdaL4xN/gHUzT/uejoMpkB50nivnCspJT/a4D0HYaOXq9nRMrrh75VqGzrU0TSjHlHjCUWQjG3XxkkgyT59vF1CjY3WpI3Bd8/HALYYEYdU2diEgq5BLz3/TWCakk7jn8kiNl99Fd9VsVrTCAE1uT6Ny91UErxxpVqwHhXn3yyCWEihY8pqN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", Feed);
            }, token);
        }

        internal static bool Matches(string file, ApplicationRelease release)
        {
            // Size is compared first so a wrong file is rejected without being hashed.
            if (!File.Exists(file) || new FileInfo(file).Length != release.Bytes) return false;
            using (var stream = File.OpenRead(file))
            using (var sha = SHA256.Create())
            {
                if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), release.Sha256, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            using (var stream = File.OpenRead(file))
            {
                if (stream.ReadByte() != 'M' || stream.ReadByte() != 'Z') return false;
            }
            // The release version gains a fourth part for this comparison: for example, 1.2.4 must
            // match a FileVersion of exactly 1.2.4.0.
            return string.Equals(FileVersionInfo.GetVersionInfo(file).FileVersion, release.Version + ".0", StringComparison.Ordinal);
        }

        internal static Task<string> DownloadAsync(ApplicationRelease release, CancellationToken token)
        {
            return Task.Run(delegate {
                var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TabletBridge", "updates", release.Version);
                Directory.CreateDirectory(directory);
                var final = Path.Combine(directory, "TabletBridge-Setup-" + release.Version + ".exe");
                // An installer for this version that was already downloaded and still passes
                // Matches is reused without downloading again.
                if (Matches(final, release)) return final;
                // A random name keeps concurrent downloads, and leftovers from earlier failed
                // ones, from sharing a temporary file.
                var part = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".part");
                try
                {
                    UpdateTransfer.Download(new Uri(release.Url), part, release.Bytes, release.Bytes, token);
                    if (!Matches(part, release)) throw new InvalidDataException("업데이트 설치 파일의 서명 정보·크기·내용이 다릅니다.");
                    // The old final file is removed first because File.Move fails when the
                    // destination exists.
                    if (File.Exists(final)) File.Delete(final);
                    File.Move(part, final);
                    return final;
                }
                finally
                {
                    // After a successful move the temporary file no longer exists, so this only
                    // removes a failed or rejected download.
                    if (File.Exists(part)) File.Delete(part);
                }
            }, token);
        }
    }
}
