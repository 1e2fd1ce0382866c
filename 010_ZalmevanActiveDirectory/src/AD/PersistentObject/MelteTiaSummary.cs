/*
 * Keeps one row per tenant and manager holding how many users, groups, computers, contacts and OUs
 * that manager manages, plus their total. The nested NHibernate mapping keys each row on the pair
 * of TenantId and managerId. setManagedObjectCount works as an upsert: it looks up the row for
 * that pair, inserts an empty one if none exists, reads it back, sets every count and the name,
 * then saves it. Any exception in that sequence is logged and swallowed.
 */
using System;
using System.Linq;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public class MelteTiaSummary : ADDirectoryObject
    {
        public MelteTiaSummary() : base()
        {

        }

        public virtual Guid managerId { get; set; }
        public virtual string managerName { get; set; }
        /// <summary>
        /// Not counted independently; setManagedObjectCount stores the sum of the five per-type
        /// counts here.
        /// </summary>
        public virtual int totalManagedObjects { get; set; }
        public virtual int managedUser { get; set; }
        public virtual int managedGroup { get; set; }
        public virtual int managedComputer { get; set; }
        public virtual int managedContact { get; set; }
        public virtual int managedOu { get; set; }

        public class MelteTiaSummaryMapping : ClassMapping<MelteTiaSummary>
        {
            private string tableName;
            public MelteTiaSummaryMapping()
            {
                tableName = GetTableName(typeof(MelteTiaSummary));
                Table(tableName);
                // TenantId and managerId together form the key, so lookups and updates always
                // filter on both.
                ComposedId(map =>
                {
                    map.Property(p => p.TenantId);
                    map.Property(p => p.managerId);
                });
                Property(p => p.managerName);
                Property(p => p.totalManagedObjects);
                Property(p => p.managedUser);
                Property(p => p.managedGroup);
                Property(p => p.managedComputer);
                Property(p => p.managedContact);
                Property(p => p.managedOu);
            }
        }

        /// <summary>
        /// The domain's id is stored as TenantId; the manager's name and counts overwrite whatever
        /// the row held before.
        /// </summary>
        public static void setManagedObjectCount(ADDomains domain, Guid managerGuid, string managerName, int userCount, int groupCount, int computerCount, int contactCount, int ouCount)
        {
            try
            {
                var summaryList = DBService.GetSession().CreateCriteria<MelteTiaSummary>().Add(
                    NHibernate.Criterion.Restrictions.And(
                    NHibernate.Criterion.Restrictions.Eq("TenantId", domain.id),
                        NHibernate.Criterion.Restrictions.Eq("managerId", managerGuid))
                ).List<MelteTiaSummary>();

                // With no matching row, a bare key-only record is inserted so the update path
                // below always has a row to work on.
                if(summaryList.Count == 0)
                {
                    MelteTiaSummary summary = new MelteTiaSummary()
                    {
                        TenantId = domain.id,
                        managerId = managerGuid
                    };
                    DBService.Insert(summary, false);
                    // The row is queried again after the insert, so the update below works on the
                    // record this query returns rather than the object just built.
                    summaryList = DBService.GetSession().CreateCriteria<MelteTiaSummary>().Add(
                    NHibernate.Criterion.Restrictions.And(
                    NHibernate.Criterion.Restrictions.Eq("TenantId", domain.id),
                        NHibernate.Criterion.Restrictions.Eq("managerId", managerGuid))
                ).List<MelteTiaSummary>();
                }

                var existingRecord = summaryList.FirstOrDefault();
                // Example: 3 users, 2 groups, 1 contact, 0 OUs and 4 computers give a total of 10.
                int totalCount = userCount + groupCount + contactCount + ouCount + computerCount;
                // Property names are passed as strings, so they must match the mapped property
                // names exactly.
                ADObjectTransformer.AdDbUpdate(existingRecord, "managerName", managerName);
                ADObjectTransformer.AdDbUpdate(existingRecord, "totalManagedObjects", totalCount);
                ADObjectTransformer.AdDbUpdate(existingRecord, "managedUser", userCount);
                ADObjectTransformer.AdDbUpdate(existingRecord, "managedGroup", groupCount);
                ADObjectTransformer.AdDbUpdate(existingRecord, "managedComputer", computerCount);
                ADObjectTransformer.AdDbUpdate(existingRecord, "managedContact", contactCount);
                ADObjectTransformer.AdDbUpdate(existingRecord, "managedOu", ouCount);
                DBService.Update(existingRecord);
            }
            catch (Exception error)
            {
                // Failures are not rethrown, so callers get no sign that the summary was left
                // unchanged.
                Log.Exception(error);
            }
        }
    }
}
