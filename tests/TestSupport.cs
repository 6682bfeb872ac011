/*
 * What the tests share: one collection, so they run one after another (they use the process
 * environment, Environment.ExitCode and loopback ports); a temp folder per run that stands in for
 * the user's profile (Mono takes LocalApplicationData from XDG_DATA_HOME and keeps its DPAPI keys
 * under XDG_CONFIG_HOME); the repo root; the test certificate; free loopback ports; a minimal
 * HTTP/1.1 client over a raw socket, so Host and Origin are exactly what a test writes; and a small
 * HTTPS file server for the update downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace TabletBridge.Tests
{
    /// <summary>
    /// Provides the setup that every test class shares through one xUnit collection. The static
    /// constructor points the XDG data and config folders at a per-run Root, finds the repo,
    /// records the test certificate's hash and installs a process-wide certificate check. The
    /// fixture instance creates Root and deletes it when the collection ends. Reply and Client
    /// speak HTTP/1.1 by hand: they write exact bytes, read a head, then read a body of
    /// Content-Length bytes. FileServer accepts TLS connections on its own thread, answers each
    /// with one stored body or a 404, and then closes.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class Sandbox : ICollectionFixture<Sandbox>, IDisposable
    {
        /// <summary>
        /// Each test class's [Collection] attribute names this constant to join the shared
        /// collection.
        /// </summary>
        public const string Name = "TabletBridge";
        /// <summary>
        /// The GUID suffix keeps each run's folder apart from earlier or parallel runs.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "tabletbridge-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Repo;
        static readonly string CertificateHash;

        static Sandbox()
        {
            // These run before the first use of any Sandbox member, which is ahead of any test
            // that reaches the app's storage.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "TabletBridge.csproj"))) dir = dir.Parent;
            Repo = dir?.FullName ?? throw new InvalidOperationException("repo root not found");
            // Only the hash is kept; the certificate object is disposed at once.
            using (var cert = Certificate()) CertificateHash = cert.GetCertHashString();
            // HttpWebRequest (UpdateTransfer) trusts the test certificate and nothing else new.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => e == SslPolicyErrors.None || IsTestCertificate(c);
        }

        /// <summary>
        /// xUnit creates one instance for the whole collection, so Root is created once.
        /// </summary>
        public Sandbox() { Directory.CreateDirectory(Root); }

        public void Dispose()
        {
            // A failed delete leaves the files in the temp folder instead of failing the run.
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public static string NewFolder()
        {
            // Each call creates a new GUID-named folder under Root, so tests never share files.
            string path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Each call loads a new object from data/tls.pfx beside the test binaries, and the caller
        /// disposes it.
        /// </summary>
        public static X509Certificate2 Certificate() =>
            new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "tls.pfx"), "test");

        /// <summary>
        /// Matches on the thumbprint recorded at startup; null gives false.
        /// </summary>
        public static bool IsTestCertificate(X509Certificate cert) => cert != null && cert.GetCertHashString() == CertificateHash;

        /// <summary>
        /// Port 0 makes the system pick a port. The listener is stopped before returning, so the
        /// port is only likely to be free when the caller binds it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>43 URL-safe characters, the form of the app's nonces, claims and secrets.</summary>
        public static string RandomText()
        {
            // 32 bytes encode to 44 base64 characters, the last being one '=' of padding. Trimming
            // it leaves 43, and '+' and '/' become '-' and '_'.
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Upper-case hex, the form the app compares hashes and fingerprints in.</summary>
        public static string Sha256(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
    }

    sealed class Reply
    {
        public int Status;
        /// <summary>
        /// Header lookup ignores case, and when a header repeats, Raw keeps its last value.
        /// </summary>
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public string Text => Encoding.UTF8.GetString(Body);
        /// <summary>
        /// Parses Text again on every access. The indexer below converts one field to a string.
        /// </summary>
        public Dictionary<string, object> Json => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Text);
        public string this[string key] => Convert.ToString(Json[key]);
    }

    /// <summary>One keep-alive connection to a BridgeServer port, plain or TLS.</summary>
    sealed class Client : IDisposable
    {
        readonly TcpClient tcp = new TcpClient();
        readonly Stream stream;
        public readonly string Host;

        public Client(int port, bool tls = false)
        {
            tcp.Connect(IPAddress.Loopback, port);
            // The 10-second timeouts turn a server that never answers into a failed test rather
            // than a hang.
            tcp.ReceiveTimeout = tcp.SendTimeout = 10000;
            Host = "127.0.0.1:" + port;
            stream = tcp.GetStream();
            if (!tls) return;
            // The only certificate accepted is the test one, whatever its chain or name.
            var secure = new SslStream(stream, false, (s, c, ch, e) => Sandbox.IsTestCertificate(c));
            // TLS 1.2 only, with no client certificate and no revocation check.
            secure.AuthenticateAsClient("127.0.0.1", null, SslProtocols.Tls12, false);
            stream = secure;
        }

        public Reply Send(string method, string path, string body = null, string token = null, string origin = null, string host = null)
        {
            var text = new StringBuilder(method + " " + path + " HTTP/1.1\r\n");
            // null uses the connection's own Host value, while "" leaves the header out.
            if (host != "") text.Append("Host: " + (host ?? Host) + "\r\n");
            if (origin != null) text.Append("Origin: " + origin + "\r\n");
            if (token != null) text.Append("Authorization: Bearer " + token + "\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            // Content-Type and Content-Length are written only when a body is given, so a bodiless
            // Send carries neither.
            if (body != null) text.Append("Content-Type: application/json\r\nContent-Length: " + bytes.Length + "\r\n");
            text.Append("\r\n");
            // The head is ASCII and the body is UTF-8, so Content-Length counts the body's UTF-8
            // bytes.
            byte[] head = Encoding.ASCII.GetBytes(text.ToString());
            var all = new byte[head.Length + bytes.Length];
            head.CopyTo(all, 0); bytes.CopyTo(all, head.Length);
            return Raw(all);
        }

        public Reply Json(string path, object body, string token = null) =>
            Send("POST", path, new JavaScriptSerializer().Serialize(body), token);

        public Reply Raw(byte[] request)
        {
            stream.Write(request, 0, request.Length);
            stream.Flush();
            string[] lines = ReadHead(stream);
            // The status is the second space-separated token of the status line.
            var reply = new Reply { Status = int.Parse(lines[0].Split(' ')[1]) };
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                reply.Headers[lines[i].Substring(0, colon)] = lines[i].Substring(colon + 1).Trim();
            }
            // Every reply must carry Content-Length. Reading exactly that many bytes leaves the
            // keep-alive connection positioned at the start of the next reply.
            reply.Body = new byte[int.Parse(reply.Headers["Content-Length"])];
            // Read may return fewer bytes than asked, so the loop continues; a 0 means the peer
            // closed early.
            for (int total = 0, read; total < reply.Body.Length; total += read)
                if ((read = stream.Read(reply.Body, total, reply.Body.Length - total)) == 0) throw new IOException("short body");
            return reply;
        }

        /// <summary>The lines of a message head, read up to its blank line.</summary>
        public static string[] ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            // Reads one byte at a time so nothing past the blank line is consumed, and Raw then
            // reads the body from the same stream.
            while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
            {
                int b = stream.ReadByte();
                if (b < 0) throw new IOException("connection closed before the end of the head");
                head.Append((char)b);
            }
            // RemoveEmptyEntries drops the empty pieces left by the final blank line.
            return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose() { stream.Dispose(); tcp.Close(); }
    }

    /// <summary>Serves fixed bodies by path over HTTPS on loopback with the test certificate.</summary>
    sealed class FileServer : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly X509Certificate2 certificate = Sandbox.Certificate();
        public readonly int Port;

        public FileServer()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // A background thread does not keep the test process alive after the run.
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public Uri Add(string path, byte[] body)
        {
            // The lock is needed because connection handlers read the dictionary on thread-pool
            // threads.
            lock (files) files[path] = body;
            return new Uri("https://127.0.0.1:" + Port + path);
        }

        void Loop()
        {
            while (true)
            {
                TcpClient client;
                // Dispose stops the listener, which makes the pending accept throw and ends the
                // loop.
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        using (client)
                        using (var ssl = new SslStream(client.GetStream(), false))
                        {
                            client.ReceiveTimeout = client.SendTimeout = 10000;
                            ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                            // Only the path from the request line is used; the rest of the head is
                            // read and ignored.
                            string path = Client.ReadHead(ssl)[0].Split(' ')[1];
                            byte[] body; bool found;
                            lock (files) found = files.TryGetValue(path, out body);
                            // A path that was never added gets an empty body with the 404.
                            body = body ?? new byte[0];
                            // Connection: close tells the client that each connection carries
                            // exactly one request.
                            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + (found ? "200 OK" : "404 Not Found") + "\r\nContent-Type: application/octet-stream\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                            ssl.Write(head, 0, head.Length);
                            ssl.Write(body, 0, body.Length);
                        }
                    }
                    catch (Exception) { }
                });
            }
        }

        /// <summary>
        /// Stopping the listener also ends Loop; connections already being handled finish on their
        /// own.
        /// </summary>
        public void Dispose() { listener.Stop(); certificate.Dispose(); }
    }
}
