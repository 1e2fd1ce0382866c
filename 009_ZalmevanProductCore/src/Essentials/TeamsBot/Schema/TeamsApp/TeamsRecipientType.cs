namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp
{
    /// <summary>
    /// Whom a Teams message goes to: a user (one-to-one chat), a team channel or a group chat.
    /// Person/SpecificUser and Channel/Group are the names the Office 365 part uses for the same
    /// recipients.
    /// </summary>
    public enum TeamsRecipientType
    {
        None = 0,
        User = 1,
        TeamsChannel = 2,
        Chat = 3,
        Person = User,
        SpecificUser = User,
        Channel = TeamsChannel,
        Group = TeamsChannel,
    }
}
