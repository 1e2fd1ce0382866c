/*
 * Holds the five string fields of a notification's encryptedContent object and exposes them
 * through IDecryptableContent.
 */
namespace Zalmevan.Office365.ChangeNotificationInstance.Data
{
    public class ChangeNotificationEncryptedContent : IDecryptableContent
    {
        public string data { get; set; }

        public string dataKey { get; set; }

        public string dataSignature { get; set; }

        public string encryptionCertificateId { get; set; }

        public string encryptionCertificateThumbprint { get; set; }
    }
}
