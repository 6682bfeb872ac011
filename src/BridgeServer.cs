/*
 * Serves the tablet viewer over HTTP/1.1 on a loopback port and, when Wi-Fi is on, over TLS on a
 * second port, using its own request parser and response writer. Each accepted socket is served on
 * a pool thread. Handle sends every request through the install, app enrollment, ended-session,
 * static asset and connect paths before the bearer check that guards the status, frame, input and
 * disconnect calls. Session state (token, pair code, device id, rate-limit buckets, client set)
 * lives in fields guarded by the gate lock, and ExpireSession runs under that lock before the
 * token is read. A generation counter bumped by Start and Stop makes older accept loops and
 * connections stop, and only one viewer token exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TabletBridge
{
    /// <summary>
    /// Single-viewer screen server; most mutable fields below are read and written under gate, and
    /// its events are raised after the lock is released.
    /// </summary>
    internal sealed class BridgeServer : IDisposable
    {
        /// <summary>
        /// Every call on this object below is made while holding gate.
        /// </summary>
        private readonly AppEnrollment appEnrollment = new AppEnrollment();
        /// <summary>
        /// Raised after the lock is released, once per successful /api/app-connect start, so the PC
        /// can ask its user to allow or deny.
        /// </summary>
        public event Action<AppConnectionPrompt> AppConnectionRequested;
        /// <summary>
        /// Replaceable source of the APK bytes; GetAndroidPackage still checks the size and ZIP
        /// signature of whatever it returns.
        /// </summary>
        internal Func<byte[]> AndroidPackageReader = ReadAndroidPackage;
        /// <summary>
        /// Three-part assembly version such as 1.4.2; it names the APK file on disk and in the
        /// download header.
        /// </summary>
        private static string AppVersion { get { return typeof(BridgeServer).Assembly.GetName().Version.ToString(3); } }
        /// <summary>
        /// Looks for the versioned APK next to the executable and returns null when it is missing
        /// or outside 4 bytes to 32 MiB, so an oversized file is never read into memory.
        /// </summary>
        private static byte[] ReadAndroidPackage()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TabletBridge-Android-" + AppVersion + ".apk");
            if (!File.Exists(path)) return null;
            long size = new FileInfo(path).Length;
            return size >= 4 && size <= 32L * 1024 * 1024 ? File.ReadAllBytes(path) : null;
        }
        /// <summary>
        /// Caches only a valid package; a null or invalid read is not stored, so later requests
        /// read the disk again until a valid file appears. IOException and
        /// UnauthorizedAccessException from the reader reach the caller.
        /// </summary>
        private byte[] GetAndroidPackage()
        {
            lock (gate)
            {
                if (androidPackage != null) return androidPackage;
                var value = AndroidPackageReader();
                // An APK is a ZIP archive, so data not starting with the bytes P and K is
                // rejected.
                if (value == null || value.Length < 4 || value.Length > 32 * 1024 * 1024 || value[0] != 'P' || value[1] != 'K') return null;
                return androidPackage = value;
            }
        }
        /// <summary>
        /// Builds the link the Android app opens to connect natively; each value is URI-escaped,
        /// and the port is the TLS port actually bound.
        /// </summary>
        private string AppDeepLink()
        {
            return "tabletbridge://connect?address=" + Uri.EscapeDataString(nativeAddress)
                + "&id=" + Uri.EscapeDataString(Remembered.ServerId)
                + "&fingerprint=" + Uri.EscapeDataString(Fingerprint)
                + "&port=" + tlsPort;
        }
        /// <summary>
        /// Lowercase hex SHA-256 with no separators, or an empty string when no package is
        /// available.
        /// </summary>
        private static string PackageHash(byte[] bytes)
        {
            if (bytes == null) return "";
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Answers /api/app-info and the APK download on both ports without a token; returns false
        /// for any other request so Handle keeps routing.
        /// </summary>
        private bool HandleAppInstall(Stream stream, Request request, bool keep, bool tls)
        {
            if (request.Method != "GET" || (request.Path != "/api/app-info" && request.Path != "/android/TabletBridge.apk")) return false;
            // Read failures count as no package, so app-info still answers, with available set to
            // false.
            byte[] package;
            try { package = GetAndroidPackage(); }
            catch (IOException) { package = null; }
            catch (UnauthorizedAccessException) { package = null; }
            // versionCode packs the version as Major*10000 + Minor*100 + Build, so 1.4.2 gives
            // 10402; the native flag and open link are only offered over TLS when Start was given
            // a Wi-Fi address.
            if (request.Path == "/api/app-info")
            { Json(stream, 200, new
            { available = package != null, version = AppVersion, versionCode = typeof(BridgeServer).Assembly.GetName().Version.Major * 10000 + typeof(BridgeServer).Assembly.GetName().Version.Minor * 100 + typeof(BridgeServer).Assembly.GetName().Version.Build, bytes = package == null ? 0 : package.Length, packageName = "com.prilatec.tabletbridge", download = "/android/TabletBridge.apk", sha256 = PackageHash(package), native = tls && nativeAddress.Length > 0, open = tls && nativeAddress.Length > 0 ? AppDeepLink() : "" }, keep); return true; }
            if (package == null) { Json(stream, 404, new { error = "PC의 Android 설치 파일을 찾지 못했습니다. Windows 배포 폴더를 모두 준비하세요." }, keep); return true; }
            // The SHA-256 header lets the client check the download against the value from
            // app-info.
            Write(stream, 200, "application/vnd.android.package-archive", package, keep, new Dictionary<string, string>{ { "Content-Disposition", "attachment; filename=\"TabletBridge-Android-" + AppVersion + ".apk\"" }, { "X-APK-SHA256", PackageHash(package) } }); return true;
        }
        /// <summary>
        /// Handles the three app enrollment endpoints, only over TLS, only by POST and only with a
        /// JSON object body; the prompt event is raised after the lock is released.
        /// </summary>
        private bool HandleAppEnrollment(Stream stream, Request request, string remote, bool keep, bool tls)
        {
            if (request.Path != "/api/app-connect" && request.Path != "/api/app-connect/status" && request.Path != "/api/app-connect/cancel") return false;
            if (!tls) { Json(stream, 403, new { error = "전용 앱 연결은 Wi-Fi 또는 USB 네트워크의 HTTPS 주소를 사용하세요." }, keep); return true; }
            if (request.Method != "POST") { Json(stream, 405, new { error = "올바른 연결 요청을 사용하세요." }, keep); return true; }
            Dictionary<string, object> data;
            try { data = ParseJson(request.Body); } catch (ArgumentException) { Json(stream, 400, new { error = "잘못된 앱 연결 요청입니다." }, keep); return true; }
            AppConnectionPrompt prompt = null; string revoked = null;
            lock (gate)
            {
                ExpireSession();
                if (request.Path == "/api/app-connect")
                {
                    // The key prefix counts app enrollment starts apart from pairing and
                    // saved-device attempts from the same address, which use the bare address as
                    // their key.
                    var key = "app:" + remote; Attempts item;
                    // At most 256 address buckets exist until the next Start clears them; a new
                    // address beyond that gets 429 and no bucket.
                    if (!attempts.TryGetValue(key, out item)) { if (attempts.Count >= 256) { Json(stream, 429, new { error = "잠시 후 다시 연결하세요." }, keep); return true; } item = new Attempts { Since = DateTime.UtcNow }; attempts.Add(key, item); }
                    // Fixed one-minute window: once it has passed the count restarts at zero,
                    // allowing five enrollment starts per address per minute.
                    if (DateTime.UtcNow - item.Since > TimeSpan.FromMinutes(1)) { item.Since = DateTime.UtcNow; item.Count = 0; }
                    if (item.Count >= 5) { Json(stream, 429, new { error = "연결 요청이 많습니다. 1분 후 다시 요청하세요." }, keep); return true; }
                    // A live viewer token blocks any new enrollment request.
                    if (token.Length > 0) { Json(stream, 409, new { error = "다른 화면 연결이 사용 중입니다. 기존 연결을 먼저 종료하세요." }, keep); return true; }
                    try
                    {
                        // ArgumentException and InvalidOperationException from Begin become 400
                        // and 409 below; the attempt is counted only when Begin succeeds.
                        var start = appEnrollment.Begin(Text(data, "id"), Text(data, "name"), remote, Fingerprint, Text(data, "nonce"));
                        item.Count += 1;
                        prompt = appEnrollment.Prompt;
                        Json(stream, 200, start, keep);
                    }
                    catch (ArgumentException) { Json(stream, 400, new { error = "올바른 태블릿 식별자가 필요합니다." }, keep); }
                    catch (InvalidOperationException) { Json(stream, 409, new { error = "PC에서 이전 태블릿 요청의 허용 여부를 확인하세요." }, keep); }
                }
                else if (request.Path == "/api/app-connect/status")
                {
                    // The request id and claim value pick the enrollment; a null status means no
                    // such pending request and is answered with 401.
                    var status = appEnrollment.Poll(Text(data, "request"), Text(data, "claim"));
                    if (status == null) Json(stream, 401, new { error = "앱 연결 요청이 없거나 만료되었습니다." }, keep);
                    else Json(stream, 200, new { state = status.state, token = status.token, secret = status.secret, pc = NativeInfo }, keep);
                }
                else
                {
                    // Cancel returns null for an unknown request, or else the token it had issued;
                    // when that token is the live one, the viewer session is ended as well, after
                    // the lock, so ViewerSessionEnded lets the PC suspend its display.
                    var oldToken = appEnrollment.Cancel(Text(data, "request"), Text(data, "claim"));
                    if (oldToken == null) Json(stream, 401, new { error = "유효하지 않은 취소 요청입니다." }, keep);
                    else
                    {
                        if (oldToken.Length > 0 && FixedEquals(oldToken, token)) revoked = oldToken;
                        Json(stream, 200, new { state = "cancelled" }, keep);
                    }
                }
            }
            if (revoked != null) EndViewerSession(false, revoked);
            // Read into a local so the event can be detached between the check and the call.
            var callback = AppConnectionRequested;
            if (prompt != null && callback != null) callback(prompt);
            return true;
        }
        /// <summary>
        /// True while the server runs and the given request still waits for a PC decision.
        /// </summary>
        public bool IsAppConnectionWaiting(string request) { lock (gate) return running && appEnrollment.IsWaiting(request); }
        /// <summary>
        /// Applies the PC user's choice to the current prompt. Returns false when stopped, when the
        /// id is not the current prompt, or when allowing would replace a live viewer, and in that
        /// last case the request is denied instead.
        /// </summary>
        public bool ResolveAppConnection(string request, bool allow)
        {
            bool enrolled = false;
            bool result;
            Action paired = null;
            lock (gate)
            {
                ExpireSession();
                if (!running) return false;
                var prompt = appEnrollment.Prompt;
                if (prompt == null || prompt.RequestId != request) return false;
                if (allow && token.Length > 0)
                {
                    appEnrollment.Resolve(request, false, null);
                    return false;
                }
                // The delegate runs inside Resolve while gate is held; on allow it remembers the
                // device, starts a new session and rotates the pair code, and the app later
                // collects its grant through status polling.
                result = appEnrollment.Resolve(request, allow, delegate
                {
                    var secret = Remembered.Enroll(prompt.DeviceId, prompt.Name);
                    token = NewToken(); activeDeviceId = prompt.DeviceId; activeClientName = prompt.Name; lastActivity = DateTime.UtcNow; lastFrameSentUtc = DateTime.MinValue;
                    pairCode = NewPairCode(); statusText = prompt.Name + " 연결 허용됨"; enrolled = true;
                    return new AppEnrollmentGrant { Token = token, Secret = secret };
                });
            }
            // These events fire after the lock is released, so handlers may call back into the
            // server.
            if (enrolled) NotifyViewerStarted();
            paired = DeviceRemembered;
            if (enrolled && paired != null) paired();
            return result;
        }
        public event Action DeviceRemembered;

        /// <summary>
        /// Cleartext port, bound to loopback only; also the default for usbPort.
        /// </summary>
        public const int Port = 17890;
        // Secure clients use this port. The cleartext legacy port is intentionally local-only.
        public const int SecurePort = 17891;
        private readonly CaptureEngine capture;
        public readonly RememberedDevices Remembered;
        /// <summary>
        /// wifiListener stays null when only USB is served.
        /// </summary>
        private TcpListener usbListener, wifiListener;
        private X509Certificate2 certificate;
        private byte[] androidPackage;
        private NativeDiscovery discovery;
        /// <summary>
        /// Ports actually bound; the internal constructor can change them, and discovery starts
        /// only when both keep their defaults.
        /// </summary>
        private int usbPort = Port, tlsPort = SecurePort;
        /// <summary>
        /// Address given to Start for the Wi-Fi listener, or empty when none was given.
        /// </summary>
        private string nativeAddress = "";
        private Func<X509Certificate2> loadCertificate = CertificateStore.LoadOrCreate;
        /// <summary>
        /// Lock for the session fields below, the client set and the attempt buckets.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Open connections, capped at 12; Stop closes them all.
        /// </summary>
        private readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        /// <summary>
        /// Per-address rate-limit buckets, cleared only by Start.
        /// </summary>
        private readonly Dictionary<string, Attempts> attempts = new Dictionary<string, Attempts>();
        /// <summary>
        /// Static files keyed by request path, filled once in the constructor and only read
        /// afterwards.
        /// </summary>
        private readonly Dictionary<string, Asset> assets = new Dictionary<string, Asset>();
        /// <summary>
        /// token is the single bearer token of the current viewer, and an empty string means no
        /// viewer; pairCode is the eight-digit one-time code.
        /// </summary>
        private string pairCode = "", token = "", activeClientName = "", activeDeviceId = "", fingerprint = "";
        /// <summary>
        /// Volatile so the accept and serve loops see Stop without taking the lock.
        /// </summary>
        private volatile bool running, allowInput;
        private string statusText = "중지됨";
        /// <summary>
        /// Incremented by every Start and Stop; loops that captured an older value exit.
        /// </summary>
        private int generation;
        /// <summary>
        /// Counts the sessions that have received a frame, incremented on the first delivered frame
        /// of each session.
        /// </summary>
        private long receivingSession;
        /// <summary>
        /// lastActivity drives both the 30-minute and the 15-second expiry; inputWindow marks the
        /// start of the current one-second input window.
        /// </summary>
        private DateTime lastActivity = DateTime.MinValue, inputWindow = DateTime.MinValue, lastFrameSentUtc = DateTime.MinValue;
        private int inputCount;
        /// <summary>
        /// Token of a session ended on purpose, kept so the tablet's next request with it gets 410
        /// instead of 401.
        /// </summary>
        private string endedSessionToken = "";
        /// <summary>
        /// While set, saved-device logins must declare themselves interactive before a new session
        /// is granted.
        /// </summary>
        private bool sessionWasClosed;
        /// <summary>
        /// Set once the 410 for an intentionally ended session has been written to the tablet.
        /// </summary>
        private readonly ManualResetEventSlim sessionEndDelivered = new ManualResetEventSlim(false);
        public event Action<string> Notice;
        internal event Action ViewerSessionStarted;
        internal event Action<bool> ViewerSessionEnded;

        public BridgeServer(CaptureEngine captureEngine) : this(captureEngine, new RememberedDevices()) { }
        /// <summary>
        /// Loads every embedded viewer asset up front; a missing resource throws
        /// FileNotFoundException, so the server cannot be built without its pages.
        /// </summary>
        public BridgeServer(CaptureEngine captureEngine, RememberedDevices remembered)
        {
            Remembered = remembered;
            capture = captureEngine;
            LoadAsset("/", "viewer.html", "text/html; charset=utf-8");
            LoadAsset("/viewer.css", "viewer.css", "text/css; charset=utf-8");
            LoadAsset("/viewer.js", "viewer.js", "text/javascript; charset=utf-8");
            LoadAsset("/favicon.ico", "AppIcon", "image/x-icon");
            LoadAsset("/favicon-32.png", "favicon-32.png", "image/png");
            LoadAsset("/icon-192.png", "icon-192.png", "image/png");
            LoadAsset("/icon-512.png", "icon-512.png", "image/png");
            LoadAsset("/apple-touch-icon.png", "apple-touch-icon.png", "image/png");
            LoadAsset("/icon.svg", "tabletbridge.svg", "image/svg+xml; charset=utf-8");
            LoadAsset("/site.webmanifest", "site.webmanifest", "application/manifest+json; charset=utf-8");
        }
        /// <summary>
        /// Same setup, with other ports and another certificate source.
        /// </summary>
        internal BridgeServer(CaptureEngine captureEngine, RememberedDevices remembered, int usbPort, int tlsPort, Func<X509Certificate2> loadCertificate) : this(captureEngine, remembered) { this.usbPort = usbPort; this.tlsPort = tlsPort; this.loadCertificate = loadCertificate; }
        /// <summary>
        /// Identity sent to native clients and to discovery, which reads it through a delegate; a
        /// new object is built on each read.
        /// </summary>
        public object NativeInfo { get { return new { identity = Remembered.ServerId, name = Environment.MachineName, fingerprint = Fingerprint, address = nativeAddress, port = tlsPort }; } }
        public string PairCode { get { lock (gate) return pairCode; } }
        public string Fingerprint { get { lock (gate) return fingerprint; } }
        public bool AllowInput { get { return allowInput; } set { allowInput = value; } }
        public string StatusText { get { lock (gate) return statusText; } }
        /// <summary>
        /// Getters that look at the token run ExpireSession first, so they never report a session
        /// that has timed out.
        /// </summary>
        public string ActiveClientName { get { lock (gate) { ExpireSession(); return activeClientName; } } }
        public bool Running { get { return running; } }
        public DateTime LastFrameSentUtc { get { lock (gate) { ExpireSession(); return lastFrameSentUtc; } } }
        internal bool HasAuthenticatedViewer { get { lock (gate) { ExpireSession(); return running && token.Length > 0; } } }
        internal long ReceivingSession { get { lock (gate) return receivingSession; } }
        /// <summary>
        /// True only when a frame reached the current viewer within the last 8 seconds; a negative
        /// age, as after a clock change, counts as not receiving.
        /// </summary>
        public bool ViewerReceiving
        { get { lock (gate) { ExpireSession(); var age = DateTime.UtcNow - lastFrameSentUtc; return running && token.Length > 0 && lastFrameSentUtc != DateTime.MinValue && age >= TimeSpan.Zero && age < TimeSpan.FromSeconds(8); } } }
        internal bool SessionWasClosed { get { lock (gate) return sessionWasClosed; } }

        /// <summary>
        /// Always stops the previous run first; the certificate is loaded only for Wi-Fi, since
        /// only that listener uses TLS.
        /// </summary>
        public void Start(bool wifi, string address = null, bool viewerClosed = false)
        {
            Stop();
            var newCertificate = wifi ? loadCertificate() : null;
            var newUsb = new TcpListener(IPAddress.Loopback, usbPort);
            // A given address must be an IP literal, otherwise IPAddress.Parse throws before
            // anything is bound.
            var newWifi = wifi ? new TcpListener(address == null ? IPAddress.Any : IPAddress.Parse(address), tlsPort) : null;
            nativeAddress = address ?? "";
            // Backlog of 12 pending connections; if either bind fails, both listeners are stopped
            // and the new certificate is disposed before the exception is rethrown.
            try { newUsb.Start(12); if (newWifi != null) newWifi.Start(12); }
            catch { newUsb.Stop(); if (newWifi != null) newWifi.Stop(); if (newCertificate != null) newCertificate.Dispose(); throw; }
            int id;
            lock (gate)
            {
                certificate = newCertificate;
                usbListener = newUsb; wifiListener = newWifi;
                fingerprint = certificate == null ? "" : CertificateStore.Sha256Fingerprint(certificate);
                pairCode = NewPairCode(); token = ""; lastFrameSentUtc = DateTime.MinValue;
                ResetSessionControl();
                sessionWasClosed = viewerClosed;
                activeClientName = "";
                appEnrollment.Clear();
                attempts.Clear(); running = true;
                // The new generation is passed to the accept loops so that threads of an earlier
                // run stop.
                id = ++generation;
                statusText = wifi ? "USB · Wi-Fi 연결 대기 중" : "USB 연결 대기 중";
            }
            StartAccept(newUsb, false, id, newCertificate);
            if (newWifi != null)
            {
                StartAccept(newWifi, true, id, newCertificate);
                // Discovery runs only on the default ports; a SocketException from it leaves the
                // server running without discovery.
                if (usbPort == Port && tlsPort == SecurePort)
                { discovery = new NativeDiscovery(delegate { return NativeInfo; }); try { discovery.Start(); } catch (SocketException) { discovery.Dispose(); discovery = null; } }
            }
            Announce(StatusText);
        }

        /// <summary>
        /// Also works when already stopped, since each resource is checked for null. Clearing
        /// running and bumping generation ends the loops, and stopping a listener ends its blocking
        /// AcceptTcpClient with an exception.
        /// </summary>
        public void Stop()
        {
            lock (gate)
            {
                running = false; ++generation; token = ""; lastFrameSentUtc = DateTime.MinValue; pairCode = ""; activeClientName = ""; allowInput = false;
                statusText = "중지됨";
                if (usbListener != null) { usbListener.Stop(); usbListener = null; }
                if (wifiListener != null) { wifiListener.Stop(); wifiListener = null; }
                if (discovery != null) { discovery.Dispose(); discovery = null; }
                activeDeviceId = "";
                appEnrollment.Clear();
                // Closing the sockets ends any blocking read in Serve, whose finally block then
                // removes the client.
                foreach (var client in clients) { try { client.Close(); } catch (SocketException) { } }
                clients.Clear();
                if (certificate != null) { certificate.Dispose(); certificate = null; }
            }
        }

        /// <summary>
        /// Ends the session without marking it as closed on purpose, so a saved device can
        /// reconnect without the interactive flag.
        /// </summary>
        public void DisconnectViewer() { EndViewerSession(false); }

        /// <summary>
        /// One background thread per listener; each socket that passes the checks below is handed
        /// to the thread pool.
        /// </summary>
        private void StartAccept(TcpListener listener, bool tls, int expectedGeneration, X509Certificate2 identity)
        {
            new Thread(delegate()
            {
                while (running && expectedGeneration == generation)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (SocketException) { break; }
                    catch (ObjectDisposedException) { break; }
                    var address = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                    lock (gate)
                    {
                        // Under the lock, refuses sockets after Stop or a restart, beyond 12 open
                        // connections, or from outside loopback and the private IPv4 ranges.
                        if (!running || expectedGeneration != generation || clients.Count >= 12 || !IsPrivateAddress(address)) { client.Close(); continue; }
                        clients.Add(client);
                    }
                    ThreadPool.QueueUserWorkItem(delegate { Serve(client, tls, expectedGeneration, identity); });
                }
            }) { IsBackground = true, Name = tls ? "TabletBridge TLS" : "TabletBridge USB" }.Start();
        }

        /// <summary>
        /// Serves up to 160 requests on one socket with 6-second timeouts, and always removes and
        /// closes the client at the end.
        /// </summary>
        private void Serve(TcpClient client, bool tls, int expectedGeneration, X509Certificate2 identity)
        {
            try
            {
                client.NoDelay = true; client.ReceiveTimeout = client.SendTimeout = 6000;
                using (var tcp = client.GetStream())
                using (SslStream secure = tls ? new SslStream(tcp, false) : null)
                {
                    Stream stream = secure ?? (Stream)tcp;
                    if (secure != null)
                    {
                        secure.ReadTimeout = secure.WriteTimeout = 6000;
                        // TLS 1.2 only, with no client certificate; a handshake not finished
                        // within 6 seconds drops the connection.
                        var handshake = secure.BeginAuthenticateAsServer(identity, false, SslProtocols.Tls12, false, null, null);
                        using (handshake.AsyncWaitHandle) { if (!handshake.AsyncWaitHandle.WaitOne(6000)) { secure.Dispose(); return; } secure.EndAuthenticateAsServer(handshake); }
                    }
                    // The loop also ends as soon as Stop or a restart changes running or
                    // generation.
                    for (int served = 0; running && expectedGeneration == generation && served < 160; served++)
                    {
                        Request request;
                        // A malformed request gets 400 and closes the connection, since the
                        // position in the stream is no longer known.
                        try { request = ReadRequest(stream); } catch (InvalidDataException) { Write(stream, 400, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("잘못된 요청입니다."), false, null); break; }
                        // Null means the client closed cleanly between requests.
                        if (request == null) break;
                        // The 160th request, where served is 159, is always answered with
                        // Connection: close.
                        bool keep = request.KeepAlive && served < 159;
                        string remote = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                        // A failed Host or Origin check gets 403 but keeps the connection when
                        // keep-alive was asked for.
                        if (!ValidHostAndOrigin(request, tls))
                        { Json(stream, 403, new { error = "허용되지 않은 요청 주소입니다." }, keep); continue; }
                        Handle(stream, request, remote, keep, expectedGeneration, tls);
                        if (!keep) break;
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (AuthenticationException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex) { Announce("연결 처리 오류: " + ex.GetType().Name); }
            finally { lock (gate) clients.Remove(client); client.Close(); }
        }

        /// <summary>
        /// Order matters: public install and enrollment endpoints come first, then the 410 for an
        /// intentionally ended token, then assets and the unauthenticated connect endpoints, and
        /// the session endpoints only after the bearer check.
        /// </summary>
        private void Handle(Stream stream, Request request, string remote, bool keep, int expectedGeneration, bool tls)
        {
            if (HandleAppInstall(stream, request, keep, tls) || HandleAppEnrollment(stream, request, remote, keep, tls)) return;
            if (ReplyIfSessionEnded(stream, request, keep)) return;
            Asset asset;
            if (request.Method == "GET" && assets.TryGetValue(request.Path, out asset))
            { Write(stream, 200, asset.Type, asset.Bytes, keep, null); return; }
            // Over cleartext these two paths fall through to the token check and end in 401 or
            // 404.
            if (request.Path == "/api/native-info" && request.Method == "GET")
            { if (tls) { Json(stream, 200, NativeInfo, keep); return; } }
            if (request.Path == "/api/connect-saved" && request.Method == "POST")
            { if (tls) { ConnectSaved(stream, request, remote, keep); return; } }
            if (request.Path == "/api/pair" && request.Method == "POST")
            { Pair(stream, request, remote, keep); return; }
            if (!Authorized(request))
            { Json(stream, 401, new { error = "연결 코드를 입력해 다시 연결하세요." }, keep); return; }
            // Remembering a device needs an authorized session over TLS; over cleartext the
            // request falls through to 404.
            if (request.Path == "/api/remember-device" && request.Method == "POST")
            {
                if (tls)
                {
                    try
                    {
                        var data = ParseJson(request.Body);
                        string id = Text(data, "id");
                        string secret = Remembered.Enroll(id, Text(data, "name"));
                        // Ties the live session to the saved device, so ConnectSaved from the same
                        // id may take it over.
                        lock (gate) activeDeviceId = id;
                        Json(stream, 200, new { secret, pc = NativeInfo }, keep);
                        var paired = DeviceRemembered; if (paired != null) paired();
                    }
                    catch (ArgumentException) { Json(stream, 400, new { error = "올바른 기기 이름과 식별자를 입력하세요." }, keep); }
                    catch (InvalidOperationException) { Json(stream, 409, new { error = "기기를 저장하지 못했습니다. PC의 저장된 기기 목록을 확인하세요." }, keep); }
                    return;
                }
            }
            if (request.Path == "/api/status" && request.Method == "GET")
            { Json(stream, 200, new { running = capture.Running, screen = capture.ScreenInfo, fps = capture.Fps, quality = capture.Quality, allowTouch = allowInput, error = capture.Error }, keep); return; }
            // Long-poll frame endpoint: with after=N and wait=1 it waits up to 260 ms for a frame
            // newer than N, and answers 204 when none arrives.
            if (request.Path == "/api/frame" && request.Method == "GET")
            {
                string session = null; int currentGeneration = 0;
                lock (gate)
                {
                    ExpireSession();
                    string header;
                    // Captures the session token and generation so they can be matched again after
                    // the wait and after the write.
                    if (running && generation == expectedGeneration && token.Length > 0 && request.Headers.TryGetValue("Authorization", out header) && header.StartsWith("Bearer ", StringComparison.Ordinal) && FixedEquals(header.Substring(7), token))
                    { session = token; currentGeneration = generation; }
                }
                if (session == null) { Json(stream, 401, new { error = "연결 코드를 입력해 다시 연결하세요." }, keep); return; }
                long after; bool hasAfter = long.TryParse(request.QueryValue("after"), NumberStyles.Integer, CultureInfo.InvariantCulture, out after); bool wait = hasAfter && request.QueryValue("wait") == "1";
                var frame = capture.Latest;
                // Example: after=41 while the latest frame is 41, so it waits; if frame 42 is
                // published in time it is sent, otherwise 204 follows.
                if (wait && frame != null && frame.Sequence <= after)
                {
                    capture.WaitForFrame(after, 260);
                    // The session may have ended during the wait, so the 410 and token checks are
                    // repeated before anything is sent.
                    if (ReplyIfSessionEnded(stream, request, keep)) return;
                    bool validAfterWait;
                    lock (gate) { ExpireSession(); validAfterWait = running && generation == currentGeneration && token.Length > 0 && FixedEquals(token, session); }
                    if (!validAfterWait) { Json(stream, 401, new { error = "연결 코드를 입력해 다시 연결하세요." }, keep); return; }
                    frame = capture.Latest;
                }
                if (frame == null) { Json(stream, 409, new { error = "화면 캡처를 준비 중입니다." }, keep); return; }
                var headers = new Dictionary<string, string>();
                if (wait) headers.Add("X-Frame-Wait", "1");
                // Also 204 without waiting when the client already has the latest frame, e.g.
                // after=50 with latest 50.
                if (hasAfter && after >= frame.Sequence) { Write(stream, 204, "application/octet-stream", new byte[0], keep, headers); return; }
                headers.Add("X-Frame-Sequence", frame.Sequence.ToString(CultureInfo.InvariantCulture));
                headers.Add("X-Frame-Width", frame.Width.ToString(CultureInfo.InvariantCulture));
                headers.Add("X-Frame-Height", frame.Height.ToString(CultureInfo.InvariantCulture));
                headers.Add("X-Capture-Ms", frame.CaptureMs.ToString("F1", CultureInfo.InvariantCulture));
                // Milliseconds from publish to send, from Stopwatch ticks; a PublishedAt of 0
                // leaves the header out.
                if (frame.PublishedAt != 0) { double age = (Stopwatch.GetTimestamp() - frame.PublishedAt) * 1000.0 / Stopwatch.Frequency; headers.Add("X-Frame-Age-Ms", age.ToString("F1", CultureInfo.InvariantCulture)); }
                Write(stream, 200, "image/jpeg", frame.Bytes, keep, headers);
                // Records delivery only if the same session is still live after the write; the
                // first frame of a session also increments receivingSession.
                lock (gate) { ExpireSession(); if (running && generation == currentGeneration && token.Length > 0 && FixedEquals(token, session)) { if (lastFrameSentUtc == DateTime.MinValue) receivingSession++; lastFrameSentUtc = DateTime.UtcNow; } }
                return;
            }
            // Needs the PC toggle; x and y are fractions of the screen from 0 to 1, kind is click
            // or scroll, and delta may be at most 120 either way.
            if (request.Path == "/api/input" && request.Method == "POST")
            {
                if (!allowInput) { Json(stream, 403, new { error = "PC에서 터치 입력 허용을 켜세요." }, keep); return; }
                try
                {
                    var data = ParseJson(request.Body);
                    string kind = Text(data, "kind"); double x = Number(data,"x",0), y = Number(data,"y",0), delta = Number(data,"delta",0);
                    if ((kind != "click" && kind != "scroll") || double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y) || x < 0 || x > 1 || y < 0 || y > 1 || double.IsNaN(delta) || double.IsInfinity(delta) || Math.Abs(delta) > 120) { Json(stream, 400, new { error = "잘못된 입력입니다." }, keep); return; }
                    lock (gate)
                    {
                        // Fixed one-second window shared by all clients with at most 60 events;
                        // the 61st in a window gets 429.
                        if (DateTime.UtcNow - inputWindow > TimeSpan.FromSeconds(1)) { inputWindow = DateTime.UtcNow; inputCount = 0; }
                        if (++inputCount > 60) { Json(stream, 429, new { error = "터치 입력이 너무 많습니다. 잠시 후 시도하세요." }, keep); return; }
                    }
                    // Runs outside the lock, and an InvalidOperationException from it becomes 409;
                    // the cast truncates delta, so 2.9 becomes 2.
                    capture.Input(kind, x, y, (int)delta);
                    Json(stream, 200, new { ok = true }, keep);
                }
                catch (ArgumentException) { Json(stream, 400, new { error = "잘못된 입력입니다." }, keep); }
                catch (FormatException) { Json(stream, 400, new { error = "잘못된 입력입니다." }, keep); }
                catch (OverflowException) { Json(stream, 400, new { error = "잘못된 입력입니다." }, keep); }
                catch (InvalidCastException) { Json(stream, 400, new { error = "잘못된 입력입니다." }, keep); }
                catch (InvalidOperationException) { Json(stream, 409, new { error = "캡처 화면이 준비되지 않았습니다." }, keep); }
                return;
            }
            // An empty body counts as not intentional; only intentional set to true makes later
            // saved logins need the interactive flag and gives the old token a 410.
            if (request.Path == "/api/disconnect" && request.Method == "POST")
            {
                bool intentional = false;
                if (request.Body.Length > 0)
                {
                    try { var data = ParseJson(request.Body); object value; intentional = data.TryGetValue("intentional", out value) && value is bool && (bool)value; }
                    catch (ArgumentException) { Json(stream, 400, new { error = "올바른 종료 요청을 사용하세요." }, keep); return; }
                }
                EndViewerSession(intentional);
                Json(stream, 200, new { ok = true, ended = true }, keep);
                return;
            }
            Json(stream, 404, new { error = "요청한 항목이 없습니다." }, keep);
        }

        /// <summary>
        /// Code pairing: needs the current eight-character code; the name is trimmed, defaults to
        /// Android and is cut to 60 characters.
        /// </summary>
        private void Pair(Stream stream, Request request, string remote, bool keep)
        {
            Dictionary<string, object> data;
            try { data = ParseJson(request.Body); } catch (ArgumentException) { Json(stream, 400, new { error = "잘못된 연결 요청입니다." }, keep); return; }
            string code = Text(data, "code").Trim();
            string name = Text(data, "name").Trim(); if (name.Length == 0) name = "Android"; if (name.Length > 60) name = name.Substring(0, 60);
            int status; object body; bool startedSession = false;
            lock (gate)
            {
                ExpireSession();
                Attempts item;
                // Shares its per-address bucket with ConnectSaved, since both key by the bare
                // address.
                if (!attempts.TryGetValue(remote, out item)) { if (attempts.Count >= 256) { Json(stream, 429, new { error = "잠시 후 다시 시도하세요." }, keep); return; } item = new Attempts { Since = DateTime.UtcNow }; attempts.Add(remote, item); }
                if (DateTime.UtcNow - item.Since > TimeSpan.FromMinutes(1)) { item.Since = DateTime.UtcNow; item.Count = 0; }
                // Only wrong codes count toward the limit; a busy session gives 409 without using
                // an attempt, and success resets the count.
                if (item.Count >= 5) { status = 429; body = new { error = "시도 횟수가 많습니다. 1분 뒤 다시 시도하세요." }; }
                else if (!running || code.Length != 8 || !FixedEquals(code, pairCode)) { item.Count++; status = 401; body = new { error = "연결 코드가 일치하지 않습니다." }; }
                else if (token.Length != 0) { status = 409; body = new { error = "다른 기기가 연결되어 있습니다. PC에서 연결을 해제하세요." }; }
                else
                {
                    token = NewToken(); activeDeviceId = ""; lastFrameSentUtc = DateTime.MinValue; activeClientName = name; lastActivity = DateTime.UtcNow;
                    // The code is single-use: a successful pairing replaces it at once.
                    pairCode = NewPairCode(); statusText = name + " 연결됨"; item.Count = 0;
                    status = 200; body = new { token, screen = capture.ScreenInfo, fps = capture.Fps }; startedSession = true;
                }
            }
            // The reply is written after the lock is released, and viewer-start events fire only
            // on success.
            Json(stream, status, body, keep);
            if (startedSession) { NotifyViewerStarted(); Announce(name + " 기기가 연결되었습니다."); }
        }

        /// <summary>
        /// Saved-device login over TLS: id and secret must pass Remembered.Authenticate, and a live
        /// session may only be taken over by the same device.
        /// </summary>
        private void ConnectSaved(Stream stream, Request request, string remote, bool keep)
        {
            Dictionary<string, object> data;
            try { data = ParseJson(request.Body); } catch (ArgumentException) { Json(stream, 400, new { error = "잘못된 연결 요청" }, keep); return; }
            string id = Text(data, "id"), secret = Text(data, "secret");
            lock (gate)
            {
                ExpireSession();
                Attempts item;
                if (!attempts.TryGetValue(remote, out item)) { if (attempts.Count >= 256) { Json(stream, 429, new { error = "잠시 후 다시 연결하세요." }, keep); return; } item = new Attempts { Since = DateTime.UtcNow }; attempts.Add(remote, item); }
                if ((DateTime.UtcNow - item.Since).TotalMinutes >= 1) { item.Count = 0; item.Since = DateTime.UtcNow; }
                // Five failed logins per address within the window block further attempts with
                // 429.
                if (item.Count >= 5) { Json(stream, 429, new { error = "연결 시도가 많습니다. 1분 후 다시 연결하세요." }, keep); return; }
                if (!Remembered.Authenticate(id, secret)) { item.Count++; Json(stream, 401, new { error = "PC에서 저장된 연결이 해제되었습니다. 처음 연결을 다시 진행하세요." }, keep); return; }
                // The same device reconnecting takes over its own session with a fresh token;
                // another device gets 409.
                if (!running || (token.Length > 0 && activeDeviceId != id)) { Json(stream, 409, new { error = "다른 기기가 사용 중입니다." }, keep); return; }
                object interactiveObject;
                // After an intentional end, only a request with interactive set to true may start
                // a session; others get 410 so automatic reconnects stop.
                if (SessionWasClosed && (!data.TryGetValue("interactive", out interactiveObject) || !(interactiveObject is bool) || !(bool)interactiveObject))
                { Json(stream, 410, new { ended = true, error = "PC와 태블릿 연결을 종료했습니다. 태블릿에서 PC에 연결을 눌러 다시 시작하세요." }, keep); return; }
                // Unlike Pair, this keeps the current pair code.
                token = NewToken(); activeDeviceId = id; activeClientName = Text(data, "name"); lastActivity = DateTime.UtcNow; lastFrameSentUtc = DateTime.MinValue; item.Count = 0;
                Json(stream, 200, new { token, screen = capture.ScreenInfo, fps = capture.Fps }, keep);
            }
            NotifyViewerStarted();
        }
        /// <summary>
        /// Checks the bearer token against the live session; success refreshes lastActivity, which
        /// holds off expiry, and acknowledges enrollment for the active device.
        /// </summary>
        private bool Authorized(Request request)
        {
            string header;
            if (!request.Headers.TryGetValue("Authorization", out header) || !header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
            lock (gate)
            {
                ExpireSession();
                if (!running || token.Length == 0 || !FixedEquals(header.Substring(7), token)) return false;
                lastActivity = DateTime.UtcNow;
                if (activeDeviceId.Length > 0) appEnrollment.Acknowledge(activeDeviceId);
                return true;
            }
        }
        /// <summary>
        /// Caller must hold gate. Drops the session when app enrollment reports its token as an
        /// expired unclaimed session, or when no authorized request came for 30 minutes.
        /// </summary>
        private void ExpireSession()
        {
            if (token.Length > 0 && appEnrollment.HasExpiredUnclaimedSession(token))
            { token = ""; activeClientName = ""; activeDeviceId = ""; lastFrameSentUtc = DateTime.MinValue; appEnrollment.Clear(); }
            if (token.Length > 0 && DateTime.UtcNow - lastActivity > TimeSpan.FromMinutes(30)) { token = ""; lastFrameSentUtc = DateTime.MinValue; activeClientName = ""; statusText = "연결 대기 중"; }
        }

        /// <summary>
        /// Reads one HTTP/1.1 request within 6 seconds: the header must be 7-bit, free of NUL and
        /// under 16 KiB, and a body is allowed only on POST and up to 4096 bytes.
        /// </summary>
        private static Request ReadRequest(Stream stream)
        {
            var raw = new MemoryStream();
            int matched = 0; DateTime deadline = DateTime.UtcNow.AddSeconds(6);
            byte[] marker = { 13, 10, 13, 10 };
            while (matched < 4)
            {
                if (DateTime.UtcNow > deadline) throw new InvalidDataException();
                int value = stream.ReadByte();
                // End of stream before any byte is a clean close and returns null; in the middle
                // of a request it is an error.
                if (value < 0) { if (raw.Length == 0) return null; throw new InvalidDataException(); }
                if (value == 0 || value > 127 || raw.Length >= 16384) throw new InvalidDataException();
                raw.WriteByte((byte)value);
                // Counts how much of CR LF CR LF has been seen; a CR that breaks the match
                // restarts at 1, so CR CR LF CR LF still ends the header.
                matched = value == marker[matched] ? matched + 1 : (value == 13 ? 1 : 0);
            }
            // The terminator leaves two empty strings at the end of the split, which is why the
            // header loop stops at Length - 2.
            string[] lines = Encoding.ASCII.GetString(raw.ToArray()).Split(new[] {"\r\n"}, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            // Only targets starting with a single slash and at most 2048 characters long are
            // accepted.
            if (first.Length != 3 || first[2] != "HTTP/1.1" || first[1].Length > 2048 || !first[1].StartsWith("/", StringComparison.Ordinal) || first[1].StartsWith("//", StringComparison.Ordinal)) throw new InvalidDataException();
            var request = new Request { Method = first[0], Target = first[1], Headers = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase) };
            for (int i = 1; i < lines.Length - 2; i++) {
                int colon = lines[i].IndexOf(':');
                // Lines starting with whitespace or with no name before the colon are rejected,
                // and so are duplicate names, compared ignoring case.
                if (colon < 1 || char.IsWhiteSpace(lines[i][0])) throw new InvalidDataException();
                string name = lines[i].Substring(0, colon), value = lines[i].Substring(colon + 1).Trim();
                foreach (char c in name) if (!(char.IsLetterOrDigit(c) || c == '-')) throw new InvalidDataException();
                if (request.Headers.ContainsKey(name)) throw new InvalidDataException();
                request.Headers.Add(name, value);
            }
            int contentLength = 0; string lengthText;
            // Chunked bodies and Expect are refused, so the body length comes from Content-Length
            // alone.
            if (request.Headers.ContainsKey("Transfer-Encoding") || request.Headers.ContainsKey("Expect")) throw new InvalidDataException();
            // NumberStyles.None allows digits only, so signs and spaces fail.
            if (request.Headers.TryGetValue("Content-Length", out lengthText) && (!int.TryParse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture, out contentLength) || contentLength > 4096)) throw new InvalidDataException();
            if (request.Method != "POST" && contentLength != 0) throw new InvalidDataException();
            byte[] body = new byte[contentLength]; int total = 0;
            while (total < contentLength) {
                if (DateTime.UtcNow > deadline) throw new InvalidDataException();
                int read = stream.Read(body, total, contentLength - total);
                if (read == 0) throw new InvalidDataException(); total += read;
            }
            request.Body = Encoding.UTF8.GetString(body);
            // Path and query stay undecoded; asset and endpoint lookups compare the raw path.
            int queryIndex = request.Target.IndexOf('?'); request.Path = queryIndex < 0 ? request.Target : request.Target.Substring(0, queryIndex); request.Query = queryIndex < 0 ? "" : request.Target.Substring(queryIndex + 1);
            // Keep-alive is the HTTP/1.1 default unless the client sends Connection: close.
            string connection; request.KeepAlive = !request.Headers.TryGetValue("Connection", out connection) || !connection.Equals("close", StringComparison.OrdinalIgnoreCase);
            return request;
        }

        private sealed class Request {
            public string Method, Target, Path, Query, Body;
            public Dictionary<string,string> Headers;
            public bool KeepAlive;
            /// <summary>
            /// Returns the raw value of the first pair whose key matches exactly, or an empty
            /// string; nothing is percent-decoded.
            /// </summary>
            public string QueryValue(string key) { foreach (string item in Query.Split('&')) { int split = item.IndexOf('='); if (split >= 0 && item.Substring(0, split) == key) return item.Substring(split + 1); } return ""; }
        }

        private bool ValidHostAndOrigin(Request request, bool tls)
        {
            string host; if (!request.Headers.TryGetValue("Host", out host)) return false;
            Uri parsed; string scheme = tls ? "https" : "http";
            if (!Uri.TryCreate(scheme + "://" + host + "/", UriKind.Absolute, out parsed) || parsed.Port != (tls ? tlsPort : usbPort) || parsed.UserInfo.Length != 0 ||
                parsed.AbsolutePath != "/" || parsed.Query.Length != 0 || parsed.Fragment.Length != 0) return false;
            IPAddress address; if (!parsed.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) && (!IPAddress.TryParse(parsed.Host, out address) || !IsPrivateAddress(address))) return false;
            if (!tls && parsed.Host != "127.0.0.1" && !parsed.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return false;
            string origin; if (request.Headers.TryGetValue("Origin", out origin) && !origin.Equals(parsed.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
        /// <summary>
        /// Loopback plus the IPv4 ranges 10/8, 172.16/12, 192.168/16 and link-local 169.254/16;
        /// every other IPv6 address returns false.
        /// </summary>
        public static bool IsPrivateAddress(IPAddress address)
        {
            if (IPAddress.IsLoopback(address)) return true;
            byte[] b = address.GetAddressBytes();
            if (b.Length == 4) return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
            return false;
        }
        /// <summary>
        /// Resource names are TabletBridge plus the file name; a repeated route would throw from
        /// Dictionary.Add.
        /// </summary>
        private void LoadAsset(string route, string resource, string type)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TabletBridge." + resource))
            {
                if (stream == null) throw new FileNotFoundException("브라우저 화면 리소스가 없습니다: " + resource);
                using (var memory = new MemoryStream()) { stream.CopyTo(memory); assets.Add(route, new Asset { Bytes = memory.ToArray(), Type = type }); }
            }
        }
        private sealed class Asset { public byte[] Bytes; public string Type; }

        /// <summary>
        /// The size limit matches the body limit; a parse failure or a JSON value that is not an
        /// object becomes ArgumentException, which callers answer with 400.
        /// </summary>
        private static Dictionary<string, object> ParseJson(string value)
        {
            object result;
            try { result = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 8 }.DeserializeObject(value); }
            catch (InvalidOperationException) { throw new ArgumentException("Invalid JSON"); }
            var dict = result as Dictionary<string, object>;
            if (dict == null) throw new ArgumentException("Invalid JSON object");
            return dict;
        }
        /// <summary>
        /// Missing or non-string values read as an empty string.
        /// </summary>
        private static string Text(Dictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) && value is string ? (string)value : ""; }
        private static double Number(Dictionary<string, object> data, string key, double fallback) { object value; return data.TryGetValue(key, out value) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : fallback; }
        private static void Json(Stream stream, int status, object data, bool keep) { Write(stream, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(data)), keep, null); }
        /// <summary>
        /// Writes the status line, fixed security headers, any extra headers and then the body;
        /// statuses missing from the list below are sent with the phrase Error.
        /// </summary>
        private static void Write(Stream stream, int status, string type, byte[] bytes, bool keep, Dictionary<string,string> extra)
        {
            string reason = status == 200 ? "OK" : status == 204 ? "No Content" : status == 400 ? "Bad Request" : status == 401 ? "Unauthorized" : status == 404 ? "Not Found" : status == 403 ? "Forbidden" : status == 409 ? "Conflict" : status == 410 ? "Gone" : status == 429 ? "Too Many Requests" : "Error";
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\nContent-Type: ").Append(type)
                .Append("\r\nContent-Length: ").Append(bytes.Length).Append("\r\nConnection: ").Append(keep ? "keep-alive" : "close")
                .Append("\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nX-Frame-Options: DENY")
                .Append("\r\nContent-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self'; img-src 'self' blob: data:; connect-src 'self'; font-src 'self'; manifest-src 'self'; base-uri 'none'; form-action 'self'; frame-ancestors 'none'")
                .Append("\r\nPermissions-Policy: camera=(), microphone=(), geolocation=()\r\n");
            // Matches the one-minute windows of the rate limits.
            if (status == 429) head.Append("Retry-After: 60\r\n");
            if (extra != null) foreach (var item in extra) head.Append(item.Key).Append(": ").Append(item.Value).Append("\r\n");
            head.Append("\r\n");
            byte[] h = Encoding.ASCII.GetBytes(head.ToString()); stream.Write(h,0,h.Length);
            if (bytes.Length > 0) stream.Write(bytes,0,bytes.Length);
            stream.Flush();
        }
        /// <summary>
        /// Visits every position up to the longer length and ORs all differences together with the
        /// length difference, so running time does not depend on where the strings first differ;
        /// null never matches.
        /// </summary>
        private static bool FixedEquals(string first, string second)
        {
            if (first == null || second == null) return false;
            int diff = first.Length ^ second.Length;
            for (int i = 0; i < Math.Max(first.Length, second.Length); i++)
                diff |= (i < first.Length ? first[i] : 0) ^ (i < second.Length ? second[i] : 0);
            return diff == 0;
        }
        /// <summary>
        /// 32 random bytes in URL-safe Base64 without padding, which is 43 characters.
        /// </summary>
        private static string NewToken() { var bytes = new byte[32]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes); return Convert.ToBase64String(bytes).Replace('+','-').Replace('/','_').TrimEnd('='); }
        /// <summary>
        /// Eight decimal digits; bytes of 250 and up are skipped so each digit comes from exactly
        /// 25 byte values and none is favored.
        /// </summary>
        private static string NewPairCode()
        {
            var code = new StringBuilder();
            using (var rng = RandomNumberGenerator.Create())
            {
                byte[] one = new byte[1];
                while (code.Length < 8) { rng.GetBytes(one); if (one[0] < 250) code.Append((char)('0' + one[0] % 10)); }
            }
            return code.ToString();
        }
        /// <summary>
        /// Exceptions other than InvalidOperationException from handlers reach the caller.
        /// </summary>
        private void Announce(string message) { var callback = Notice; if (callback != null) { try { callback(message); } catch (InvalidOperationException) { } } }
        public void Dispose() { Stop(); }
        /// <summary>
        /// Caller must hold gate.
        /// </summary>
        private void ResetSessionControl()
        {
            sessionWasClosed = false;
            endedSessionToken = "";
            sessionEndDelivered.Reset();
        }
        /// <summary>
        /// Lets the next saved-device login start without the interactive flag.
        /// </summary>
        internal void AllowNextSession()
        {
            lock (gate) sessionWasClosed = false;
        }
        /// <summary>
        /// Clears any ended-session state and raises ViewerSessionStarted outside the lock, but
        /// only while a session token is live.
        /// </summary>
        private void NotifyViewerStarted()
        {
            Action callback;
            lock (gate)
            {
                if (!running || token.Length == 0) return;
                ResetSessionControl();
            }
            callback = ViewerSessionStarted;
            if (callback != null) callback();
        }
        /// <summary>
        /// With expectedToken it does nothing unless that token is still live, so a stale timeout
        /// cannot end a newer session. An intentional end marks the session closed and keeps its
        /// token for the 410 reply, and the pair code is rotated while running.
        /// </summary>
        internal bool EndViewerSession(bool intentional, string expectedToken = null)
        {
            Action<bool> callback;
            bool hadSession;
            lock (gate)
            {
                if (expectedToken != null && !FixedEquals(expectedToken, token)) return false;
                hadSession = token.Length > 0;
                if (intentional) { sessionWasClosed = true; if (hadSession) endedSessionToken = token; sessionEndDelivered.Reset(); }
                token = ""; activeDeviceId = ""; activeClientName = ""; lastFrameSentUtc = DateTime.MinValue;
                appEnrollment.Clear();
                if (running) pairCode = NewPairCode();
                statusText = intentional ? "PC·태블릿 연결 종료 완료" : "태블릿 연결 대기";
            }
            // ViewerSessionEnded fires, outside the lock, when a session existed or the end was
            // intentional.
            if (hadSession || intentional) { callback = ViewerSessionEnded; if (callback != null) callback(intentional); }
            return true;
        }
        /// <summary>
        /// Blocks up to the given milliseconds until the tablet has been sent its 410.
        /// </summary>
        internal bool WaitForSessionEndDelivery(int milliseconds) { return sessionEndDelivered.Wait(milliseconds); }
        /// <summary>
        /// Ends a session idle for more than 15 seconds as of utcNow; the token is captured first
        /// so EndViewerSession leaves a session started in between alone.
        /// </summary>
        internal bool ExpireAbandonedViewer(DateTime utcNow)
        {
            string expired = null;
            lock (gate) if (running && token.Length > 0 && utcNow - lastActivity > TimeSpan.FromSeconds(15)) expired = token;
            return expired != null && EndViewerSession(false, expired);
        }
        /// <summary>
        /// Answers 410 to requests still carrying the token of an intentionally ended session, then
        /// signals delivery; the token is matched again under the lock because it may have been
        /// cleared in between.
        /// </summary>
        private bool ReplyIfSessionEnded(Stream stream, Request request, bool keep)
        {
            string header;
            bool pending;
            lock (gate) pending = endedSessionToken.Length > 0 && request.Headers.TryGetValue("Authorization", out header) && header.StartsWith("Bearer ", StringComparison.Ordinal) && FixedEquals(header.Substring(7), endedSessionToken);
            if (!pending) return false;
            Json(stream, 410, new { ended = true, error = "PC에서 연결을 종료했습니다. 태블릿에서 PC에 연결을 눌러 다시 시작하세요." }, keep);
            lock (gate) if (request.Headers.TryGetValue("Authorization", out header) && header.Length > 7 && FixedEquals(header.Substring(7), endedSessionToken)) sessionEndDelivered.Set();
            return true;
        }
        /// <summary>
        /// Rate-limit bucket: start of the current window and the attempts counted in it.
        /// </summary>
        private sealed class Attempts { public DateTime Since; public int Count; }
    }
}
