/*
 * Windows versions are numbered 0 to 5 in order; unknown 0 is the default.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum OsVersion
    {
        unknown,
        windows7,
        windows8,
        windows9,
        windows10,
        windows11
    }
}
