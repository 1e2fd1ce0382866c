// Stand-in for the public certificate authorities behind Microsoft's hosts: a certificate authority made at each
// start, whose certificate is written to a file (the start script adds it to the bundle that SSL_CERT_FILE names),
// and a server certificate for each host name that a TLS client asks for (SNI), issued by it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace OnlineServices
{
    public class Authority
    {
        private readonly X509Certificate2 ca;
        private readonly ConcurrentDictionary<string, X509Certificate2> issued = new ConcurrentDictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);

        public Authority()
        {
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // A name of its own at each start: a bundle that holds the authority of another stand-in too (one started
            // with SSL_CERT_FILE naming that one's bundle) would otherwise offer two issuers of one name.
            var request = new CertificateRequest("CN=Online services stand-in authority " + Guid.NewGuid().ToString("N").Substring(0, 8), key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        }

        public string CertificatePem => ca.ExportCertificatePem();

        public X509Certificate2 For(string host)
        {
            return issued.GetOrAdd(host, name =>
            {
                var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(name);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                var serial = RandomNumberGenerator.GetBytes(12);
                using var cert = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serial);
                return cert.CopyWithPrivateKey(key);
            });
        }
    }
}
