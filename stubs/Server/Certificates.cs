// Stands in for the MelsaTix dispatch web service: its self-signed HTTPS certificate for localhost, and trusting it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelsaTixServer
{
    public static class Certificates
    {
        public const string Subject = "CN=localhost, O=MelsaTix dispatch stand-in";

        /// <summary>The PEM file written beside the PFX: same path, extension .crt.</summary>
        public static string CrtPath(string pfxPath) => Path.ChangeExtension(Path.GetFullPath(pfxPath), ".crt");

        /// <summary>Loads the PFX at pfxPath, or makes a new one (and its .crt) when it is missing or expired.</summary>
        public static X509Certificate2 LoadOrCreate(string pfxPath)
        {
            pfxPath = Path.GetFullPath(pfxPath);
            if (File.Exists(pfxPath))
            {
                var existing = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
                if (existing.NotAfter > DateTime.Now.AddDays(1))
                {
                    if (!File.Exists(CrtPath(pfxPath)))
                    {
                        WriteAtomically(CrtPath(pfxPath), System.Text.Encoding.ASCII.GetBytes(existing.ExportCertificatePem() + "\n"));
                    }
                    return existing;
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(pfxPath));
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest(Subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName("localhost");
                san.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(san.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(2)))
                {
                    WriteAtomically(pfxPath, cert.Export(X509ContentType.Pfx));
                    WriteAtomically(CrtPath(pfxPath), System.Text.Encoding.ASCII.GetBytes(cert.ExportCertificatePem() + "\n"));
                }
            }
            return X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
        }

        /// <summary>
        /// Adds the certificate in crtPath (PEM) to the CurrentUser Root store, so that an HttpClient in this or any later
        /// process of the same user trusts it (verified on Linux: .NET keeps that store under ~/.dotnet/corefx and its
        /// chain builder uses it). Expired certificates of this stand-in are taken out of the store (others stay: another
        /// stand-in may be running with its own). Returns false if the store could not be written.
        /// </summary>
        public static bool TrustCertificate(string crtPath)
        {
            try
            {
                using (var cert = X509Certificate2.CreateFromPem(File.ReadAllText(crtPath)))
                using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    foreach (var old in store.Certificates.Cast<X509Certificate2>().ToList())
                    {
                        if (old.Subject == cert.Subject && old.NotAfter < DateTime.Now)
                        {
                            store.Remove(old);
                        }
                    }
                    if (!store.Certificates.Cast<X509Certificate2>().Any(c => c.Thumbprint == cert.Thumbprint))
                    {
                        store.Add(cert);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine($"MelsaTix server stand-in: could not trust {crtPath}: {e.Message}. Set SSL_CERT_FILE={crtPath} for the client instead.");
                return false;
            }
        }

        private static void WriteAtomically(string path, byte[] data)
        {
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, data);
            File.Move(temp, path, true);
        }
    }
}
