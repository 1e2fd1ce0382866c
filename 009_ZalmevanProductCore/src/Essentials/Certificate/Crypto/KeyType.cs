namespace Zalmevan.ProductCore.Essentials.Certificate.Crypto
{
    ///
    /// Certificate API constants - Enum that holds the certificate property type.
    ///
    public enum KeyType
    {
        ///
        /// For the Key Exchange Certificate.
        ///
        Exchange = 0x00000001,

        ///
        /// For the Signature Certificate.
        ///
        Signature = 0x00000002,
    }


}
