/*
 * Declares an empty public class with no members.
 */
namespace Zalmevan.Office365.SharePoint.Multi_Geo
{
    public class MultiGeoInstanceCollector
    {
       
    }
}
