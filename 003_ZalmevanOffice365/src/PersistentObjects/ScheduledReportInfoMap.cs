/*
 * Maps every ScheduledReportInfo property, with id as the identity key filled in by the database
 * on insert. No Length is set on any string, so NHibernate's default string length of 255 applies
 * to mailBody, reportIds and the rest, unlike the 4001 given to long text in ReportsFilterMap.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.PersistentObjects
{
    public class ScheduledReportInfoMap : ClassMapping<ScheduledReportInfo>
    {
        public ScheduledReportInfoMap()
        {
            Id(x => x.id, map => map.Generator(Generators.Identity));
            Property(x => x.name);
            Property(x => x.createdDate);
            Property(x => x.description);
            Property(x => x.reportIds);
            Property(x => x.scheduleType);
            Property(x => x.time);
            Property(x => x.days);
            Property(x => x.date);
            Property(x => x.months);
            Property(x => x.exportFormat);
            Property(x => x.zipOutput);
            Property(x => x.mailTo);
            Property(x => x.mailSubject);
            Property(x => x.mailBody);
            Property(x => x.mailReportAs);
            Property(x => x.exportLocation);
            Property(x => x.filter);
            Property(x => x.addedBy);
        }
    }
}
