/*
 * Maps FilterDetailsVersion for NHibernate in code: versionId is a key the database generates, and
 * each listed property gets its own column.
 */
using System.Linq.Expressions;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public class FilterDetailsVersionMap : ClassMapping<FilterDetailsVersion>
    {
        public FilterDetailsVersionMap()
        {
            // With the Identity generator the database fills versionId on insert, so the value is
            // only known after the row is saved.
            Id(x => x.versionId, map => map.Generator(Generators.Identity));
            Property(x => x.alertPolicyId);
            Property(x => x.alertSettingsType);
            Property(x => x.compareTo);
            Property(x => x.filterId);
            Property(x => x.reportId);
            // Length 4001 is set here and on the three later properties; the others keep
            // NHibernate's default column settings.
            Property(x => x.flattenedDynamicScopeString, mapping => { mapping.Length(4001); });
            Property(x => x.searchStr);
            Property(x => x.easyFilterForServer, mapping => { mapping.Length(4001); });
            Property(x => x.unSavedFilterRules, mapping => { mapping.Length(4001); });
            Property(x => x.groupByAttributes, mapping => { mapping.Length(4001); });
        }
    }
}
