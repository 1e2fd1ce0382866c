/*
 * Source of an event; SharePoint is 0 and so is the default.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum SharePointEventSource
    {
        SharePoint,
        ObjectModel
    }
}
