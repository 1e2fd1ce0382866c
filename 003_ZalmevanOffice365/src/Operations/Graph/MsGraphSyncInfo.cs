/*
 * Persists Microsoft Graph sync paging state through NHibernate, one row per tenant and initial
 * URL. StoreSyncInfo stores the nextLink or deltaLink to resume from. When a delta query's initial
 * sync returns no link, it instead flags the stored row as interrupted, and it inserts a flagged
 * row if none exists. GetSyncInfo reads a row back by tenant and initial URL, and DeleteSyncInfo
 * removes rows by initial URL or by object name. MsGraphSyncInfoMap maps the class with tenant and
 * initial URL as a composite key.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Util;

namespace Zalmevan.Office365.Operations.Graph
{
    public class MsGraphSyncInfo
    {
        public virtual int tenantId { get; set; }
        public virtual string objectName { get; set; }
        public virtual string initUrl { get; set; }
        public virtual bool isDeltaLink { get; set; }
        public virtual DateTime? storedDateTime { get; set; }

        public virtual string nextLink { get; set; }

        public virtual bool isInitialSyncInterrupted { get; set; }

        public MsGraphSyncInfo()
        {

        }

        /// <summary>
        /// Used only by StoreSyncInfo; it stamps storedDateTime with the local time at creation.
        /// </summary>
        MsGraphSyncInfo(int tenantId, string objectName, string initUrl,  bool isDeltaLink, string nextLink, bool isInterruptedSync)
        {
            this.tenantId = tenantId;
            this.objectName = objectName;
            this.initUrl = initUrl;
            this.isDeltaLink = isDeltaLink;
            this.storedDateTime = DateTime.Now;
            this.nextLink = nextLink;
            this.isInitialSyncInterrupted = isInterruptedSync;
        }

        public static void StoreSyncInfo(int tenantId, string objectName, string initUrl, bool isDeltaLink, string nextLink, bool isInitialSync = false, bool isDeltaQuery = false)
        {
            try
            {
                // Only a delta query with no link takes this branch; a non-delta call with a null
                // link still reaches the write below and stores a row with a null nextLink.
                if (nextLink == null && isDeltaQuery)
                {
                    if (isInitialSync)
                    {
                        int updatedRecords = 0;
                        using (ISession session = DBService.GetSession())
                        {
                            // HQL bulk update matched on initial URL and tenant alone, whatever
                            // the object name; the number of affected rows decides whether an
                            // insert is needed.
                            string query = $"update {nameof(MsGraphSyncInfo)} set {nameof(isInitialSyncInterrupted)} = true where {nameof(initUrl)} = :initUrl and tenantId = :tenantId";
                            updatedRecords = session.CreateQuery(query).SetParameter("initUrl", initUrl).SetParameter("tenantId", tenantId).ExecuteUpdate();
                        }

                        // Zero updated rows means no row existed for this tenant and URL, so one
                        // is inserted already flagged as interrupted and with a null nextLink.
                        if (updatedRecords == 0)
                        {
                            MsGraphSyncInfo syncInfo = new MsGraphSyncInfo(tenantId, objectName, initUrl, isDeltaLink, nextLink, true);
                            DBService.Insert(syncInfo, false);
                        }

                    }

                    Log.Info("NextLink /DeltaLink not present in the response.");
                }
                else
                {
                    MsGraphSyncInfo syncInfo = new MsGraphSyncInfo(tenantId, objectName, initUrl, isDeltaLink, nextLink, false);

                    Log.Info($"T:{syncInfo.tenantId} - InitURL: {syncInfo.initUrl} - isDeltaLink: {syncInfo.isDeltaLink}");

                    // The object written here always has isInitialSyncInterrupted false and a
                    // fresh storedDateTime.
                    DBService.InsertIfUpdateFails(syncInfo);
                }

            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller is not told when a sync
                // position was not stored.
                Log.Exception(ex);
            }
        }

        public static MsGraphSyncInfo GetSyncInfo(int tenantId, string initUrl, bool logResult = true)
        {
            // When no row matches, FirstOrNull yields null, so callers must treat null as having
            // no stored position.
            var result = ExceptionUtil.Try(() =>
            {
                using (var session = DBService.GetSession())
                {
                    return (MsGraphSyncInfo)session.CreateCriteria<MsGraphSyncInfo>()
                        .Add(Restrictions.Eq(nameof(tenantId), tenantId))
                        .Add(Restrictions.Eq(nameof(initUrl), initUrl))
                    .List<MsGraphSyncInfo>().FirstOrNull();
                }
            });

            if(logResult) Log.Info(result?.ToString());

            return result;
        }

        /// <summary>
        /// To delete sync info by passing initurl. Should set isInitURL to true.
        /// To delete all sync info related to an object, pass object name and set isInitURL to false.
        /// </summary>
        public static bool DeleteSyncInfo(int tenantId, string initUrlOrObjName, bool isInitURL = true)
        {
            return ExceptionUtil.Try(() =>
            {
                // The flag picks the column to match: with isInitURL true, at most one row goes,
                // because tenant and URL form the key; with false, every row of the tenant whose
                // objectName equals the argument goes.
                var criterion = Restrictions.And(Restrictions.Eq(nameof(tenantId), tenantId), Restrictions.Eq(isInitURL ? nameof(initUrl) : nameof(objectName), initUrlOrObjName));
                var deletedCount = DBService.DeleteDatabaseItems<MsGraphSyncInfo>(criterion);
                Log.Info("Records deleted: " + deletedCount);
                // True means the delete ran, not that anything was removed; a count of zero still
                // returns true.
                return true;
            }, false);
        }

        public override string ToString()
        {
            // objectName is cut after its last dot, so "A.B.Users" prints "Users"; with no dot,
            // LastIndexOf gives -1 and the whole name is kept.
            return $"tenantId: {tenantId}, objectName: {objectName?[(objectName.LastIndexOf('.') + 1)..]}, {this.GetAsString(nameof(initUrl), nameof(isDeltaLink), nameof(storedDateTime))} - NextLinkLength - {nextLink?.Length ?? 0}";
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            else
            {
                MsGraphSyncInfo objSyncInfo = (MsGraphSyncInfo)obj;
                // Equality compares the tenant and the initial URL, ignoring case, which are the
                // two parts of the composite key.
                return tenantId.Equals(objSyncInfo.tenantId) && initUrl.ToLower().Equals(objSyncInfo.initUrl.ToLower());
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class MsGraphSyncInfoMap : ClassMapping<MsGraphSyncInfo>
    {
        public MsGraphSyncInfoMap()
        {            
            // The composite key is tenantId plus initUrl, which is why StoreSyncInfo, GetSyncInfo
            // and DeleteSyncInfo all locate rows by tenant and URL.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.initUrl, mapping => { mapping.Length(4001); });
            });

            
            Property(x => x.objectName);
            Property(x => x.isDeltaLink);
            Property(x => x.storedDateTime);
            Property(x => x.nextLink, mapping => { mapping.Length(4001); });
            Property(x => x.isInitialSyncInterrupted);
            // Lazy loading lets NHibernate hand out proxies, which is why every mapped property is
            // virtual.
            Lazy(true);
        }
    }
}
