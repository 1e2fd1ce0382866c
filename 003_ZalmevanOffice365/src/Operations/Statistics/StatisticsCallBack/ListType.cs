namespace Zalmevan.Office365.Operations.Statistics.StatisticsCallBack
{
    /// <summary>
    /// typeId of the SpoListStats rows: lists and document libraries follow SpoList.baseType
    /// (GenericList 0, DocumentLibrary 1); SiteUser counts the users of a site.
    /// </summary>
    public enum ListType
    {
        SiteList = 0,
        DocumentLibrary = 1,
        SiteUser = 2
    }
}
