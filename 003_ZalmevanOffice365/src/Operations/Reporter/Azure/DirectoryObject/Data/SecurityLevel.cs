namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    /// <summary>
    /// How strong a user's second-factor setup is (UserMfaRegistrationDetail.securityLevel);
    /// strong is 0, the level a user keeps when no weaker rating applies.
    /// </summary>
    public enum SecurityLevel
    {
        strong,
        moderate,
        weak,
        unsafe_
    }
}
