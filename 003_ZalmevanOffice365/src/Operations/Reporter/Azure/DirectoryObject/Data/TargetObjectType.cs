/*
 * Directory object kinds are numbered 0 to 8 in order; Unknown 0 is the default.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;

public enum TargetObjectType
{
    Unknown,
    user,
    group,
    orgContact,
    directoryLink,
    directoryRole,
    device,
    servicePrincipal,
    application
}
