/*
 * Defines an entity keyed by a model name that holds a list of report ids, a rule string and a
 * parent model name, plus its NHibernate by-code mapping, which stores the id list as JSON.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public class IntermediateViewTracker
    {
        public virtual string persistentModel { get; set; }
        public virtual List<int> reports { get; set; }
        public virtual string allReportRule { get; set; }
        public virtual string parentPersistentModel { get; set; }
        public IntermediateViewTracker() { }
        public override int GetHashCode() {

            // The hash uses only the mapped id, so it throws if persistentModel is null.
            return persistentModel.GetHashCode();
        }
    }
    public class IntermediateViewTrackerMap : ClassMapping<IntermediateViewTracker>
    {
        public IntermediateViewTrackerMap()
        {
            Id(x => x.persistentModel);
            Property(x => x.reports, map => {
                // JsonType serializes the whole list into a single column rather than a child
                // table.
                map.Type<JsonType<List<int>>>();
                map.Column(col => { col.SqlType("json"); });
            });
            Property(x => x.allReportRule, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.parentPersistentModel);
        }
    }
}
