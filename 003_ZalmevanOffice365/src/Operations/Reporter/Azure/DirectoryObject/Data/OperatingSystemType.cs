/*
 * OS kinds are numbered 0 to 8 in declaration order, with unknown 0 as the default and
 * UnknownFutureValue fixed at int.MaxValue.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum OperatingSystemType
    {
        unknown,
        windows,
        androidForWork,
        iOS,
        macOS,
        Printer,
        linux,
        windowsServer,
        Android,
        UnknownFutureValue=int.MaxValue
    }
}
