/*
 * Implicitly numbered from Invalid = 0 to Computer = 16, so inserting a member renumbers every
 * member after it; Mgmt.ManagementEnums.RecipientType is a different enum.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum RecipientType
    {
        Invalid,
        User,
        UserMailbox,
        MailUser,
        Contact,
        MailContact,
        Group,
        MailUniversalDistributionGroup,
        MailUniversalSecurityGroup,
        MailNonUniversalGroup,
        DynamicDistributionGroup,
        PublicFolder,
        PublicDatabase,
        SystemAttendantMailbox,
        SystemMailbox,
        MicrosoftExchange,
        Computer
    }
}
