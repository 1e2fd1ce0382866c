using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Zalmevan.ProductCore.Essentials.Certificate.Crypto
{
    /// <summary>
    /// A key container that makes self-signed certificates. Keys are RSA keys held by the context;
    /// a CryptKey names one by its handle, and DestroyKey (called when the CryptKey is disposed)
    /// releases it. Disposing the context releases any key still held.
    /// </summary>
    public class CryptContext : DisposeableObject
    {
        private readonly Dictionary<IntPtr, RSA> keys = new Dictionary<IntPtr, RSA>();
        private long lastHandle;
        private bool isOpen;

        public void Open()
        {
            ThrowIfDisposed();
            isOpen = true;
        }

        public X509Certificate2 CreateSelfSignedCertificate(SelfSignedCertProperties properties)
        {
            ThrowIfDisposed();
            if (!isOpen)
                throw new InvalidOperationException("The context must be opened first.");

            using (var key = GenerateKeyExchangeKey(properties.KeyBitLength))
            {
                var request = new CertificateRequest(properties.Name, keys[key.Handle], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

                using (X509Certificate2 created = request.CreateSelfSigned(properties.ValidFrom, properties.ValidTo))
                {
                    // A certificate whose key may be exported is re-loaded from a PFX marked
                    // exportable; otherwise the certificate is handed out without its private key.
                    if (!properties.IsPrivateKeyExportable)
                        return X509CertificateLoader.LoadCertificate(created.Export(X509ContentType.Cert));
                    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
                }
            }
        }

        private KeyExchangeKey GenerateKeyExchangeKey(int keyBitLength)
        {
            var handle = new IntPtr(++lastHandle);
            keys.Add(handle, RSA.Create(keyBitLength));
            return new KeyExchangeKey(this, handle);
        }

        internal void DestroyKey(CryptKey key)
        {
            if (keys.Remove(key.Handle, out var rsa))
                rsa.Dispose();
        }

        protected override void CleanUp(bool viaDispose)
        {
            if (!viaDispose) return;
            foreach (var rsa in keys.Values)
                rsa.Dispose();
            keys.Clear();
        }
    }
}
