using Zalmevan.Office365.Exchange.Data;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /// <summary>
    /// Signature bits (OR-ed into MailboxMessageConfiguration.DefinedSignatures) under the names
    /// MailboxMessageConfiguration uses: Global is any signature, Outlook the general one, Mobile the
    /// mobile one; each member is the EmailSignatureConfiguration bit of that name.
    /// </summary>
    public enum EmailSignature
    {
        Global = EmailSignatureConfiguration.Any,
        Outlook = EmailSignatureConfiguration.GeneralSignature,
        Mobile = EmailSignatureConfiguration.MobileSignature
    }
}
