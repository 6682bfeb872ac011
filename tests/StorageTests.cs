/*
 * RememberedDevices: the DPAPI-sealed file of paired tablets and the quick-start profile, read
 * back by a later run, and the limits and checks on what it stores.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TabletBridge.Tests
{
    /// <summary>
    /// Checks RememberedDevices against files in fresh sandbox folders. Two instances on one path
    /// play a first run and a later one, and writes made through one instance show up in the other
    /// only after Load. The tests cover enrollment and authentication with the returned secret, the
    /// stored quick-start profile, sealing on disk, the eight-device limit, name length, and the
    /// refusal to write when the existing file cannot be read.
    /// </summary>
    [Collection(Sandbox.Name)]
    public sealed class StorageTests
    {
        const string Id = "tablet-0123456789abcdef";

        /// <summary>
        /// The TabletBridge folder in this path does not exist yet; only the unreadable-file test
        /// creates it before writing.
        /// </summary>
        static string NewFile() => Path.Combine(Sandbox.NewFolder(), "TabletBridge", "remembered-devices.dat");

        [Fact]
        public void DevicesAndQuickProfileSurviveARestart()
        {
            string file = NewFile();
            var first = new RememberedDevices(file);
            string secret = first.Enroll(Id, "Galaxy Tab");
            var reader = new RememberedDevices(file);
            // After an enrollment alone, Load reports false for the second instance.
            Assert.False(reader.Load());

            // Once an enabled profile is set through the first instance, the second instance's
            // Load returns true and sees every field below.
            first.SetProfile(new QuickProfile { Enabled = true, Kind = 2, Extended = true, AllowTouch = true, Fps = 30, Quality = 60, MaxWidth = 1280, DisplayId = "display-2", NetworkId = "{6f1c1f55-2b1a-4c55-9d0e-3a4b5c6d7e8f}" });
            Assert.True(reader.Load());
            Assert.True(reader.LastUsedUtc > 0);
            Assert.Equal(first.ServerId, reader.ServerId);
            // The secret from Enroll authenticates through a separate instance that only read the
            // file.
            Assert.True(reader.Authenticate(Id, secret));
            Assert.Equal("Galaxy Tab", reader.Devices.Single().Name);
            var profile = reader.Profile;
            Assert.Equal(new object[] { 2, true, true, 30, 60, 1280, "display-2" },
                new object[] { profile.Kind, profile.Extended, profile.AllowTouch, profile.Fps, profile.Quality, profile.MaxWidth, profile.DisplayId });

            // Sealed on disk: neither the device id nor the secret appear in the file.
            string raw = Encoding.UTF8.GetString(File.ReadAllBytes(file));
            Assert.DoesNotContain(Id, raw);
            Assert.DoesNotContain(secret, raw);

            first.ForgetAll();
            // After ForgetAll, Load returns false and the secret no longer authenticates. The
            // reader keeps its earlier profile, so MaxWidth is still 1280.
            Assert.False(reader.Load());
            Assert.False(reader.Authenticate(Id, secret));
            Assert.Equal(1280, reader.Profile.MaxWidth);
        }

        [Fact]
        public void EnrollChecksIdsReplacesSecretsAndKeepsAtMostEight()
        {
            var devices = new RememberedDevices(NewFile());
            // Both a too-short id and a valid id with a trailing newline are refused with
            // ArgumentException.
            foreach (string bad in new[] { "short", Id + "\n" })
                Assert.Throws<ArgumentException>(() => devices.Enroll(bad, "Tab"));

            string old = devices.Enroll(Id, "Tab");
            // Enrolling the same id again returns a new secret, and the old one stops working.
            string current = devices.Enroll(Id, "Tab");
            Assert.False(devices.Authenticate(Id, old));
            Assert.True(devices.Authenticate(Id, current));
            // The current secret missing its first character is refused.
            Assert.False(devices.Authenticate(Id, current.Substring(1)));
            Assert.Single(devices.Devices);

            // Enrolls seven more ids, Id + "1" to Id + "7", for eight in all; a null name is
            // accepted.
            for (int i = 1; i < 8; i++) devices.Enroll(Id + i, null);
            Assert.Throws<InvalidOperationException>(() => devices.Enroll(Id + 8, "Ninth"));
            // A known tablet may enroll again at the limit; names are cut to 60 characters.
            devices.Enroll(Id, new string('n', 70));
            Assert.Equal(60, devices.Devices.Single(d => d.Id == Id).Name.Length);
            Assert.Equal(8, devices.Devices.Length);
        }

        [Fact]
        public void UnreadableFileIsKeptAndNeverOverwritten()
        {
            string file = NewFile();
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            byte[] garbage = Encoding.ASCII.GetBytes("not sealed by this user");
            File.WriteAllBytes(file, garbage);

            var devices = new RememberedDevices(file);
            // The constructor itself reports the unreadable file through LoadError, and the device
            // list starts empty.
            Assert.NotNull(devices.LoadError);
            Assert.Empty(devices.Devices);
            Assert.False(devices.Load());
            // While LoadError is set, both kinds of write throw, and the file's bytes stay exactly
            // as they were.
            Assert.Throws<InvalidOperationException>(() => devices.Enroll(Id, "Tab"));
            Assert.Throws<InvalidOperationException>(() => devices.SetProfile(new QuickProfile { Enabled = true }));
            Assert.Equal(garbage, File.ReadAllBytes(file));

            // A file of 131073 bytes, which is 128 × 1024 + 1, also produces a LoadError.
            File.WriteAllBytes(file, new byte[131073]);
            Assert.NotNull(new RememberedDevices(file).LoadError);
        }
    }
}
