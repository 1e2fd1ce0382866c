/*
 * Contract for encrypted notification content: the payload, its key and its signature as strings,
 * plus the certificate used, given by both id and thumbprint.
 */
namespace Zalmevan.Office365.ChangeNotificationInstance.Data
{
    public interface IDecryptableContent
    {
        public string data { get; set; }
        public string dataKey { get; set; }
        public string dataSignature { get; set; }
        public string encryptionCertificateId { get; set; }
        public string encryptionCertificateThumbprint { get; set; }
    }
}
