/*
 * Persistent-browser setting; Never is implicitly 2 and Unknown is int.MaxValue.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum AccessPoliciesPersistentBrowser
    {
        Always = 1,
        Never,
        Unknown = 0x7fffffff
    }
}
