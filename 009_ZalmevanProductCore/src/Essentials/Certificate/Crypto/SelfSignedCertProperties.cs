using System;
using System.Security.Cryptography.X509Certificates;

namespace Zalmevan.ProductCore.Essentials.Certificate.Crypto
{
    /// <summary>
    /// What CryptContext.CreateSelfSignedCertificate makes: subject, validity and key.
    /// </summary>
    public class SelfSignedCertProperties
    {
        public X500DistinguishedName Name { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public int KeyBitLength { get; set; }
        public bool IsPrivateKeyExportable { get; set; }
    }
}
