/*
 * Gets the two outside tools onto this PC: the virtual display driver tool and the Android USB
 * tool (adb). Both live under %LOCALAPPDATA%\TabletBridge\tools, where FindVdc and AdbBridge.Find
 * look. The driver tool comes as one archive pinned by SHA-256: downloaded from the update host,
 * chosen by the user, or embedded in the setup program. A verified copy is kept in the tools
 * folder, so later preparations work without the internet, and it is unpacked into
 * PackagedToolCache.VdcInstallDirectory. The USB tool is downloaded from Google only after the
 * user accepts the Android SDK terms. Every archive is unpacked through ExtractVerifiedArchive,
 * which refuses entries that would land outside their folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TabletBridge
{
    internal static class SetupService
    {
        /// <summary>
        /// The same archive and hash InstallerProgram embeds and checks.
        /// </summary>
        internal const string VdcArchiveName = "VDD.Control.25.7.23.zip";
        internal const string VdcArchiveHash = "A701F2272E9FCF382849B24F913C6DD07597B3B1116525F2E90182F019609154";
        /// <summary>
        /// The driver tool's executable inside the archive; the wizard runs it by this name too.
        /// </summary>
        internal const string VdcExecutable = "vdc.exe";
        /// <summary>
        /// Served beside the update feed, so the download comes from the same host as updates.
        /// </summary>
        private static readonly Uri VdcArchiveUri = new Uri(ApplicationUpdate.Feed, VdcArchiveName);
        private static readonly Uri PlatformToolsUri = new Uri("https://dl.google.com/android/repository/platform-tools-latest-windows.zip");

        internal static string ToolsDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TabletBridge", "tools"); } }
        private static string CachedVdcArchive { get { return Path.Combine(ToolsDirectory, VdcArchiveName); } }

        /// <summary>
        /// Path of the unpacked driver tool, or null. The archive may keep it in a subfolder, so
        /// the whole install folder is searched.
        /// </summary>
        internal static string FindVdc()
        {
            string dir = PackagedToolCache.VdcInstallDirectory;
            return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, VdcExecutable, SearchOption.AllDirectories).FirstOrDefault() : null;
        }

        /// <summary>
        /// The saved archive, or null. Only ImportVdcArchiveAsync writes it, after checking the hash.
        /// </summary>
        internal static string FindCachedVdcArchive()
        {
            return File.Exists(CachedVdcArchive) ? CachedVdcArchive : null;
        }

        /// <summary>
        /// Unpacks the saved archive when there is one, else downloads it first. Returns the tool's
        /// path.
        /// </summary>
        internal static async Task<string> PrepareVdcAsync(IProgress<SetupProgress> report, CancellationToken token)
        {
            string cached = FindCachedVdcArchive();
            if (cached != null) return await ImportVdcArchiveAsync(cached, report, token).ConfigureAwait(false);
            Directory.CreateDirectory(ToolsDirectory);
            // A random name keeps an interrupted download from being mistaken for the saved archive.
            string part = Path.Combine(ToolsDirectory, Guid.NewGuid().ToString("N") + ".part");
            try
            {
                report.Report(new SetupProgress { Message = "가상 화면 설치 도구를 받고 있습니다…", Percent = -1 });
                await Task.Run(() => UpdateTransfer.Download(VdcArchiveUri, part, 1024, 128L << 20, token), token).ConfigureAwait(false);
                return await ImportVdcArchiveAsync(part, report, token).ConfigureAwait(false);
            }
            finally { if (File.Exists(part)) File.Delete(part); }
        }

        /// <summary>
        /// Checks zip against the pinned hash, keeps a copy as the saved archive and unpacks it.
        /// Returns the tool's path. The percentages sit between the setup program's 25 and 90.
        /// </summary>
        internal static Task<string> ImportVdcArchiveAsync(string zip, IProgress<SetupProgress> report, CancellationToken token)
        {
            return Task.Run(delegate
            {
                report.Report(new SetupProgress { Message = "가상 화면 설치 ZIP을 확인합니다.", Percent = 40 });
                InstallEngine.Verify(zip, VdcArchiveHash);
                Directory.CreateDirectory(ToolsDirectory);
                if (!string.Equals(Path.GetFullPath(zip), CachedVdcArchive, StringComparison.OrdinalIgnoreCase))
                    File.Copy(zip, CachedVdcArchive, true);
                report.Report(new SetupProgress { Message = "가상 화면 설치 도구를 준비합니다.", Percent = 70 });
                ExtractVerifiedArchive(CachedVdcArchive, PackagedToolCache.VdcInstallDirectory, token);
                string tool = FindVdc();
                if (tool == null) throw new InvalidDataException("설치 ZIP에 가상 화면 설치 도구가 없습니다.");
                return tool;
            }, token);
        }

        /// <summary>
        /// Unpacks zip into dir, replacing files of the same name. Every entry is checked before
        /// the first file is written, so an archive with an entry such as "../x" or an absolute
        /// path is refused whole and leaves dir untouched.
        /// </summary>
        internal static void ExtractVerifiedArchive(string zip, string dir, CancellationToken token)
        {
            string root = Path.GetFullPath(dir);
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                string[] targets = archive.Entries.Select(e => Path.GetFullPath(Path.Combine(root, e.FullName))).ToArray();
                if (targets.Any(t => !InstallEngine.Inside(t, root)))
                    throw new InvalidDataException("설치 ZIP에 허용되지 않은 경로가 있습니다. 설치 파일을 다시 받으세요.");
                Directory.CreateDirectory(root);
                for (int i = 0; i < targets.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    ZipArchiveEntry entry = archive.Entries[i];
                    // An entry with no file name is a folder.
                    if (entry.Name.Length == 0) { Directory.CreateDirectory(targets[i]); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(targets[i]));
                    entry.ExtractToFile(targets[i], true);
                }
            }
        }

        /// <summary>
        /// An adb that is already there is used as it is, so consent is asked only for the
        /// download. The archive's platform-tools folder lands in ToolsDirectory, one of the places
        /// AdbBridge.Find looks.
        /// </summary>
        internal static Task PrepareAdbAsync(bool consent, IProgress<SetupProgress> report, CancellationToken token)
        {
            return Task.Run(delegate
            {
                if (AdbBridge.Find() != null)
                {
                    report.Report(new SetupProgress { Message = "USB 연결 도구가 이미 준비되어 있습니다.", Percent = 100 });
                    return;
                }
                if (!consent) throw new InvalidOperationException("Android SDK 이용약관에 동의해야 USB 연결 도구를 받을 수 있습니다.");
                Directory.CreateDirectory(ToolsDirectory);
                string part = Path.Combine(ToolsDirectory, Guid.NewGuid().ToString("N") + ".part");
                try
                {
                    report.Report(new SetupProgress { Message = "Android USB 연결 도구를 받고 있습니다…", Percent = -1 });
                    UpdateTransfer.Download(PlatformToolsUri, part, 1L << 20, 128L << 20, token);
                    report.Report(new SetupProgress { Message = "USB 연결 도구의 압축을 풀고 있습니다.", Percent = 80 });
                    ExtractVerifiedArchive(part, ToolsDirectory, token);
                }
                finally { if (File.Exists(part)) File.Delete(part); }
                if (!File.Exists(Path.Combine(ToolsDirectory, "platform-tools", "adb.exe")))
                    throw new InvalidDataException("받은 파일에 USB 연결 도구(adb.exe)가 없습니다.");
                report.Report(new SetupProgress { Message = "USB 연결 도구를 준비했습니다.", Percent = 100 });
            }, token);
        }

        /// <summary>
        /// Prepares the driver tool if needed and opens it elevated in a modal dialog until the
        /// user closes it. The caller waits on the UI thread, so a preparation runs on the pool
        /// and its awaits never need the blocked UI context. True when the tool ended normally.
        /// </summary>
        internal static bool ManageVdcForApp(IWin32Window owner)
        {
            string tool = FindVdc() ?? Task.Run(() => PrepareVdcAsync(new Progress<SetupProgress>(), CancellationToken.None)).GetAwaiter().GetResult();
            using (var dialog = new Dialogs.ProgressDialog("가상 화면 드라이버 관리", "열린 설치 도구에서 Display Driver를 설치하거나 관리하세요.", Path.GetDirectoryName(tool), null, Path.GetFileName(tool), "", "", true))
                return dialog.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>
        /// Uses only the saved archive, never the internet: false when there is none. Showing a PC
        /// screen as it is needs nothing more; for an extended screen the tool then extends device
        /// in a modal dialog.
        /// </summary>
        internal static bool PreparePackagedToolsForApp(IWin32Window owner, string device, bool extended)
        {
            string archive = FindCachedVdcArchive();
            if (archive == null) return false;
            string tool = Task.Run(() => ImportVdcArchiveAsync(archive, new Progress<SetupProgress>(), CancellationToken.None)).GetAwaiter().GetResult();
            if (!extended) return true;
            using (var dialog = new Dialogs.ProgressDialog("설치 ZIP에서 준비", null, Path.GetDirectoryName(tool), null, Path.GetFileName(tool), "desktop extend", device, false))
                return dialog.ShowDialog(owner) == DialogResult.OK;
        }
    }

    /// <summary>
    /// Where the driver tool from the saved archive is unpacked, and whether that copy should
    /// replace the one in use.
    /// </summary>
    internal static class PackagedToolCache
    {
        internal static string VdcInstallDirectory { get { return Path.Combine(SetupService.ToolsDirectory, "vdc"); } }

        /// <summary>
        /// True when a saved archive is at hand and current (FindVdc's result) is not a tool
        /// unpacked from it: none at all, or one elsewhere.
        /// </summary>
        internal static bool ReplaceNeeded(string current)
        {
            return SetupService.FindCachedVdcArchive() != null &&
                (current == null || !InstallEngine.Inside(current, VdcInstallDirectory));
        }
    }
}
