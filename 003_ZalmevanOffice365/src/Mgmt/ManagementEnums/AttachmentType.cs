/*
 * File = 0, Inline = 1, Reference = 2; these are not bit flags like the analytics AttachmentType.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum AttachmentType
    {
        File = 0,
        Inline,
        Reference
    }
}
