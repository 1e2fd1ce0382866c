/*
 * Maps ScheduledReportFileInfo with fileId as the identity key and sign, fileName, location,
 * generationTime and isZip as columns. filePath has no column, so the stored path is the fileName
 * and location pair.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.PersistentObjects
{
    public class ScheduledReportFileInfoMap : ClassMapping<ScheduledReportFileInfo>
    {
        public ScheduledReportFileInfoMap()
        {
            Id(x => x.fileId, map => map.Generator(Generators.Identity));
            Property(x => x.sign);
            Property(x => x.fileName);
            Property(x => x.location);
            Property(x => x.generationTime);
            Property(x => x.isZip);
        }
    }
}
