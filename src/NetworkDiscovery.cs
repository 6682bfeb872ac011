/*
 * Answers discovery requests over UDP, and lists private IPv4 adapters with their network profile
 * category. NativeDiscovery replies from a background thread with a description that a callback
 * supplies. NetworkDiscovery combines adapter data with profiles read through COM late binding and
 * ranks them with Priority, while NetworkAccess checks peer addresses and compares comma-separated
 * address lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.PerformanceData;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace TabletBridge
{
/// <summary>
/// Owns the UDP socket and a background thread; Start must be called once before Dispose to begin
/// listening.
/// </summary>
internal sealed class NativeDiscovery : IDisposable
{
public const int Port = 17892;
private UdpClient socket;
private readonly Func<object> describe;
private volatile bool stopped;
public NativeDiscovery(Func<object> info) { describe = info; }
public void Start()
{
// The one-second receive timeout makes Receive return often enough for the loop to notice the
// stopped flag.
socket = new UdpClient(new IPEndPoint(IPAddress.Any, Port)) { Client = { ReceiveTimeout = 1000 } };
new Thread(Loop) { IsBackground = true, Name = "TabletBridge discovery" }.Start();
}
private void Loop()
{
var previous = new Dictionary<string, DateTime>();
while (!stopped)
{
try
{
IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
byte[] incoming = socket.Receive(ref remote);
// Oversized packets and non-private senders are dropped before any decoding.
if (incoming.Length > 128 || !BridgeServer.IsPrivateAddress(remote.Address)) continue;
string text = Encoding.UTF8.GetString(incoming);
if (!text.StartsWith("TABLETBRIDGE_DISCOVER_V1\n", StringComparison.Ordinal)) continue;
// Whatever follows the header line, trimmed, is echoed back as the nonce so the requester can
// match the reply.
string nonce = text.Substring("TABLETBRIDGE_DISCOVER_V1\n".Length).Trim();
if (nonce.Length > 64) continue;
DateTime last;
string key = remote.Address.ToString();
// Answers each sender at most once per 500 ms; a second request 200 ms after the first is ignored.
if (previous.TryGetValue(key, out last) && (DateTime.UtcNow - last).TotalMilliseconds < 500) continue;
// Clearing the whole table at 128 entries caps its memory, at the cost of resetting all rate
// limits.
if (previous.Count >= 128) previous.Clear();
previous[key] = DateTime.UtcNow;
byte[] answer = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { protocol = "TabletBridge/1", nonce, pc = describe() }));
// Replies over 4096 bytes are never sent.
if (answer.Length <= 4096) socket.Send(answer, answer.Length, remote);
}
catch (SocketException) { }
catch (ObjectDisposedException) { break; }
catch (Exception) { if (stopped) break; }
}
}
/// <summary>
/// Closing the socket makes a blocked Receive throw, so the loop exits through the disposed or
/// stopped checks.
/// </summary>
public void Dispose() { stopped = true; if (socket != null) socket.Close(); }
}
internal static class NetworkAccess
{
/// <summary>
/// Empty or blank input gives an empty string, meaning no single peer; anything else must parse as
/// a private or link-local IPv4 address or an exception is thrown.
/// </summary>
public static string Peer(string value)
{
if (string.IsNullOrWhiteSpace(value)) return "";
IPAddress ip;
if (!IPAddress.TryParse(value.Trim(), out ip) || !NetworkDiscovery.IsPrivateIPv4(ip, true))
throw new ArgumentException("태블릿의 사설 IPv4 주소 한 개를 입력하세요.");
return ip.ToString();
}
public static string RemoteAddresses(string peer)
{
peer = Peer(peer);
return peer.Length == 0 ? "LocalSubnet" : "LocalSubnet," + peer;
}
public static bool IsReady(NetworkChoice choice, bool tcpAllowed)
{
IPAddress ip;
return choice != null && IPAddress.TryParse(choice.Address, out ip) &&
NetworkDiscovery.IsPrivateIPv4(ip, true) && tcpAllowed;
}
public static bool SameAdapter(string a, string b)
{
Guid left, right;
// Both ids must parse as GUIDs, so plain names never match here.
return Guid.TryParse(a, out left) && Guid.TryParse(b, out right) && left == right;
}
public static bool MatchesInterfaces(object value, string adapter)
{
IEnumerable list = value as IEnumerable;
if (list == null || value is string) return false;
string[] items = list.Cast<object>().Select(Convert.ToString).ToArray();
// True only for a list with exactly one non-blank entry that, when an adapter is given, equals it
// ignoring case; a bare string is rejected even though it is enumerable.
return items.Length == 1 && !string.IsNullOrWhiteSpace(items[0]) &&
(adapter == null || items[0].Equals(adapter, StringComparison.OrdinalIgnoreCase));
}
public static bool MatchesRemote(string actual, string peer)
{
Func<string, string> normalize = s => s.Trim().Replace("/255.255.255.255", "").Replace("/32", "");
string[] left = (actual ?? "").Split(',').Select(normalize).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
string[] right = RemoteAddresses(peer).Split(',').OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
return left.SequenceEqual(right, StringComparer.OrdinalIgnoreCase);
}
public static string ProfileLabel(int category)
{
// Values 0 to 2 get fixed labels; -1 and anything else fall to the last label.
switch (category) { case 1: return "개인"; case 2: return "회사 도메인"; case 0: return "공용"; default: return "프로필 확인 안 됨"; }
}
}
internal sealed class NetworkChoice
{
public string Address;
public string AdapterName;
public string NetworkName;
public string AdapterId;
public bool UsbNetwork;
public bool Hotspot;
public bool HasGateway;
/// <summary>
/// Stays -1 when no profile was found for the adapter.
/// </summary>
public int Category = -1;
public override string ToString()
{
string source = Hotspot ? "PC 핫스팟" : UsbNetwork ? "USB 테더링" :
string.IsNullOrWhiteSpace(NetworkName) ? AdapterName : NetworkName;
return source + " · " + Address;
}
}
internal static class NetworkDiscovery
{
/// <summary>
/// Only adapters that are up and not loopback or tunnel are listed, one choice per private IPv4
/// address, best Priority first and then by name and address.
/// </summary>
public static NetworkChoice[] GetChoices()
{
var profiles = ReadProfiles();
var items = new List<NetworkChoice>();
NetworkInterface[] adapters;
try { adapters = NetworkInterface.GetAllNetworkInterfaces(); }
catch (NetworkInformationException) { return items.ToArray(); }
foreach (NetworkInterface adapter in adapters)
{
try
{
if (adapter.OperationalStatus != OperationalStatus.Up ||
adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
IPInterfaceProperties properties = adapter.GetIPProperties();
bool gateway = properties.GatewayAddresses.Any(g =>
g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)
&& !IPAddress.IsLoopback(g.Address));
NetworkProfile profile = null;
Guid adapterId;
// Adapter ids that are not GUIDs leave the profile null, so the name falls back to the adapter
// name and the category to -1.
if (Guid.TryParse(adapter.Id, out adapterId)) profiles.TryGetValue(adapterId, out profile);
foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
{
if (!IsPrivateIPv4(address.Address, true)) continue;
items.Add(new NetworkChoice
{
Address = address.Address.ToString(),
AdapterName = adapter.Name,
AdapterId = adapter.Id,
UsbNetwork = IsUsbNetwork(adapter.Name + " " + adapter.Description),
Hotspot = IsHotspot(adapter.Description),
NetworkName = profile != null && !string.IsNullOrWhiteSpace(profile.Name)
? profile.Name : adapter.Name,
Category = profile == null ? -1 : profile.Category,
HasGateway = gateway
});
}
}
catch (NetworkInformationException) { }
catch (ObjectDisposedException) { }
}
return items.OrderByDescending(Priority).ThenBy(c => c.AdapterName, StringComparer.OrdinalIgnoreCase)
.ThenBy(c => c.Address, StringComparer.Ordinal).ToArray();
}
internal static bool IsHotspot(string description)
{
string text = (description ?? "").ToLowerInvariant();
return text.Contains("wi-fi direct") || text.Contains("wifi direct") ||
text.Contains("hosted network virtual") || text.Contains("호스트된 네트워크");
}
internal static bool IsUsbNetwork(string description)
{
return new[] { "rndis", "remote ndis", "원격 ndis", "usb ncm", "usb ethernet",
"usb tether", "cdc ncm", "cdc-ncm", "mobile remote" }
.Any(s => (description ?? "").IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
}
internal static bool IsPrivateIPv4(IPAddress address, bool includeLinkLocal)
{
if (address == null || address.AddressFamily != AddressFamily.InterNetwork ||
IPAddress.IsLoopback(address)) return false;
byte[] b = address.GetAddressBytes();
return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
(b[0] == 192 && b[1] == 168) || (includeLinkLocal && b[0] == 169 && b[1] == 254);
}
internal static NetworkChoice ResolveSaved(IEnumerable<NetworkChoice> choices, string adapterId, string address)
{
// Without an adapter id only an exact address match counts.
if (string.IsNullOrWhiteSpace(adapterId))
return string.IsNullOrWhiteSpace(address) ? null : choices.FirstOrDefault(c => c.Address == address);
NetworkChoice[] selected = choices.Where(c => NetworkAccess.SameAdapter(c.AdapterId, adapterId) ||
string.Equals(c.AdapterId, adapterId, StringComparison.OrdinalIgnoreCase)).ToArray();
// Prefers the saved address on a routable address, then any routable address on the same adapter,
// then the saved address even if link-local.
return selected.FirstOrDefault(c => c.Address == address && IsRoutableLocal(c))
?? selected.FirstOrDefault(IsRoutableLocal)
?? selected.FirstOrDefault(c => c.Address == address);
}
private static bool IsRoutableLocal(NetworkChoice choice)
{
IPAddress ip; return IPAddress.TryParse(choice.Address, out ip) && IsPrivateIPv4(ip, false);
}
internal static int Priority(NetworkChoice choice)
{
if (choice == null) return int.MinValue;
IPAddress ip;
bool linkLocal = IPAddress.TryParse(choice.Address, out ip) && ip.AddressFamily == AddressFamily.InterNetwork &&
ip.GetAddressBytes()[0] == 169 && ip.GetAddressBytes()[1] == 254;
string name = choice.AdapterName ?? "";
bool virtualAdapter = new[] { "virtual", "vethernet", "vmware", "hyper-v", "tap", "tun", "vpn", "wsl", "docker", "npcap", "loopback" }
.Any(s => name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
// A non-virtual adapter with a gateway on category 1 scores 1000+100+10 = 1110; a link-local
// hotspot scores -500+10-10000 = -10490.
return (choice.Hotspot ? -500 : choice.HasGateway ? 1000 : 0)
+ (choice.Category == 1 ? 100 : 0) + (virtualAdapter ? 0 : 10) - (linkLocal ? 10000 : 0);
}
/// <summary>
/// Builds a map from adapter GUID to profile name and category; any COM or binding failure returns
/// whatever was collected so far.
/// </summary>
private static Dictionary<Guid, NetworkProfile> ReadProfiles()
{
var map = new Dictionary<Guid, NetworkProfile>();
object manager = null, networks = null;
try
{
Type type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"), false);
if (type == null) return map;
manager = Activator.CreateInstance(type);
networks = Invoke(manager, "GetNetworks", 1);
IEnumerable enumerator = networks as IEnumerable;
if (enumerator == null) return map;
foreach (object network in enumerator)
{
object connections = null;
try
{
string name = Convert.ToString(Invoke(network, "GetName"));
int category = Convert.ToInt32(Invoke(network, "GetCategory"));
// Categories outside 0 to 2 become -1, matching NetworkChoice's unknown value.
if (category < 0 || category > 2) category = -1;
connections = Invoke(network, "GetNetworkConnections");
IEnumerable list = connections as IEnumerable;
if (list == null) continue;
foreach (object value in list)
{
try
{
var connection = (INetworkConnection)value;
Guid adapterId;
connection.GetAdapterId(out adapterId);
if (adapterId == Guid.Empty) continue;
NetworkProfile old;
// An adapter shared by several networks keeps the lowest category and joins differing names with "
// / ".
if (map.TryGetValue(adapterId, out old)) { old.Category = Math.Min(old.Category, category); if (!string.IsNullOrEmpty(name) && old.Name != name) old.Name += " / " + name; }
else map[adapterId] = new NetworkProfile { Name = name, Category = category };
}
finally { Release(value); }
}
}
finally { Release(connections); Release(network); }
}
}
catch (System.Runtime.InteropServices.COMException) { }
catch (TargetInvocationException) { }
catch (InvalidCastException) { }
catch (MissingMethodException) { }
catch (TypeLoadException) { }
catch (NotSupportedException) { }
finally { Release(networks); Release(manager); }
return map;
}
private static object Invoke(object target, string method, params object[] arguments)
{
// Late-bound call by name, so a missing member surfaces as MissingMethodException, which the
// caller catches.
return target.GetType().InvokeMember(method, BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
null, target, arguments);
}
private static void Release(object value)
{
if (value == null || !Marshal.IsComObject(value)) return;
// Releases every reference count at once; non-COM values and already detached objects are ignored.
try { Marshal.FinalReleaseComObject(value); } catch (InvalidComObjectException) { }
}
/// <summary>
/// Declared as a COM interface, so member order defines the slot layout and must not be changed;
/// only GetAdapterId is called.
/// </summary>
[ComImport, Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
private interface INetworkConnection
{
[return: MarshalAs(UnmanagedType.Interface)]
object GetNetwork();
bool IsConnectedToInternet { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
bool IsConnected { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
int GetConnectivity();
void GetConnectionId(out Guid id);
void GetAdapterId(out Guid id);
int GetDomainType();
}
private sealed class NetworkProfile { public string Name; public int Category; }
}
}
