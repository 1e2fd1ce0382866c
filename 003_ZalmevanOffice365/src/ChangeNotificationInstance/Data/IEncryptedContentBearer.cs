namespace Zalmevan.Office365.ChangeNotificationInstance.Data
{
    /// <summary>
    /// T is bound to IDecryptableContent, so every bearer's content exposes data and dataKey.
    /// </summary>
    public interface IEncryptedContentBearer<T>
         where T : IDecryptableContent
   {
        /// <summary>
        /// Gets or sets encryptedContent.
        /// </summary>
        T encryptedContent { get; set; }
    }
}
