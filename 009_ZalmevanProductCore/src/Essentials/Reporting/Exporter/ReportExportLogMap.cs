/*
 * Maps ReportExportLog to a table with NHibernate. The table name is "productcore_" plus the class
 * name converted by StringUtil. The three identifying ids form a composite key. TimeTaken and
 * LogType are not mapped because they are computed.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
namespace Zalmevan.ProductCore.Essentials.Reporting.Exporter
{
    public class ReportExportLogMap : ClassMapping<ReportExportLog>
    {
        string tableName;
        public ReportExportLogMap()
        {
            tableName = "productcore_" + StringUtil.CamelCaseToUnderscroreCase(nameof(ReportExportLog));
            Table(tableName);
            // NHibernate matches composite keys through the entity's Equals and GetHashCode, which
            // compare these same three ids.
            ComposedId(map =>
            {
                map.Property(x => x.TaskExecutionId);
                map.Property(x => x.ParentExecutionLogId);
                map.Property(x => x.ExecutionLogId);
            });

            Property(x => x.IsInternal);
            Property(x => x.StartTime);
            Property(x => x.EndTime);

            Property(x => x.Status);
            // Long status messages and export paths get a length of 4001. The other string columns
            // keep the default length.
            Property(x => x.StatusMessage, mapping => mapping.Length(4001));
            Property(x => x.ReportId);
            Property(x => x.ReportName);
            Property(x => x.ExportedPath, mapping => mapping.Length(4001));
            Property(x => x.FileName);
            Property(x => x.FileExtension);
            Property(x => x.ExportedDataCount);

        }    
    }
}
