/*
 * Keeps the self-signed certificate the TLS listener presents. It is created once per Windows user
 * with CertificateRequest and saved as a PKCS#12 file, encrypted with DPAPI for that user like the
 * remembered devices beside it, so the fingerprint that tablets pin stays the same from run to
 * run. A missing, unreadable or expired file is replaced by a new certificate.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TabletBridge
{
    internal static class CertificateStore
    {
        /// <summary>
        /// Extra input passed to both Protect and Unprotect, kept apart from the devices file's.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BRASATIA TabletBridge server certificate v1");

        static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TabletBridge", "server-certificate.dat"); } }

        /// <summary>
        /// Returns a certificate with its private key; the caller owns and disposes it.
        /// </summary>
        public static X509Certificate2 LoadOrCreate()
        {
            string file = FilePath;
            if (File.Exists(file))
            {
                try
                {
                    byte[] pfx = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser);
                    var loaded = Open(pfx);
                    if (loaded.HasPrivateKey && loaded.NotAfter > DateTime.Now.AddDays(1)) return loaded;
                    loaded.Dispose();
                }
                catch (CryptographicException) { }
                catch (IOException) { }
            }
            byte[] created;
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=TabletBridge " + Environment.MachineName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                // Server authentication only.
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                // Tablets pin the fingerprint rather than trusting a chain, so a long life only
                // spares them a new pairing.
                using (var self = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10)))
                    created = self.Export(X509ContentType.Pfx);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, ProtectedData.Protect(created, Entropy, DataProtectionScope.CurrentUser));
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            return Open(created);
        }

        /// <summary>
        /// SslStream needs the key in a key container, which an in-memory key from CreateSelfSigned
        /// is not; without PersistKeySet the container is removed again when the certificate is
        /// disposed.
        /// </summary>
        static X509Certificate2 Open(byte[] pfx) { return new X509Certificate2(pfx, (string)null, X509KeyStorageFlags.UserKeySet); }

        /// <summary>
        /// SHA-256 of the DER certificate as 64 upper-case hex digits without separators.
        /// </summary>
        public static string Sha256Fingerprint(X509Certificate2 certificate)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(certificate.RawData)).Replace("-", "");
        }
    }
}
