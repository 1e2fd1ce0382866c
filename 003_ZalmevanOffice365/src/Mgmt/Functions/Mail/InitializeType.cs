namespace Zalmevan.Office365.Mgmt.Functions.Mail
{
    /// <summary>
    /// What the id given to MailManagement's Initialize stands for: an authorizer profile or a mail type.
    /// </summary>
    public enum InitializeType
    {
        UserProfile,
        MailType
    }
}
