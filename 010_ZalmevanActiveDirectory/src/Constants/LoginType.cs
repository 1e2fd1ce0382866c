namespace Zalmevan.ActiveDirectory.Constants
{
    /// <summary>
    /// Form of the user name given for a domain (AdExecutionParams.userNameMode): DomainName is
    /// "DOMAIN\user", MailAddress is "user@domain".
    /// </summary>
    public enum LoginType
    {
        DomainName = 2,
        MailAddress = 3
    }
}
