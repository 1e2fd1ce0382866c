/*
 * Phone MFA slots; Mobile is 0, so unset values read as Mobile.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum MFAPhoneMethods
    {
        Mobile,
        AlternateMobile,
        Office
    }
}
