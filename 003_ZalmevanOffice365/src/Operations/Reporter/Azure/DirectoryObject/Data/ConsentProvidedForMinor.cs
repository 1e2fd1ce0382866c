/*
 * Minor consent state: None 0 is the default, then Granted, Denied and NotRequired.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum ConsentProvidedForMinor
    {
        None,
        Granted,
        Denied,
        NotRequired
    }
}
