/*
 * Opens or closes two inbound Windows Firewall rules, one TCP and one UDP, scoped to one network
 * adapter and an optional peer, through the firewall COM objects called by late binding. The
 * unelevated app calls ConfigureAsync, which starts a second copy of its own executable with the
 * "runas" verb and command-line arguments. That copy enters through TryHandleCommand, checks admin
 * rights, changes the rules, and writes a small JSON result file keyed by its process id. The
 * parent waits for it, reads that file to build a Korean error message, and then re-reads the
 * rules itself to confirm the change. Every COM step records its name in currentStage so a failure
 * can be reported by the step where it happened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TabletBridge
{
    internal static class FirewallSetup
    {
        /// <summary>
        /// The rule names carry the local ports that RuleMatches and ConfigureRule use, 17891 for
        /// TCP and 17892 for UDP discovery.
        /// </summary>
        internal const string RuleName = "TabletBridge-Local-TCP-17891";
        /// <summary>
        /// A matching Description also counts as proof that an existing rule belongs to this app,
        /// even when its ApplicationName points elsewhere (see ChangeManagedRule).
        /// </summary>
        private const string ManagedDescription = "TabletBridge managed local connection; selected interface only.";
        private const string DiscoveryRuleName = "TabletBridge-Local-UDP-17892";
        private const string DiscoveryDescription = "TabletBridge managed local discovery; selected interface only.";
        /// <summary>
        /// These are the whole first argument the helper process accepts. Enable is followed by the
        /// adapter GUID, the IPv4 address and an optional peer.
        /// </summary>
        private const string EnableCommand = "--firewall-enable";
        private const string DisableCommand = "--firewall-disable";
        /// <summary>
        /// Holds the name of the last COM step on each thread. TryHandleCommand reports it as the
        /// failing stage. Being thread-static, it cannot mix up the steps of calls made on
        /// different threads.
        /// </summary>
        [ThreadStatic]
        private static string currentStage;
        /// <summary>
        /// Lets only one helper launch and verification run at a time within this process. Callers
        /// queued on Task.Run threads wait here.
        /// </summary>
        private static readonly SemaphoreSlim OperationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The JSON record that passes from the elevated helper to the waiting parent. Its
        /// properties are public with setters so JavaScriptSerializer can fill them on both sides.
        /// </summary>
        private sealed class HelperResult
        {
            public int Pid { get; set; }
            public bool Success { get; set; }
            public string Stage { get; set; }
            public int HResult { get; set; }
            public string Message { get; set; }
            public string ExceptionType { get; set; }
            public string CreatedUtc { get; set; }
            public string Executable { get; set; }
        }
        /// <summary>
        /// Thrown when a rule with our name exists but neither its executable nor its description
        /// matches ours. It is reported under the stage "RuleOwnership".
        /// </summary>
        private sealed class RuleConflictException : Exception { }

        /// <summary>
        /// With no network and no peer this checks only the TCP rule. The interface match then
        /// depends on how NetworkAccess.MatchesInterfaces handles a null adapter name.
        /// </summary>
        public static bool IsEnabled() { return IsEnabled(null, ""); }
        public static bool IsEnabled(NetworkChoice network, string peer = "")
        {
            // Any COM, reflection, access or argument failure while reading counts as "not
            // enabled", so the UI never sees an exception from this check.
            try
            {
                return ReadEnabled(network, peer, false);
            }
            catch (COMException) { return false; }
            catch (TargetInvocationException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Same check for the UDP discovery rule, with the same exceptions mapped to false.
        /// </summary>
        public static bool DiscoveryEnabled(NetworkChoice network, string peer = "")
        {
            try { return ReadEnabled(network, peer, true); }
            catch (COMException) { return false; }
            catch (TargetInvocationException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Builds a Korean label for the active firewall profiles from the CurrentProfileTypes bit
        /// mask: 1 domain, 2 private, 4 public. For example, 6 gives "개인 네트워크 · 공용 네트워크" and 0
        /// gives the "no active network" label.
        /// </summary>
        public static string CurrentProfileDescription()
        {
            object policy = null;
            try
            {
                policy = Create("HNetCfg.FwPolicy2");
                int profiles = Number(policy, "CurrentProfileTypes");
                var names = new List<string>();
                if ((profiles & 1) != 0) names.Add("도메인 네트워크");
                if ((profiles & 2) != 0) names.Add("개인 네트워크");
                if ((profiles & 4) != 0) names.Add("공용 네트워크");
                return names.Count == 0 ? "활성 네트워크 없음" : string.Join(" · ", names);
            }
            catch (COMException) { return "네트워크 프로필 확인 불가"; }
            catch (TargetInvocationException) { return "네트워크 프로필 확인 불가"; }
            finally { Release(policy); }
        }

        /// <summary>
        /// Validation runs on the caller's thread before the task starts. A missing or unparsable
        /// adapter, or a network NetworkAccess.IsReady rejects, throws ArgumentException directly
        /// instead of faulting the task. The task ends with true when enabled and false when
        /// disabled, or it faults.
        /// </summary>
        public static Task<bool> ConfigureAsync(bool enable, NetworkChoice network = null, string peer = "")
        {
            if (enable && (network == null || !Guid.TryParse(network.AdapterId, out _)
                || !NetworkAccess.IsReady(network, true)))
                throw new ArgumentException("연결할 PC 네트워크를 먼저 선택하세요.");
            // Normalises the peer only when enabling. A disable keeps whatever peer was passed,
            // and that value is used in the final IsEnabled check.
            if (enable) peer = NetworkAccess.Peer(peer);
            string selectedPeer = peer;
            return Task.Run(() =>
            {
                OperationGate.Wait();
                try
                {
                    // Resolved inside the task so a bad executable location faults the task
                    // instead of throwing to the caller.
                    string executable = ExecutablePath();
                    string arg = DisableCommand;
                    // The GUID is written in "D" form and the address through IPAddress.Parse, so
                    // the helper's TryParseScopeCommand gets three or four arguments it can parse
                    // back. The peer is appended only when present.
                    if (enable)
                        arg = EnableCommand + " " + Guid.Parse(network.AdapterId).ToString("D") +
                            " " + System.Net.IPAddress.Parse(network.Address) +
                            (selectedPeer.Length == 0 ? "" : " " + selectedPeer);
                    // ShellExecute with the "runas" verb asks Windows for elevation. Because of
                    // this the child's output cannot be redirected, so results come back through
                    // the exit code and the result file.
                    var start = new ProcessStartInfo(executable, arg)
                    {
                        UseShellExecute = true, Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = Path.GetDirectoryName(executable)
                    };
                    try
                    {
                        // Recorded before the launch so ParseResult can reject a result file
                        // written before this helper started.
                        DateTime startedUtc = DateTime.UtcNow;
                        using (Process helper = Process.Start(start))
                        {
                            if (helper == null) throw new InvalidOperationException("방화벽 설정 도우미를 시작하지 못했습니다.");
                            // Waits up to 60 seconds. A helper still running after that raises
                            // TimeoutException, and no result file is read.
                            if (!helper.WaitForExit(60000)) throw new TimeoutException("Windows 연결 허용이 아직 끝나지 않았습니다.");
                            // The file is read before the exit code is checked, so its stage and
                            // message can go into the error text. It may be null, and
                            // FriendlyError then falls back to the exit code.
                            var helperResult = ReadResult(helper.Id, startedUtc);
                            if (helper.ExitCode != 0) throw new InvalidOperationException(FriendlyError(helperResult, helper.ExitCode));
                        }
                    }
                    catch (Win32Exception error)
                    {
                        // Starting the process raises this native error code when the user
                        // declines the elevation prompt. It becomes OperationCanceledException so
                        // the caller can tell a refusal apart from a failure.
                        if (error.NativeErrorCode == 1223)
                            throw new OperationCanceledException("Windows 관리자 권한 요청을 취소했습니다.", error);
                        // Other launch failures carry no helper result, so a local result with
                        // stage StartHelper is built from the exception.
                        throw new InvalidOperationException(FriendlyError(ResultFor(error, "StartHelper", false), error.HResult), error);
                    }
                    // Re-reads the rules from this unelevated process. A helper that exits with 0
                    // but leaves rules that do not match still fails here. When disabling, no
                    // network is passed, so only the rule's absence or mismatch is checked.
                    bool actual = IsEnabled(enable ? network : null, selectedPeer);
                    if (actual != enable)
                        throw new InvalidOperationException("선택한 네트워크의 연결 허용을 확인하지 못했습니다. 네트워크 다시 확인 후 재시도하세요. 회사 PC는 IT 관리자의 방화벽 정책을 확인해야 할 수 있습니다.");
                    return actual;
                }
                finally { OperationGate.Release(); }
            });
        }

        /// <summary>
        /// Returns false when the arguments are not a helper command, so normal startup can go on.
        /// Once a command is recognised it always returns true and reports the outcome through
        /// Environment.ExitCode and the result file.
        /// </summary>
        public static bool TryHandleCommand(string[] args)
        {
            NetworkChoice network = null;
            string peer = "";
            // A bare "--firewall-enable" with no scope parses here with enable true but no
            // network. It is then rejected at ValidateSelectedInterface.
            if (!TryParseCommand(args, out bool enable))
            {
                if (!TryParseScopeCommand(args, out network, out peer)) return false;
                enable = true;
            }
            currentStage = "CheckAdministrator";
            try
            {
                // The helper checks elevation itself, because it can also be started directly with
                // these arguments.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                        throw new UnauthorizedAccessException("Windows 관리자 권한이 없습니다.");
                if (enable)
                {
                    currentStage = "ValidateSelectedInterface";
                    if (network == null) throw new ArgumentException("프로그램에서 사용할 연결을 선택하고 연결 허용을 다시 누르세요.");
                    NetworkChoice requested = network;
                    // The command line gives only the adapter GUID and address. Matching them
                    // against the live adapter list confirms the address has not changed and
                    // supplies the AdapterName that ConfigureRule needs for the Interfaces field.
                    var current = NetworkDiscovery.GetChoices().FirstOrDefault(n =>
                        NetworkAccess.SameAdapter(n.AdapterId, requested.AdapterId) && n.Address == requested.Address);
                    if (current == null) throw new InvalidOperationException("선택한 연결의 주소가 바뀌었습니다. 네트워크를 다시 확인하세요.");
                    network = current;
                }
                ChangeRule(enable, network, peer);
                WriteResult(ResultFor(null, "Complete", true));
                Environment.ExitCode = 0;
            }
            catch (Exception error)
            {
                Exception actual = Unwrap(error);
                // An ownership conflict is reported by its own stage. Otherwise the last step
                // recorded before the throw names the failure.
                string stage = actual is RuleConflictException ? "RuleOwnership" : (currentStage ?? "Unknown");
                WriteResult(ResultFor(actual, stage, false));
                // The exit code is the exception's HResult so the parent can show it even without
                // a result file. 10 stands in when HResult is 0, so a failure never exits with 0.
                Environment.ExitCode = actual.HResult == 0 ? 10 : actual.HResult;
            }
            return true;
        }

        private static bool TryParseCommand(string[] args, out bool enable)
        {
            enable = false;
            // Exactly one argument is required. Longer enable commands go to TryParseScopeCommand.
            if (args == null || args.Length != 1) return false;
            if (string.Equals(args[0], EnableCommand, StringComparison.Ordinal)) { enable = true; return true; }
            return string.Equals(args[0], DisableCommand, StringComparison.Ordinal);
        }

        private static bool TryParseScopeCommand(string[] args, out NetworkChoice network, out string peer)
        {
            network = null; peer = "";
            // The enable form needs a valid GUID and an address that
            // NetworkDiscovery.IsPrivateIPv4 accepts. Anything else makes the whole command
            // unrecognised rather than failed.
            if (args == null || (args.Length != 3 && args.Length != 4) ||
                args[0] != EnableCommand || !Guid.TryParse(args[1], out Guid adapter) ||
                !System.Net.IPAddress.TryParse(args[2], out var address) ||
                !NetworkDiscovery.IsPrivateIPv4(address, true)) return false;
            // A peer that NetworkAccess.Peer rejects with ArgumentException also makes the command
            // unrecognised.
            try { if (args.Length == 4) peer = NetworkAccess.Peer(args[3]); }
            catch (ArgumentException) { return false; }
            // Stored in braced "B" form. Later comparisons go through NetworkAccess.SameAdapter
            // instead of string equality.
            network = new NetworkChoice { AdapterId = adapter.ToString("B"), Address = address.ToString() };
            return true;
        }

        private static bool ReadEnabled(NetworkChoice network, string peer, bool discovery)
        {
            object policy = null, rules = null, rule = null;
            try
            {
                policy = Create("HNetCfg.FwPolicy2");
                rules = Get(policy, "Rules");
                rule = NamedRule(rules, discovery ? DiscoveryRuleName : RuleName);
                // A rule counts as enabled only if it exists, points at this executable by full
                // path, and has every field ConfigureRule writes.
                return rule != null && SameApplication(rule, ExecutablePath()) &&
                    RuleMatches(rule, network, peer, discovery);
            }
            finally { Release(rule); Release(rules); Release(policy); }
        }

        /// <summary>
        /// Mirrors ConfigureRule field by field: protocol 6 or 17, Profiles 7 (all three profile
        /// bits), the same Direction and Action values, the port, "*" local addresses, the selected
        /// interface, the peer-derived remote addresses, and no edge traversal. If either method
        /// changes, the other must change too, or enabling will fail its own check.
        /// </summary>
        internal static bool RuleMatches(object rule, NetworkChoice network, string peer, bool discovery)
        {
            return Convert.ToBoolean(Get(rule, "Enabled")) &&
                Number(rule, "Protocol") == (discovery ? 17 : 6) &&
                Number(rule, "Profiles") == 7 && Number(rule, "Direction") == 1 &&
                Number(rule, "Action") == 1 && Text(rule, "LocalPorts").Trim() == (discovery ? "17892" : "17891") &&
                Text(rule, "LocalAddresses").Trim() == "*" &&
                NetworkAccess.MatchesInterfaces(Get(rule, "Interfaces"), network == null ? null : network.AdapterName) &&
                NetworkAccess.MatchesRemote(Text(rule, "RemoteAddresses"), peer) &&
                !Convert.ToBoolean(Get(rule, "EdgeTraversal"));
        }

        private static object NamedRule(object rules, string name)
        {
            try
            {
                // Rules.Item throws when the name is absent. Depending on the binding path, the
                // error arrives wrapped in TargetInvocationException or as a bare COMException, so
                // both are handled.
                return rules.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty, null, rules, new object[] { name }, CultureInfo.InvariantCulture);
            }
            catch (TargetInvocationException error)
            {
                // Only the two "missing rule" HRESULTs become null. Any other failure propagates.
                if (error.InnerException != null && MissingRule(error.InnerException.HResult)) return null;
                throw;
            }
            catch (COMException error)
            {
                if (MissingRule(error.ErrorCode)) return null;
                throw;
            }
        }

        private static void ChangeRule(bool enable, NetworkChoice network, string peer)
        {
            // The TCP rule is required, so its failures always propagate.
            ChangeManagedRule(enable, false, network, peer);
            // When enabling, a COM failure on the discovery rule is ignored and the connection
            // rule stands alone. When disabling, it is rethrown so a leftover open rule is not
            // reported as success.
            try { ChangeManagedRule(enable, true, network, peer); }
            catch (COMException) { if (!enable) throw; }
            catch (TargetInvocationException) { if (!enable) throw; }
            // Legacy rules are removed only after both managed rules are in place.
            if (enable) RemoveLegacyRules();
        }

        private static void ChangeManagedRule(bool enable, bool discovery, NetworkChoice network, string peer)
        {
            object policy = null, rules = null, rule = null;
            string name = discovery ? DiscoveryRuleName : RuleName;
            string desc = discovery ? DiscoveryDescription : ManagedDescription;
            try
            {
                string executable = ExecutablePath();
                policy = Create("HNetCfg.FwPolicy2"); rules = Get(policy, "Rules"); rule = NamedRule(rules, name);
                if (!enable)
                {
                    if (rule != null)
                    {
                        // The rule is ours if either its executable or its description matches.
                        // Only when both differ is it left alone and reported as a conflict.
                        if (!SameApplication(rule, executable) && Text(rule, "Description") != desc)
                            throw new RuleConflictException();
                        Call(rules, "Remove", new object[] { name });
                    }
                    return;
                }
                bool existing = rule != null;
                if (existing)
                {
                    if (!SameApplication(rule, executable) && Text(rule, "Description") != desc)
                        throw new RuleConflictException();
                    // Disabled before any field is rewritten. ConfigureRule sets Enabled back to
                    // true as its last step, so the rule is off while it holds a mix of old and
                    // new settings.
                    Put(rule, "Enabled", false);
                }
                else
                    rule = Create("HNetCfg.FWRule");
                ConfigureRule(rule, executable, existing, network, peer, discovery);
                // A new rule is added only after it is fully configured. An existing rule is
                // edited in place and is not added again.
                if (!existing) Call(rules, "Add", new object[] { rule });
            }
            finally { Release(rule); Release(rules); Release(policy); }
        }

        private static void ConfigureRule(object rule, string executable, bool existing,
            NetworkChoice network, string peer, bool discovery)
        {
            // Checked before any property is written, so a missing adapter name leaves an existing
            // rule untouched apart from the earlier disable.
            if (network == null || string.IsNullOrWhiteSpace(network.AdapterName))
                throw new ArgumentException("선택한 연결 이름이 없습니다.");
            Put(rule, "Name", discovery ? DiscoveryRuleName : RuleName);
            Put(rule, "Description", discovery ? DiscoveryDescription : ManagedDescription);
            Put(rule, "Grouping", "TabletBridge"); Put(rule, "ApplicationName", executable);
            // Cleared only on reused rules that carry a service name.
            if (existing && Text(rule, "ServiceName").Length > 0) Put(rule, "ServiceName", null);
            Put(rule, "Protocol", discovery ? 17 : 6);
            Put(rule, "LocalPorts", discovery ? "17892" : "17891"); Put(rule, "RemotePorts", "*");
            Put(rule, "LocalAddresses", "*");
            // The remote scope comes from NetworkAccess.RemoteAddresses. RuleMatches compares it
            // with MatchesRemote against the same peer.
            Put(rule, "RemoteAddresses", NetworkAccess.RemoteAddresses(peer));
            Put(rule, "Direction", 1); Put(rule, "Profiles", 7); Put(rule, "Action", 1);
            // With InterfaceTypes "All", the rule is limited by the Interfaces list, which holds
            // only the selected adapter's name.
            Put(rule, "InterfaceTypes", "All"); Put(rule, "Interfaces", new object[] { network.AdapterName });
            // Edge traversal is turned off, and the rule is enabled last.
            Put(rule, "EdgeTraversal", false); Put(rule, "Enabled", true);
        }

        private static void RemoveLegacyRules()
        {
            object policy = null, rules = null;
            try
            {
                policy = Create("HNetCfg.FwPolicy2"); rules = Get(policy, "Rules");
                // Older rule names are deleted only when their description is exactly one of the
                // two strings below, so a user's rule with the same name survives.
                foreach (string name in new[] { "TabletBridge-Private-TCP-17891", "TabletBridge-Private-UDP-17892" })
                {
                    object rule = null;
                    try
                    {
                        rule = NamedRule(rules, name);
                        if (rule == null) continue;
                        string description = Text(rule, "Description");
                        if (description == "TabletBridge managed Wi-Fi rule; private local subnet only." ||
                            description == "TabletBridge managed discovery rule; private local subnet only.")
                            Call(rules, "Remove", new object[] { name });
                    }
                    finally { Release(rule); }
                }
            }
            finally { Release(rules); Release(policy); }
        }

        /// <summary>
        /// Looks up the TCP rule by name and records "FindRule" as the stage. Besides the
        /// missing-rule HRESULTs, it also treats FileNotFoundException as "no rule".
        /// </summary>
        private static object FindRule(object rules)
        {
            try
            {
                currentStage = "FindRule";
                return rules.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty, null, rules, new object[] { RuleName }, CultureInfo.InvariantCulture);
            }
            catch (TargetInvocationException error)
            {
                Exception actual = error.InnerException;
                if (actual != null && MissingRule(actual.HResult)) return null;
                throw;
            }
            catch (COMException error)
            {
                if (MissingRule(error.ErrorCode)) return null;
                throw;
            }
            catch (FileNotFoundException) { return null; }
        }

        /// <summary>
        /// The two HRESULTs that the Item lookup returns when no rule has the given name.
        /// </summary>
        private static bool MissingRule(int error) { return error == unchecked((int)0x80070002) || error == unchecked((int)0x80070490); }

        private static bool SameApplication(object rule, string executable)
        {
            // ApplicationName may be stored with surrounding quotes or spaces. Both are stripped
            // before the path is normalised and compared case-insensitively.
            string raw = Text(rule, "ApplicationName").Trim().Trim('"');
            try { return Path.GetFullPath(raw).Equals(executable, StringComparison.OrdinalIgnoreCase); }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (PathTooLongException) { return false; }
        }

        private static string ExecutablePath()
        {
            currentStage = "ExecutablePath";
            // Must be a real .exe on disk, because the firewall rule and the elevated relaunch
            // both point at this path. The stage is set first so a failure here leads
            // FriendlyError to its advice about extracting the ZIP.
            string path = Path.GetFullPath(typeof(FirewallSetup).Assembly.Location);
            if (!string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                throw new InvalidOperationException("실행 중인 TabletBridge 실행 파일을 확인할 수 없습니다.");
            return path;
        }

        private static object Create(string progId)
        {
            // Every ProgID other than the policy is reported as "CreateRule".
            currentStage = progId == "HNetCfg.FwPolicy2" ? "CreatePolicy" : "CreateRule";
            var type = Type.GetTypeFromProgID(progId, true);
            return Activator.CreateInstance(type);
        }
        private static object Get(object target, string property)
        {
            // Get, Put and Call each record their stage before the COM call. When one throws,
            // currentStage names that exact property or method, for example "Set.Interfaces".
            currentStage = "Get." + property;
            return target.GetType().InvokeMember(property, System.Reflection.BindingFlags.GetProperty, null, target, null, CultureInfo.InvariantCulture);
        }
        private static void Put(object target, string property, object value)
        {
            currentStage = "Set." + property;
            target.GetType().InvokeMember(property, System.Reflection.BindingFlags.SetProperty, null, target, new[] { value }, CultureInfo.InvariantCulture);
        }
        private static void Call(object target, string method, object[] args)
        {
            // Prefixed "Rules." because only the rules collection's Add and Remove go through
            // here. This matches the labels in StageLabel.
            currentStage = "Rules." + method;
            target.GetType().InvokeMember(method, System.Reflection.BindingFlags.InvokeMethod, null, target, args, CultureInfo.InvariantCulture);
        }
        private static int Number(object target, string property)
        {
            return Convert.ToInt32(Get(target, property), CultureInfo.InvariantCulture);
        }
        private static string Text(object target, string property)
        {
            // Null values read as "", so callers can Trim and compare without null checks.
            return Convert.ToString(Get(target, property), CultureInfo.InvariantCulture) ?? "";
        }
        private static void Release(object value)
        {
            // Frees the runtime callable wrapper right away instead of leaving it to finalisation.
            // Callers release the rule, then the rules collection, then the policy, in finally
            // blocks.
            if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
        }
        /// <summary>
        /// Peels off every TargetInvocationException layer, and also any AggregateException holding
        /// exactly one inner exception. For example, an aggregate wrapping a reflection wrapper
        /// around a COMException yields that COMException.
        /// </summary>
        private static Exception Unwrap(Exception error)
        {
            while (error is TargetInvocationException && error.InnerException != null) error = error.InnerException;
            var aggregate = error as AggregateException;
            return aggregate != null && aggregate.InnerExceptions.Count == 1 ? Unwrap(aggregate.InnerExceptions[0]) : error;
        }

        /// <summary>
        /// Lengths are capped so the serialized record stays small. Success records carry HResult 0
        /// and an empty message.
        /// </summary>
        private static HelperResult ResultFor(Exception error, string stage, bool success)
        {
            Exception actual = error == null ? null : Unwrap(error);
            return new HelperResult
            {
                Pid = Process.GetCurrentProcess().Id, Success = success,
                Stage = Limit(stage, 100), HResult = actual == null ? 0 : actual.HResult,
                Message = actual == null ? "" : Limit(actual.Message, 1200),
                ExceptionType = actual == null ? "" : Limit(actual.GetType().FullName, 180),
                CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                Executable = Limit(typeof(FirewallSetup).Assembly.Location, 1000)
            };
        }

        private static string ResultPath(int pid)
        {
            // Keyed by process id so the parent can find the file for the helper it launched. Ids
            // of 0 or less are refused.
            if (pid <= 0) throw new ArgumentOutOfRangeException("pid");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TabletBridge", "diagnostics", "firewall-" + pid.ToString(CultureInfo.InvariantCulture) + ".json");
        }

        private static void WriteResult(HelperResult result)
        {
            try
            {
                string path = ResultPath(Process.GetCurrentProcess().Id);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A result bigger than 8192 bytes is silently not written, and the parent then
                // reports HelperResultUnavailable. All write errors are swallowed because the exit
                // code alone still reports failure.
                var serializer = new JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 8 };
                byte[] bytes = Encoding.UTF8.GetBytes(serializer.Serialize(result));
                if (bytes.Length <= 8192) File.WriteAllBytes(path, bytes);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
        }

        private static HelperResult ReadResult(int helperPid, DateTime startedUtc)
        {
            try
            {
                string path = ResultPath(helperPid);
                if (!File.Exists(path)) return null;
                // The buffer holds one byte more than the limit. If the file grows past 8192 bytes
                // after the length check, count reaches 8193 and ParseResult rejects it.
                byte[] bytes = new byte[8193]; int count = 0;
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    if (file.Length > 8192) return null;
                    int read;
                    while (count < bytes.Length && (read = file.Read(bytes, count, bytes.Length - count)) != 0) count += read;
                }
                return ParseResult(bytes, count, helperPid, startedUtc);
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (System.Security.SecurityException) { return null; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        private static HelperResult ParseResult(byte[] bytes, int count, int helperPid, DateTime startedUtc)
        {
            if (bytes == null || count < 1 || count > 8192 || count > bytes.Length) return null;
            try
            {
                // This decoder throws on invalid UTF-8. The error is an ArgumentException, which
                // the catch below turns into null.
                string text = new UTF8Encoding(false, true).GetString(bytes, 0, count);
                var parsed = new JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 8 }
                    .Deserialize<HelperResult>(text);
                // A file whose Pid differs from the launched helper's is ignored.
                if (parsed == null || parsed.Pid != helperPid) return null;
                // Accepts only a timestamp from at most 5 seconds before launch up to one minute
                // ahead of now. A file stamped 6 seconds before launch is treated as stale.
                if (!DateTime.TryParse(parsed.CreatedUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime created) ||
                    created < startedUtc.ToUniversalTime().AddSeconds(-5) ||
                    created > DateTime.UtcNow.AddMinutes(1)) return null;
                // Limits are applied again because the file is read back from disk.
                parsed.Stage = Limit(parsed.Stage, 100);
                parsed.Message = Limit(parsed.Message, 1200);
                parsed.ExceptionType = Limit(parsed.ExceptionType, 180);
                return parsed;
            }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        private static string FriendlyError(HelperResult result, int exitCode)
        {
            string stage = result == null ? "HelperResultUnavailable" : result.Stage;
            // Prefers the helper's own HResult. Without a result, or when it is 0, the process
            // exit code is used.
            int error = result == null || result.HResult == 0 ? exitCode : result.HResult;
            string likely;
            // The checks are ordered: ownership first, then path and file errors, access, invalid
            // argument, firewall service errors, and finally a missing result file.
            if (stage == "RuleOwnership")
                likely = "같은 이름의 기존 규칙이 다른 실행 파일을 가리킵니다. Windows 보안에서 기존 TabletBridge 규칙을 확인해주세요.";
            else if (stage == "ExecutablePath" || error == unchecked((int)0x80070002) || error == unchecked((int)0x80070003))
                likely = "ZIP을 PC의 문서나 다운로드 폴더에 모두 푼 다음 실행해주세요. 네트워크·클라우드 드라이브에 있다면 로컬 폴더로 옮겨주세요.";
            else if (error == unchecked((int)0x80070005))
                likely = "Windows 권한 요청에서 ‘예’를 선택해주세요. 관리자 계정을 사용해도 같다면 PC 관리자의 접근 제한을 확인해주세요.";
            else if (error == unchecked((int)0x80070057))
                likely = "Windows가 이 설정값을 받아들이지 않았습니다. 프로그램 수정본으로 업데이트한 뒤 다시 시도해주세요.";
            else if (error == unchecked((int)0x80070422) || error == unchecked((int)0x80070424) || error == unchecked((int)0x80070426) || error == unchecked((int)0x800706BA))
                likely = "Windows 보안의 ‘방화벽 및 네트워크 보호’에서 방화벽 상태를 확인해주세요.";
            else if (stage == "HelperResultUnavailable")
                likely = "설정 도우미의 상세 결과를 읽지 못했습니다. 표시된 오류 코드와 함께 문제를 확인해주세요.";
            else
                likely = "아래 Windows 오류 내용과 단계·코드를 확인해주세요.";
            string label = StageLabel(stage);
            // X8 always gives eight hex digits. Exit code 10 shows as 0x0000000A, and negative
            // HRESULTs show in their two's-complement form.
            string text = "태블릿 연결 허용을 완료하지 못했어요.\n단계: " + label + " [" + stage +
                "]\n오류 코드: 0x" + error.ToString("X8", CultureInfo.InvariantCulture) + "\n" + likely;
            // Appends the helper's Windows message, capped at 500 characters.
            if (result != null && !string.IsNullOrWhiteSpace(result.Message))
                text += "\nWindows: " + Limit(result.Message, 500);
            return text;
        }

        private static string StageLabel(string stage)
        {
            if (stage == "CreatePolicy") return "Windows 방화벽 연결";
            // The exact "Get.Rules" entry comes before the general "Get." prefix rule below.
            if (stage == "Get.Rules") return "방화벽 규칙 목록 조회";
            if (stage == "FindRule") return "기존 규칙 확인";
            if (stage == "CreateRule") return "새 규칙 준비";
            if (stage == "ExecutablePath") return "실행 파일 위치 확인";
            if (stage == "Rules.Add") return "Windows에 규칙 등록";
            if (stage == "Rules.Remove") return "Windows에서 규칙 해제";
            if (stage == "RuleOwnership") return "기존 규칙의 프로그램 확인";
            if (stage == "CheckAdministrator") return "Windows 관리자 권한 확인";
            if (stage == "StartHelper") return "Windows 설정 도우미 시작";
            if (stage == "HelperResultUnavailable") return "설정 도우미 결과 확인";
            // Prefix stages show the property name after the dot, for example "Set.Interfaces"
            // shows "Interfaces".
            if (stage != null && stage.StartsWith("Set.", StringComparison.Ordinal)) return "규칙 속성 설정: " + stage.Substring(4);
            if (stage != null && stage.StartsWith("Get.", StringComparison.Ordinal)) return "규칙 속성 확인: " + stage.Substring(4);
            // Every stage without a label falls through to this post-change-check wording,
            // including "Unknown" and "ValidateSelectedInterface".
            return "변경 후 규칙 확인";
        }

        private static string Limit(string text, int length)
        {
            // Null becomes "" and NUL characters become spaces before the text is cut to length.
            text = (text ?? "").Replace('\0', ' ');
            return text.Length <= length ? text : text.Substring(0, length);
        }
    }
}
