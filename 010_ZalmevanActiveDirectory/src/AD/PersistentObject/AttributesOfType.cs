namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    /// <summary>
    /// Member types stored in ADLinks.MemberType; the numbers are the "intValue" entries of
    /// ADObjectTransformer's object type mapping.
    /// </summary>
    public enum AttributesOfType
    {
        Users = 1,
        Groups = 2,
        Computers = 3,
        Contacts = 4
    }
}
