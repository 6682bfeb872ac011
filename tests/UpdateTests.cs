/*
 * The update check: a feed signed with a test RSA key, fetched and parsed as CheckAsync does, and
 * the installer it names downloaded through UpdateTransfer from a loopback HTTPS server; then the
 * signature, host, path and version rules, and downloads that must leave nothing behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace TabletBridge.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, so these tests never overlap others in
    /// the Sandbox collection that also use Sandbox.LocalAppData.
    /// </summary>
    [Collection(Sandbox.Name)]
    public sealed class UpdateTests
    {
        /// <summary>
        /// Feeds signed with Key are meant to pass. OtherKey is a separate pair, so its signatures
        /// must fail against PublicKey, which ToXmlString(false) exports with the public parameters
        /// only.
        /// </summary>
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048), OtherKey = new RSACryptoServiceProvider(1024);
        static readonly string PublicKey = Key.ToXmlString(false);
        static readonly string Installer = typeof(BridgeServer).Assembly.Location;
        static readonly string AppVersion = typeof(BridgeServer).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// Serializes the release to JSON, signs its UTF-8 bytes with SHA-256, and wraps payload
        /// and signature as base64 in the outer JSON object the feed carries.
        /// </summary>
        static byte[] Envelope(object release, RSACryptoServiceProvider key = null, Func<byte[], byte[]> change = null)
        {
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(release));
            byte[] signature = (key ?? Key).SignData(payload, "SHA256");
            // The change runs after signing, so the signature still covers the original bytes and
            // any change breaks it.
            if (change != null) payload = change(payload);
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
        }

        /// <summary>
        /// The default hash is 64 'a' characters: the right length and hex, but matching no file.
        /// </summary>
        static object Release(string url, string version = "9.9.9", string sha256 = null, long bytes = 4096) =>
            new { version, url, sha256 = sha256 ?? new string('a', 64), bytes };

        [Fact]
        public async Task SignedReleaseIsFetchedCheckedAndDownloaded()
        {
            using (var server = new FileServer())
            {
                byte[] setup = File.ReadAllBytes(Installer);
                Uri url = server.Add("/download/tabletbridge/TabletBridge-Setup-" + AppVersion + ".exe", setup);
                Uri feed = server.Add("/download/tabletbridge/latest.json", Envelope(Release(url.ToString(), AppVersion, Sandbox.Sha256(setup), setup.Length)));

                // A running version of 0.0.1 makes AppVersion newer, so Parse returns a release
                // instead of null.
                var release = ApplicationUpdate.Parse(UpdateTransfer.Fetch(feed, 32768, CancellationToken.None), new Version(0, 0, 1), PublicKey, feed);
                Assert.Equal(AppVersion, release.Version);
                string path = await ApplicationUpdate.DownloadAsync(release, CancellationToken.None);

                Assert.StartsWith(Path.Combine(Sandbox.LocalAppData, "TabletBridge", "updates"), path);
                Assert.Equal(setup, File.ReadAllBytes(path));
                // The installer must be the only file in its folder, so no partial or temporary
                // file is left once the download completes.
                Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)));
            }
        }

        [Fact]
        public void ParseRefusesUnsignedForeignOrMalformedReleases()
        {
            // The feed URL fixes the scheme, host, port and folder that several refused cases
            // below each change one at a time.
            var feed = new Uri("https://127.0.0.1:8443/download/tabletbridge/latest.json");
            string good = "https://127.0.0.1:8443/download/tabletbridge/TabletBridge-Setup-9.9.9.exe";
            Func<byte[], ApplicationRelease> parse = envelope => ApplicationUpdate.Parse(envelope, new Version(0, 4, 13), PublicKey, feed);
            Assert.NotNull(parse(Envelope(Release(good))));

            // Properties serialize in declaration order, so the payload ends with "bytes":4096}.
            // Flipping the low bit of its second-to-last byte turns '6' into '7', which leaves
            // valid JSON that only the signature check can catch.
            var refused = new[]
            {
                Envelope(Release(good), change: p => { p[p.Length - 2] ^= 1; return p; }),
                Envelope(Release(good), OtherKey),
                Envelope(Release("http://127.0.0.1:8443/download/tabletbridge/TabletBridge-Setup-9.9.9.exe")),
                Envelope(Release("https://localhost:8443/download/tabletbridge/TabletBridge-Setup-9.9.9.exe")),
                Envelope(Release("https://127.0.0.1:9443/download/tabletbridge/TabletBridge-Setup-9.9.9.exe")),
                Envelope(Release("https://user@127.0.0.1:8443/download/tabletbridge/TabletBridge-Setup-9.9.9.exe")),
                Envelope(Release(good + "?next=1")),
                Envelope(Release("https://127.0.0.1:8443/download/tabletbridge/Other-9.9.9.exe")),
                Envelope(Release(good, version: "9.9")),
                Envelope(Release(good, sha256: "not-a-hash")),
                Envelope(Release(good, bytes: 1023)),
                Encoding.UTF8.GetBytes(new string(' ', 32769)),
            };
            // Each case must fail with InvalidDataException. Record.Exception returns null when
            // nothing is thrown, so the is-check then fails too.
            for (int i = 0; i < refused.Length; i++)
            {
                // The lambda captures this per-iteration copy, and the message names the case that
                // broke.
                int index = i;
                Assert.True(Record.Exception(() => parse(refused[index])) is InvalidDataException, "case " + i);
            }

            // A release that is not newer than the running version is no update.
            Assert.Null(parse(Envelope(Release(good.Replace("9.9.9", "0.4.13"), "0.4.13"))));
            // Versions must compare by number: 0.4.2 is older than 0.4.13, although the string
            // "0.4.2" sorts after "0.4.13".
            Assert.Null(parse(Envelope(Release(good.Replace("9.9.9", "0.4.2"), "0.4.2"))));
        }

        [Fact]
        public async Task DownloadsThatDoNotMatchLeaveNothingBehind()
        {
            using (var server = new FileServer())
            {
                byte[] setup = File.ReadAllBytes(Installer);
                // The file is served under a 9.9.8 name while its bytes are this assembly, whose
                // version is AppVersion.
                Uri url = server.Add("/download/tabletbridge/TabletBridge-Setup-9.9.8.exe", setup);
                var cases = new[]
                {
                    // Another file's hash; the right file of another version; more bytes than declared.
                    new ApplicationRelease { Version = AppVersion, Url = url.ToString(), Sha256 = new string('A', 64), Bytes = setup.Length },
                    new ApplicationRelease { Version = "9.9.8", Url = url.ToString(), Sha256 = Sandbox.Sha256(setup), Bytes = setup.Length },
                    new ApplicationRelease { Version = "9.9.7", Url = url.ToString(), Sha256 = Sandbox.Sha256(setup), Bytes = 1024 },
                };
                foreach (var release in cases)
                {
                    string folder = Path.Combine(Sandbox.LocalAppData, "TabletBridge", "updates", release.Version);
                    // Counting before and after, instead of expecting none, tolerates files
                    // already in the folder from earlier cases or runs.
                    int before = Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0;
                    // Assert.ThrowsAsync wants exactly InvalidDataException, not a derived type.
                    await Assert.ThrowsAsync<InvalidDataException>(() => ApplicationUpdate.DownloadAsync(release, CancellationToken.None));
                    Assert.Equal(before, Directory.GetFiles(folder).Length);
                }
            }
        }
    }
}
