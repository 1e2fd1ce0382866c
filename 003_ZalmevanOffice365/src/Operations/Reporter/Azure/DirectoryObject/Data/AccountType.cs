namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    /// <summary>
    /// None is 0, so an unset value is distinguishable from every account type.
    /// </summary>
    public enum AccountType
    {
        None,
        //Microsoft 365 Enterprise, EDU, Business or single tenant applications
        //Azure AD account only
        AzureADMyOrg,
        //Account for any organization
        //Azure AD accounts only
        AzureADMultipleOrgs,
        //Account for any organization or personal Microsoft account
        AzureADandPersonalMicrosoftAccount,
        //XBox live, Microsoft personalized services
        //Personal Microsoft account only
        PersonalMicrosoftAccount
    }
}
