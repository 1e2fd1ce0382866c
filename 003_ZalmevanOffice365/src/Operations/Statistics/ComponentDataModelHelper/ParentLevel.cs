/*
 * Parent level kinds; Unknown 0 is the default, then Date and Type.
 */
namespace Zalmevan.Office365.Operations.Statistics.ComponentDataModelHelper
{
    public enum ParentLevel
    {
        Unknown,
        Date,
        Type
    }
}
