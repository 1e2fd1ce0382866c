/*
 * Stores report details in the database as an entity with an integer Id, and reads or deletes them
 * by that Id.
 */
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration;

public class ExtendedReportDetails : ReportDetails
{
    public virtual int Id { get; set; }
    /// <summary>
    /// Copies the given details into this type through a JSON round trip, inserts the copy, then
    /// returns the latest sequence value of Id as the new row's id.
    /// </summary>
    public virtual ApiResponse AddReportDetails(ReportDetails reportDetails)
    {
        string serializeContent = JsonConvert.SerializeObject(reportDetails);
        ExtendedReportDetails extendedReportDetails = JsonConvert.DeserializeObject<ExtendedReportDetails>(serializeContent);
        DBService.Insert(extendedReportDetails);
        int id = PersistentManager.NHibernatePersistentManager.GetLatestSequenceValue(typeof(ExtendedReportDetails), "Id");
        return ApiResponse.Success("OK", id);
    }
    public virtual ApiResponse GetReportDetails(int Id)
    {
        NHibernate.Criterion.ICriterion Idfilter = NHibernate.Criterion.Restrictions.Eq("Id", Id);
        ExtendedReportDetails extendedReportDetails = DBService.FetchDatabaseFirstItem<ExtendedReportDetails>(Idfilter);
        return ApiResponse.Success("OK", extendedReportDetails);
    }

    /// <summary>
    /// Returns success no matter how many rows were deleted, including zero.
    /// </summary>
    public virtual ApiResponse DeleteReportDetails(int Id)
    {
        NHibernate.Criterion.ICriterion Idfilter = NHibernate.Criterion.Restrictions.Eq("Id", Id);
        int reportDetailCount = DBService.DeleteDatabaseItems<ExtendedReportDetails>(Idfilter);
        return ApiResponse.Success("OK");
    }

}
