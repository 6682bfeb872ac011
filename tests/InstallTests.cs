/*
 * The installer's payload steps as InstallAsync runs them (hash check, extraction, the seven-file
 * check, copy with backup), the rollback when a copy fails, and extraction refusing entries that
 * would land outside their folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace TabletBridge.Tests
{
    /// <summary>
    /// Runs the installer's payload steps against real files in sandbox folders. A ZIP built from
    /// the payload names is hash-checked, extracted and validated, then copied over a folder that
    /// already holds an older exe. Zip and Prepared write every file with the text "new " plus its
    /// name, so each installed file can be matched to its source afterwards. The rollback test
    /// keeps a read-only share open on one destination file so the copy fails partway through. The
    /// extraction test puts entry names into the archive that climb out of the target folder.
    /// </summary>
    [Collection(Sandbox.Name)]
    public sealed class InstallTests
    {
        /// <summary>
        /// These are the seven names ValidatePayload must find, in the order the first test expects
        /// it to return them. Version.ToString(3) keeps major, minor and build and drops the
        /// revision, so the APK name follows BridgeServer's own assembly version.
        /// </summary>
        static readonly string[] Payload = { "TabletBridge.exe", "TabletBridge.exe.config", "TabletBridge.ico", "TabletBridge-Android-" + typeof(BridgeServer).Assembly.GetName().Version.ToString(3) + ".apk", "README.md", "THIRD-PARTY.md", "VERIFICATION.md" };

        /// <summary>
        /// Entry names go into the archive exactly as given, which lets the extraction test place
        /// parent-relative and rooted paths in it. Each entry holds "new " plus its name.
        /// </summary>
        static string Zip(string folder, params string[] names)
        {
            string zip = Path.Combine(folder, "pc.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string name in names)
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("new " + name);
            return zip;
        }

        /// <summary>
        /// Writes the same contents as Zip, but as loose files in a fresh folder, for the steps
        /// that come after extraction.
        /// </summary>
        static string Prepared(params string[] names)
        {
            string dir = Sandbox.NewFolder();
            foreach (string name in names) File.WriteAllText(Path.Combine(dir, name), "new " + name);
            return dir;
        }

        [Fact]
        public void PayloadIsVerifiedExtractedAndInstalledWithABackup()
        {
            string work = Sandbox.NewFolder(), zip = Zip(work, Payload), pc = Path.Combine(work, "pc");
            // Sandbox.Sha256 returns upper-case hex, and Verify is given the lower-case form of
            // the archive's own hash.
            InstallEngine.Verify(zip, Sandbox.Sha256(File.ReadAllBytes(zip)).ToLowerInvariant());
            // A wrong hash of the right length must be refused with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => InstallEngine.Verify(zip, new string('0', 64)));
            SetupService.ExtractVerifiedArchive(zip, pc, CancellationToken.None);
            // ValidatePayload returns the names it found, and they must equal Payload in the same
            // order.
            Assert.Equal(Payload, InstallEngine.ValidatePayload(pc));

            string destination = Path.Combine(Sandbox.NewFolder(), "current");
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(destination, "TabletBridge.exe"), "old");
            // Only TabletBridge.exe exists beforehand. The backup folder ApplyPayload returns must
            // therefore hold just that file, with its old text, while all seven new files land in
            // destination.
            string backup = InstallEngine.ApplyPayload(pc, destination);

            foreach (string name in Payload) Assert.Equal("new " + name, File.ReadAllText(Path.Combine(destination, name)));
            Assert.Equal(new[] { "TabletBridge.exe" }, Directory.GetFiles(backup).Select(Path.GetFileName));
            Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "TabletBridge.exe")));
        }

        [Fact]
        public void PayloadMustBeExactlyTheSevenFiles()
        {
            // Each of these fails validation: a missing name, an extra file, and the right seven
            // names with one of them moved into a subfolder.
            Assert.Throws<InvalidDataException>(() => InstallEngine.ValidatePayload(Prepared(Payload.Skip(1).ToArray())));
            Assert.Throws<InvalidDataException>(() => InstallEngine.ValidatePayload(Prepared(Payload.Concat(new[] { "extra.dll" }).ToArray())));
            string nested = Prepared(Payload.Skip(1).ToArray());
            Directory.CreateDirectory(Path.Combine(nested, "bin"));
            File.WriteAllText(Path.Combine(nested, "bin", Payload[0]), "x");
            Assert.Throws<InvalidDataException>(() => InstallEngine.ValidatePayload(nested));
        }

        [Fact]
        public void FailedCopyPutsTheOldFilesBack()
        {
            string prepared = Prepared(Payload), destination = Path.Combine(Sandbox.NewFolder(), "current");
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(destination, "TabletBridge.exe"), "old exe");
            string locked = Path.Combine(destination, "VERIFICATION.md");
            File.WriteAllText(locked, "old text");
            // The last file is in use (readable, not writable), as a running copy's files can be.
            string backup;
            // With FileShare.Read the installer can still open the file for reading but cannot
            // write it. The handle stays open until both the failed install and the backup lookup
            // are done.
            using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.ThrowsAny<IOException>(() => InstallEngine.ApplyPayload(prepared, destination));
                // Single() requires exactly one backup folder, inside a backups folder that sits
                // beside destination, after the failed attempt.
                backup = Directory.GetDirectories(Path.Combine(Path.GetDirectoryName(destination), "backups")).Single();
            }

            // The files copied before the failure are gone again, the old exe is back, and the
            // backup holds both old files.
            Assert.Equal(new[] { "TabletBridge.exe", "VERIFICATION.md" }, Directory.GetFiles(destination).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // The exe that was overwritten before the failure holds its old text again.
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(destination, "TabletBridge.exe")));
            Assert.Equal("old text", File.ReadAllText(Path.Combine(backup, "VERIFICATION.md")));
        }

        [Fact]
        public void ExtractionRefusesEntriesLeavingItsFolder()
        {
            // The three entries are a parent-relative path, a path into a sibling folder whose
            // name begins with "pc", and a rooted path with a unique name. The sibling case is
            // caught only if the check compares whole folder names rather than a string prefix.
            foreach (string entry in new[] { "../escaped.txt", "../pc-sibling/escaped.txt", "/tmp/escaped-" + Guid.NewGuid().ToString("N") })
            {
                string work = Sandbox.NewFolder(), zip = Zip(work, "README.md", entry), pc = Path.Combine(work, "pc");
                Assert.Throws<InvalidDataException>(() => SetupService.ExtractVerifiedArchive(zip, pc, CancellationToken.None));
                // After the refusal, nothing from the archive remains anywhere under work, not
                // even the valid README.md.
                Assert.Equal(new[] { zip }, Directory.GetFiles(work, "*", SearchOption.AllDirectories));
                // For the rooted entry this checks the absolute path; the relative names are
                // resolved against the current directory.
                Assert.False(File.Exists(entry));
            }
        }
    }
}
