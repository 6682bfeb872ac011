/*
 * Reads the Windows display configuration through the CCD functions in user32 to describe each
 * monitor, tell virtual displays from physical ones, and change which paths are active.
 * GetDisplays starts from the Windows Forms screen list and adds target names and flags to it.
 * SetVirtualActive, CapturePhysical and RestorePhysical read the current paths through ReadPaths,
 * rewrite the path and mode arrays, and pass them to ApplySessionPaths, which validates before it
 * applies. The two methods that change the display share sessionDisplayGate and the suspendedModes
 * cache, so a virtual display that is switched off keeps its modes for when it is switched back
 * on. Failures come back as Win32 codes, and 0 means success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Web.Script.Serialization;

namespace TabletBridge
{
    internal static class DisplayTopology
    {
        /// <summary>
        /// Returns one DisplayChoice per Windows Forms screen. If either CCD call fails, the
        /// screens come back with only device name, primary flag and bounds filled in, so callers
        /// still get a usable list.
        /// </summary>
        public static DisplayChoice[] GetDisplays()
        {
            Screen[] screens = Screen.AllScreens;
            DisplayChoice[] fallback = screens.Select(s => new DisplayChoice
            {
                Device = s.DeviceName, StableId = s.DeviceName,
                Name = s.DeviceName, Primary = s.Primary, Bounds = s.Bounds
            }).ToArray();
            // Flag 2 is QDC_ONLY_ACTIVE_PATHS, so only paths that currently drive a screen are
            // matched.
            uint count, flags = 2;
            if (GetDisplayConfigBufferSizes(flags, out count, out uint modes) != 0) return fallback;
            var paths = new PathInfo[count]; var infos = new ModeInfo[modes];
            if (QueryDisplayConfig(flags, ref count, paths, ref modes, infos, IntPtr.Zero) != 0)
                return fallback;
            var entries = new List<Tuple<string, string, string, string>>();
            for (int i = 0; i < count; i++)
            {
                // Header type 1 asks for the source's GDI device name, the same string
                // Screen.DeviceName reports. Type 2 asks for the target's monitor device path and
                // friendly name.
                var source = new SourceName {
                    header = new Header { type = 1, size = (uint)Marshal.SizeOf(typeof(SourceName)),
                        adapterId = paths[i].source.adapterId, id = paths[i].source.id } };
                var target = new TargetName {
                    header = new Header { type = 2, size = (uint)Marshal.SizeOf(typeof(TargetName)),
                        adapterId = paths[i].target.adapterId, id = paths[i].target.id } };
                // A path whose names cannot be read is dropped instead of failing the whole list.
                if (DisplayConfigGetDeviceInfo(ref source) != 0 ||
                    DisplayConfigGetDeviceInfo(ref target) != 0) continue;
                // Each entry holds the GDI device name, the target device path, the friendly name,
                // and a source key made of adapter LUID high, LUID low and source id, for example
                // "0:51234:1".
                entries.Add(Tuple.Create(source.name, target.path ?? "",
                    target.friendly ?? "", paths[i].source.adapterId.High + ":" +
                    paths[i].source.adapterId.Low + ":" + paths[i].source.id));
            }
            foreach (DisplayChoice choice in fallback)
            {
                // Several rows for one device name mean several targets share that screen. A
                // virtual row is preferred; otherwise the first row supplies the name.
                Tuple<string, string, string, string>[] rows = entries.Where(
                    e => e.Item1 == choice.Device).ToArray();
                // Screens with no readable path keep their fallback values.
                if (rows.Length == 0) continue;
                Tuple<string, string, string, string> match =
                    rows.FirstOrDefault(e => IsVirtual(e.Item2, e.Item3));
                Tuple<string, string, string, string> row = match ?? rows[0];
                // Falls back to the device name when Windows returned an empty target path.
                choice.StableId = row.Item2.Length > 0 ? row.Item2 : choice.Device;
                choice.Name = row.Item3;
                choice.Virtual = match != null;
                // A screen counts as mirrored when it has more than one row or when another entry
                // shares its source key, for example two targets cloned from source 0 of the same
                // adapter.
                choice.Mirrored = rows.Length > 1 || entries.Count(
                    e => e.Item4 == row.Item4) > 1;
            }
            return fallback;
        }
        /// <summary>
        /// Runs a case-insensitive substring test over the device path and friendly name joined by
        /// a space. Matching a fixed list of markers is the only test shown here for telling
        /// virtual targets from physical ones.
        /// </summary>
        internal static bool IsVirtual(string path, string name)
        {
            string text = (path + " " + name).ToLowerInvariant();
            return text.Contains("mtt") || text.Contains("virtual display") ||
                text.Contains("tabletbridge") || text.Contains("iddsample") ||
                text.Contains("mikethetech");
        }
        /// <summary>
        /// With extended false, every display qualifies. With it true, only a virtual, non-primary,
        /// unmirrored display passes this filter.
        /// </summary>
        internal static DisplayChoice[] Eligible(DisplayChoice[] displays, bool extended)
        {
            return displays.Where(d => !extended ||
                (d.Virtual && !d.Primary && !d.Mirrored)).ToArray();
        }
        /// <summary>
        /// Snapshot of the physical paths. The three arrays are parallel: index i of Sources and of
        /// Signals holds the source mode and the target mode of the monitor whose device path is
        /// Targets[i].
        /// </summary>
        internal sealed class PhysicalLayout
        {
            internal readonly string[] Targets;
            internal readonly ModeInfo[] Sources, Signals;
            internal PhysicalLayout(string[] targets, ModeInfo[] sources, ModeInfo[] signals)
            { Targets = targets; Sources = sources; Signals = signals; }
        }

        /// <summary>
        /// Passes no paths together with SDC_TOPOLOGY_EXTEND | SDC_APPLY, so Windows builds and
        /// applies its extend topology by itself.
        /// </summary>
        public static int Extend() {
            return SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, 0x00000004 | 0x00000080);
        }
        /// <summary>
        /// These structs follow the Win32 DISPLAYCONFIG layouts field for field; reordering or
        /// resizing any field breaks marshaling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] internal struct Luid { public uint Low; public int High; }
        [StructLayout(LayoutKind.Sequential)] private struct Rational {
            public uint Numerator, Denominator; }
        [StructLayout(LayoutKind.Sequential)] private struct SourceInfo {
            public Luid adapterId; public uint id, modeIndex, status; }
        [StructLayout(LayoutKind.Sequential)] private struct TargetInfo {
            public Luid adapterId; public uint id, modeIndex, technology, rotation, scaling;
            public Rational refresh; public uint scan;
            [MarshalAs(UnmanagedType.Bool)] public bool available;
            public uint status; }
        [StructLayout(LayoutKind.Sequential)] private struct PathInfo {
            public SourceInfo source; public TargetInfo target; public uint flags; }
        [StructLayout(LayoutKind.Sequential)] internal struct ModeInfo {
            public uint type, id; public Luid adapterId; public ModeUnion data; }
        /// <summary>
        /// The six ulongs fix the union at 48 bytes. Width, height, pixelFormat, x and y overlay
        /// them in the source-mode layout, so target modes are only ever copied as raw bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)] internal struct ModeUnion {
            [FieldOffset(0)] public ulong a; [FieldOffset(8)] public ulong b;
            [FieldOffset(16)] public ulong c; [FieldOffset(24)] public ulong d;
            [FieldOffset(32)] public ulong e; [FieldOffset(40)] public ulong f;
            [FieldOffset(0)] public uint width; [FieldOffset(4)] public uint height;
            [FieldOffset(8)] public uint pixelFormat; [FieldOffset(12)] public int x;
            [FieldOffset(16)] public int y; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct SourceName {
            public Header header; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string name;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct TargetName {
            public Header header; public uint flags, technology; public ushort manufacturer, product;
            public uint connector;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string friendly;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string path;
        }
        [StructLayout(LayoutKind.Sequential)] private struct Header {
            public uint type, size; public Luid adapterId; public uint id; }
        /// <summary>
        /// Separate entry point for QDC_DATABASE_CURRENT, which needs a real topology out
        /// parameter; the IntPtr overload passes null for the other flags.
        /// </summary>
        [DllImport("user32.dll", EntryPoint="QueryDisplayConfig")]
        private static extern int QueryDatabaseDisplayConfig(uint flags, ref uint paths,
            [In, Out] PathInfo[] pathArray, ref uint modes, [In, Out] ModeInfo[] modeArray, out uint topology);
        [DllImport("user32.dll", EntryPoint="SetDisplayConfig")]
        private static extern int ApplyDisplayPaths(uint paths, [In] PathInfo[] p,
            uint modes, [In] ModeInfo[] m, uint flags);
        [DllImport("user32.dll", EntryPoint="GetDisplayConfigBufferSizes")]
        private static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
        [DllImport("user32.dll", EntryPoint="QueryDisplayConfig")]
        private static extern int QueryDisplayConfig(uint flags, ref uint paths,
            [In, Out] PathInfo[] pathArray, ref uint modes, [In, Out] ModeInfo[] modeArray, IntPtr topology);
        [DllImport("user32.dll", EntryPoint="DisplayConfigGetDeviceInfo", CharSet=CharSet.Unicode)]
        private static extern int DisplayConfigGetDeviceInfo(ref SourceName info);
        [DllImport("user32.dll", EntryPoint="DisplayConfigGetDeviceInfo", CharSet=CharSet.Unicode)]
        private static extern int DisplayConfigGetDeviceInfo(ref TargetName info);
        [DllImport("user32.dll", EntryPoint="SetDisplayConfig")]
        private static extern int SetDisplayConfig(uint paths, IntPtr p,
            uint modes, IntPtr m, uint flags);
        /// <summary>
        /// Serializes SetVirtualActive and RestorePhysical so that one read-modify-apply sequence
        /// cannot interleave with another.
        /// </summary>
        private static readonly object sessionDisplayGate = new object();
        /// <summary>
        /// Holds the modes of virtual displays that SetVirtualActive switched off, keyed
        /// case-insensitively by target device path, and reuses them when the same display is
        /// switched back on.
        /// </summary>
        private static readonly Dictionary<string, Tuple<PathInfo, ModeInfo, ModeInfo>> suspendedModes =
            new Dictionary<string, Tuple<PathInfo, ModeInfo, ModeInfo>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sizes the buffers, runs the query, and trims both arrays to the counts Windows returned.
        /// A result of 122 (ERROR_INSUFFICIENT_BUFFER) means the topology changed between the two
        /// calls, so it retries up to three times and then returns 122.
        /// </summary>
        private static int ReadPaths(uint flags, out PathInfo[] paths, out ModeInfo[] modes) {
            paths = null; modes = null;
            for (int attempt = 0; attempt < 3; attempt++) {
                uint count, infoCount;
                int result = GetDisplayConfigBufferSizes(flags, out count, out infoCount);
                if (result != 0) return result;
                // Rejects implausible sizes with 87 (ERROR_INVALID_PARAMETER) before allocating.
                if (count > 4096 || infoCount > 16384) return 87;
                var pathBuffer = new PathInfo[count]; var modeBuffer = new ModeInfo[infoCount]; uint topology;
                result = flags == 4 ? QueryDatabaseDisplayConfig(flags, ref count, pathBuffer,
                    ref infoCount, modeBuffer, out topology) : QueryDisplayConfig(flags,
                    ref count, pathBuffer, ref infoCount, modeBuffer, IntPtr.Zero);
                if (result == 122) continue;
                if (result != 0) return result;
                paths = pathBuffer.Take((int)count).ToArray();
                modes = modeBuffer.Take((int)infoCount).ToArray();
                return 0;
            }
            return 122;
        }
        /// <summary>
        /// Looks up the target's device path and friendly name. The return code is ignored, so on
        /// failure both fields stay null, and MatchesVirtual and IsVirtual then report no match.
        /// </summary>
        private static TargetName SessionTarget(PathInfo p) {
            var target = new TargetName { header = new Header { type = 2,
                size = (uint)Marshal.SizeOf(typeof(TargetName)), adapterId = p.target.adapterId,
                id = p.target.id } };
            DisplayConfigGetDeviceInfo(ref target);
            return target;
        }
        /// <summary>
        /// True only when the target's device path equals id, ignoring case, and also passes
        /// IsVirtual, so a physical monitor never matches by id.
        /// </summary>
        private static bool MatchesVirtual(PathInfo p, string id) {
            TargetName target = SessionTarget(p);
            return string.Equals(target.path, id, StringComparison.OrdinalIgnoreCase) &&
                IsVirtual(target.path, target.friendly);
        }
        /// <summary>
        /// Compares adapter LUID and source id, which together identify a source.
        /// </summary>
        private static bool SameSource(PathInfo a, PathInfo b) {
            return a.source.adapterId.Low == b.source.adapterId.Low &&
                a.source.adapterId.High == b.source.adapterId.High && a.source.id == b.source.id;
        }
        /// <summary>
        /// Searches all paths (flag 1, QDC_ALL_PATHS), inactive ones included, for available
        /// targets whose device path DisplayControl.OwnsTarget accepts, leaving out "mtt:auto".
        /// Returns preferred if it is among them, else the single match, else null when there are
        /// none or several.
        /// </summary>
        internal static string FindControlledTarget(string preferred) {
            PathInfo[] paths; ModeInfo[] modes;
            if (ReadPaths(1, out paths, out modes) != 0) return null;
            string[] matches = paths.Where(p => p.target.available)
                .Select(p => SessionTarget(p).path).Where(id =>
                    DisplayControl.OwnsTarget(id) && id != "mtt:auto")
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            string selected = matches.FirstOrDefault(id =>
                string.Equals(id, preferred, StringComparison.OrdinalIgnoreCase));
            if (selected == null) {
                if (matches.Length != 1) return null;
                selected = matches[0];
            }
            return selected;
        }
        /// <summary>
        /// GDI device name (such as \\.\DISPLAY3) of the virtual display DisplayControl controls,
        /// or "" when there is none or it is not switched on, since only an active display has a
        /// screen to match.
        /// </summary>
        internal static string PcTabletMonitorDevice {
            get {
                string id = FindControlledTarget("mtt:auto");
                DisplayChoice choice = id == null ? null : GetDisplays().FirstOrDefault(d =>
                    string.Equals(d.StableId, id, StringComparison.OrdinalIgnoreCase));
                return choice == null ? "" : choice.Device;
            }
        }
        /// <summary>
        /// Checks all paths, so a virtual display that is currently off still counts as known.
        /// </summary>
        internal static bool IsKnownVirtual(string id) {
            if (string.IsNullOrEmpty(id)) return false;
            PathInfo[] paths; ModeInfo[] modes;
            return ReadPaths(1, out paths, out modes) == 0 && paths.Any(p => MatchesVirtual(p, id));
        }
        /// <summary>
        /// Switches one virtual target on or off. Returns 0 on success, 87 for an empty id, 1168
        /// (ERROR_NOT_FOUND) when the target cannot be found, and 5 when turning it off would leave
        /// no physical display active.
        /// </summary>
        internal static int SetVirtualActive(string id, bool enabled) {
            if (string.IsNullOrEmpty(id)) return 87;
            lock (sessionDisplayGate) {
                PathInfo[] active; ModeInfo[] modes;
                int result = ReadPaths(2, out active, out modes);
                if (result != 0) return result;
                PathInfo[] matching = active.Where(p => MatchesVirtual(p, id)).ToArray();
                if (!enabled) {
                    // Already off: success when the display exists among all paths, otherwise not
                    // found.
                    if (matching.Length == 0) return IsKnownVirtual(id) ? 0 : 1168;
                    if (!active.Any(p => !IsVirtual(SessionTarget(p).path, SessionTarget(p).friendly)))
                        return 5;
                    // Caches the source and target modes only when both indexes point into the
                    // mode array, so switching back on can restore the display's resolution and
                    // position.
                    PathInfo virtualPath = matching[0];
                    if (virtualPath.source.modeIndex < modes.Length &&
                        virtualPath.target.modeIndex < modes.Length)
                        suspendedModes[id] = Tuple.Create(virtualPath,
                            modes[virtualPath.source.modeIndex],
                            modes[virtualPath.target.modeIndex]);
                    // Applying the active paths without this one turns it off. The mode array
                    // stays whole because the remaining paths still index into it.
                    PathInfo[] remaining = active.Where(p => !MatchesVirtual(p, id)).ToArray();
                    return remaining.Length == 0 ? 5 : ApplySessionPaths(remaining, modes);
                }
                // Already active, so there is nothing to do.
                if (matching.Length > 0) return 0;
                result = ReadPaths(1, out PathInfo[] persistent, out ModeInfo[] persistentModes);
                if (result != 0) return result;
                // The target must be available and match id, and its source must not already be
                // used by an active path.
                PathInfo[] recoverable = persistent.Where(p => p.target.available &&
                    MatchesVirtual(p, id) && !active.Any(a => SameSource(a, p))).ToArray();
                if (recoverable.Length == 0) return 1168;
                PathInfo path = recoverable[0];
                Tuple<PathInfo, ModeInfo, ModeInfo> saved;
                // Without a cached entry, falls back to the modes Windows stored for this display
                // (flag 4, QDC_DATABASE_CURRENT). FirstOrDefault yields a zeroed path when nothing
                // matches, and the repeated MatchesVirtual check rejects it.
                if (!suspendedModes.TryGetValue(id, out saved) && ReadPaths(4, out PathInfo[] savedPaths,
                    out ModeInfo[] savedModes) == 0) {
                    PathInfo candidate = savedPaths.FirstOrDefault(p => MatchesVirtual(p, id));
                    if (candidate.source.modeIndex < savedModes.Length &&
                        candidate.target.modeIndex < savedModes.Length && MatchesVirtual(candidate, id))
                        saved = Tuple.Create(candidate, savedModes[candidate.source.modeIndex],
                            savedModes[candidate.target.modeIndex]);
                }
                var modeList = modes.ToList();
                if (saved != null) {
                    // Rebinds the saved modes to the recovered path's adapter and ids and appends
                    // them after the existing modes, so indexes used by active paths stay valid.
                    // With 4 modes, for example, the new source mode goes to index 4 and the
                    // target mode to index 5.
                    ModeInfo source = saved.Item2; source.adapterId = path.source.adapterId; source.id = path.source.id;
                    ModeInfo target = saved.Item3; target.adapterId = path.target.adapterId; target.id = path.target.id;
                    path.source.modeIndex = (uint)modeList.Count; modeList.Add(source);
                    path.target.modeIndex = (uint)modeList.Count; modeList.Add(target);
                }
                else { path.source.modeIndex = uint.MaxValue; path.target.modeIndex = uint.MaxValue; }
                // Sets DISPLAYCONFIG_PATH_ACTIVE. Without saved modes, both indexes were set to
                // uint.MaxValue, so no mode is supplied for this path.
                path.flags = path.flags | 1;
                return ApplySessionPaths(active.Concat(new[] { path }).ToArray(), modeList.ToArray());
            }
        }
        /// <summary>
        /// Throws InvalidOperationException when the active paths cannot be read, when no physical
        /// path is active, or when any physical path lacks valid mode indexes, so a returned layout
        /// has a complete mode pair for every target.
        /// </summary>
        internal static PhysicalLayout CapturePhysical(){
            ModeInfo[] modes; PathInfo[] paths; int result = ReadPaths(2, out paths, out modes);
            if (result != 0) throw new InvalidOperationException("물리 모니터 배치를 확인하지 못했습니다. " + result);
            PathInfo[] physical = paths.Where(p => !IsVirtual(SessionTarget(p).path, SessionTarget(p).friendly)).ToArray();
            if (physical.Length == 0 || physical.Any(p => p.source.modeIndex >= modes.Length ||
                p.target.modeIndex >= modes.Length)) throw new InvalidOperationException("물리 모니터 배치를 안전하게 보존할 수 없습니다.");
            return new PhysicalLayout(physical.Select(p => SessionTarget(p).path).ToArray(),
                physical.Select(p => modes[p.source.modeIndex]).ToArray(),
                physical.Select(p => modes[p.target.modeIndex]).ToArray());
        }
        /// <summary>
        /// Reapplies the saved physical modes only when the same set of physical targets is active,
        /// compared by count and case-insensitive membership; otherwise it returns 1168. Virtual
        /// paths pass through unchanged.
        /// </summary>
        internal static int RestorePhysical(PhysicalLayout saved) {
            if (saved == null) return 87;
            lock (sessionDisplayGate){
                int result = ReadPaths(2, out PathInfo[] active, out ModeInfo[] modes); if (result != 0) return result;
                string[] current = active.Where(p => !IsVirtual(SessionTarget(p).path, SessionTarget(p).friendly))
                    .Select(p => SessionTarget(p).path).ToArray();
                if (current.Length != saved.Targets.Length || current.Any(id => !saved.Targets.Contains(id, StringComparer.OrdinalIgnoreCase))) return 1168;
                // sourceIndexes keeps one appended source mode per source, so cloned targets that
                // share a source point at the same entry instead of at conflicting copies.
                var modeList = modes.ToList(); var sourceIndexes = new Dictionary<string, uint>();
                for (int i = 0; i < active.Length; i++){
                    int physical = Array.FindIndex(saved.Targets, id => string.Equals(id,
                        SessionTarget(active[i]).path, StringComparison.OrdinalIgnoreCase));
                    if (physical < 0) continue;
                    PathInfo path = active[i];
                    string sourceKey = path.source.adapterId.High + ":" + path.source.adapterId.Low + ":" + path.source.id;
                    uint sourceIndex;
                    if (!sourceIndexes.TryGetValue(sourceKey, out sourceIndex)){
                        ModeInfo source = saved.Sources[physical]; source.adapterId = path.source.adapterId;
                        source.id = path.source.id; sourceIndex = (uint)modeList.Count;
                        modeList.Add(source); sourceIndexes[sourceKey] = sourceIndex;
                    }
                    // Every physical target gets its own appended target mode. All new modes go
                    // after the existing ones, so virtual paths keep their original indexes.
                    ModeInfo target = saved.Signals[physical]; target.adapterId = path.target.adapterId;
                    target.id = path.target.id;
                    path.source.modeIndex = sourceIndex; path.target.modeIndex = (uint)modeList.Count;
                    modeList.Add(target); active[i] = path;
                }
                return ApplySessionPaths(active, modeList.ToArray());
            }
        }
        /// <summary>
        /// Validates first (SDC_VALIDATE | SDC_USE_SUPPLIED_DISPLAY_CONFIG) and applies only if
        /// that returns 0. The apply call adds SDC_SAVE_TO_DATABASE so the arrangement persists.
        /// </summary>
        private static int ApplySessionPaths(PathInfo[] paths, ModeInfo[] modes) {
            const uint validate = 0x00000040 | 0x00000020;
            const uint apply = 0x00000080 | 0x00000200 | 0x00000020;
            int result = ApplyDisplayPaths((uint)paths.Length, paths, (uint)modes.Length, modes, validate);
            return result == 0 ? ApplyDisplayPaths((uint)paths.Length, paths, (uint)modes.Length, modes, apply) : result;
        }
    }
}
