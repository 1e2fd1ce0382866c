/*
 * Keeps four static lookups per tenant id for resolving mailbox names: user id to mailbox guid,
 * mailbox guid to primary SMTP address, display name to mailbox guid, and identity to mailbox
 * guid. Update fills them from one NHibernate projection query. LoadCache uses it over snapshot
 * rows, and LoadCacheByMailbox over Mailbox records not yet cached. UpdateCacheByMailbox and
 * UpdateMailboxCache patch single entries. GetUpn, GetIdentity and GetMailBoxGuid translate a
 * caller's string through these maps and fall back to the input or Guid.Empty when nothing
 * matches. Every loader and updater logs and swallows its exceptions.
 */
namespace Zalmevan.Office365.Exchange;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

public class ExchangeMailboxCache
{
    /// <summary>
    /// Maps a user id to its mailbox guid; only rows with a non-empty UserId add entries.
    /// </summary>
    public static Dictionary<int, Dictionary<Guid, Guid>> objectIdToGuidCache = new Dictionary<int, Dictionary<Guid, Guid>>();
    /// <summary>
    /// Whether a tenant has this map decides whether GetUpn and GetMailBoxGuid look anything up,
    /// and its keys are the guids LoadCacheByMailbox skips.
    /// </summary>
    public static Dictionary<int, Dictionary<Guid, string>> guidToUpnCache = new Dictionary<int, Dictionary<Guid, string>>();
    public static Dictionary<int, Dictionary<string, Guid>> displayNameToGuid = new Dictionary<int, Dictionary<string, Guid>>();
    public static Dictionary<int, Dictionary<string, Guid>> identityToGuid = new Dictionary<int, Dictionary<string, Guid>>();

    /// <summary>
    /// A tenantId of 0 loads every tenant, because the TenantId restriction is then left out; only
    /// rows with isPreviousObject false are read.
    /// </summary>
    public static void LoadCache(int tenantId = 0)
    {
        try
        {
            var conjunction = new Conjunction();
            // The snapshot table's model type is looked up by name at run time, so Update queries
            // that type rather than Mailbox.
            string tableName = SnapshotConfig.GetSnapshotTableName(typeof(Mailbox).FullName, SnapshotTable.SourceObject);
            Type mailboxSnapshotType = ReportConfigCache.GetPersistentModelTypeForFullName(tableName);
            conjunction.Add(Restrictions.Eq(SnapshotObject.isPreviousObject, false));
            if (tenantId != 0)
                conjunction.Add(Restrictions.Eq("TenantId", tenantId));
            Update(mailboxSnapshotType, conjunction);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }

    /// <summary>
    /// Queries one tenant's Mailbox records directly and skips mailbox guids already in
    /// guidToUpnCache, so an interrupted load continues instead of starting over.
    /// </summary>
    public static void LoadCacheByMailbox(int tenantId)
    {
        try
        {
            Log.Info($"Started loaded the Mailbox cache for tenant Id : {tenantId} due to the initial sync interruption");
            var conjunction = new Conjunction();
            conjunction.Add(Restrictions.Eq("TenantId", tenantId));

            // With more than 32767 cached guids, only the first 32000 are excluded. For example,
            // 40000 cached guids leave 8000 that are read again and overwrite their entries; at
            // 32767 or fewer, all are excluded.
            if (guidToUpnCache.ContainsKey(tenantId))
            {
                //Add object id into exclusion date
                var existingObjectId = guidToUpnCache[tenantId].Keys.ToList();

                //Keep the date with in threshold limit (32000)
                if (existingObjectId.Count > 32767) existingObjectId = existingObjectId.Take(32000).ToList();

                conjunction.Add(Restrictions.Not(Restrictions.In(Projections.Property("Guid").PropertyName, existingObjectId)));
            }

            PartitionRecordManager.UpdatePartitionIdInJunction<Mailbox>(conjunction);

            Update(typeof(Mailbox), conjunction);

            Log.Info($"Successfuly loaded the Mailbox cache for the Tenant Id {tenantId} due to the initial sync interruption");
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }

    /// <summary>
    /// The order of these six properties fixes the indexes Update reads, data[0] TenantId through
    /// data[5] UserId, so moving or adding one means changing both.
    /// </summary>
    public static ProjectionList GetProjections()
    {
        ProjectionList projections = Projections.ProjectionList();
        projections.Add(Projections.Property("TenantId"));
        projections.Add(Projections.Property("Guid"));
        projections.Add(Projections.Property("Identity"));
        projections.Add(Projections.Property("PrimarySmtpAddress"));
        projections.Add(Projections.Property("DisplayName"));
        projections.Add(Projections.Property("UserId"));

        return projections;
    }

    private static void Update(Type type, Conjunction conjunction)
    {
        try
        {
            var stopWatch = Stopwatch.StartNew();
            var projections = GetProjections();
            var totalCount = 0;
            using (ISession dbSession = DBService.GetSession())
            {
                var criteria = dbSession.CreateCriteria(type);
                criteria.Add(conjunction);
                criteria.SetProjection(projections);
                var fetchMailboxStopWatch = Stopwatch.StartNew();
                var mailboxDetails = criteria.List<object>();
                fetchMailboxStopWatch.Stop();
                Log.Info("Time took to fetch is " + fetchMailboxStopWatch.Elapsed.FormatElapsedTime());

                foreach (var row in mailboxDetails)
                {
                    // The count rises before parsing, so rows that fail and are skipped still
                    // appear in the logged total.
                    totalCount++;
                    try
                    {
                        object[] data = row as object[];

                        // The tenant comes from each row, so one query without a tenant filter
                        // fills the maps of several tenants.
                        var tenantId = int.Parse(data[0].ToString());
                        Guid guid = Guid.Parse(data[1].ToString());

                        string identity = data[2]?.ToString();

                        string primarySmtpAddress = data[3]?.ToString();
                        string displayName = data[4]?.ToString();
                        // A null UserId leaves Guid.Empty, so only the user-id map skips that row.
                        Guid.TryParse(data[5]?.ToString(), out Guid userId);
                        // Each map that is missing for the tenant is created.
                        if (objectIdToGuidCache.NotContainsKey(tenantId)) objectIdToGuidCache[tenantId] = new Dictionary<Guid, Guid>();
                        if (guidToUpnCache.NotContainsKey(tenantId)) guidToUpnCache[tenantId] = new Dictionary<Guid, string>();
                        if (displayNameToGuid.NotContainsKey(tenantId)) displayNameToGuid[tenantId] = new Dictionary<string, Guid>();
                        if (identityToGuid.NotContainsKey(tenantId)) identityToGuid[tenantId] = new Dictionary<string, Guid>();

                        // Existing entries are overwritten, so when two mailboxes share a display
                        // name or identity, the row read last decides the guid.
                        if (userId != Guid.Empty) objectIdToGuidCache[tenantId][userId] = guid;

                        if (primarySmtpAddress != null) guidToUpnCache[tenantId][guid] = primarySmtpAddress;
                        if (identity != null) identityToGuid[tenantId][identity] = guid;
                        if (displayName != null) displayNameToGuid[tenantId][displayName] = guid;

                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }
            }

            stopWatch.Stop();
            Log.Info($"Time took to load the total mailbox {totalCount} is {stopWatch.Elapsed.FormatElapsedTime()}");
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }

    /// <summary>
    /// Applies one mailbox entity with the same rules as a row in Update, creating missing tenant
    /// maps and skipping null values and an empty UserId.
    /// </summary>
    public static void UpdateCacheByMailbox(Mailbox mailbox)
    {
        try
        {
            int tenantId = mailbox.TenantId;
            if (objectIdToGuidCache.NotContainsKey(tenantId)) objectIdToGuidCache[tenantId] = new Dictionary<Guid, Guid>();
            if (guidToUpnCache.NotContainsKey(tenantId)) guidToUpnCache[tenantId] = new Dictionary<Guid, string>();
            if (displayNameToGuid.NotContainsKey(tenantId)) displayNameToGuid[tenantId] = new Dictionary<string, Guid>();
            if (identityToGuid.NotContainsKey(tenantId)) identityToGuid[tenantId] = new Dictionary<string, Guid>();

            if (mailbox.UserId != Guid.Empty) objectIdToGuidCache[tenantId][mailbox.UserId] = mailbox.Guid;

            if (mailbox.PrimarySmtpAddress != null) guidToUpnCache[tenantId][mailbox.Guid] = mailbox.PrimarySmtpAddress;
            if (mailbox.Identity != null) identityToGuid[tenantId][mailbox.Identity] = mailbox.Guid;
            if (mailbox.DisplayName != null) displayNameToGuid[tenantId][mailbox.DisplayName] = mailbox.Guid;

        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }

    /// <summary>
    /// Updates one map entry from a snapshot row read by reflection: its TenantId, Guid and the
    /// value property named by SnapshotConfig.ATTRIBUTE_VALUE. A missing property throws inside the
    /// try and is only logged.
    /// </summary>
    public static void UpdateMailboxCache(object snapshotRow, string attributeName, object sourcePersistentRow)
    {
        try
        {
            Type type = snapshotRow.GetType();
            int tenantId = int.Parse(type.GetProperty("TenantId").GetValue(snapshotRow).ToString());
            Guid guid = Guid.Parse(type.GetProperty("Guid").GetValue(snapshotRow).ToString());
            {
                string value = type.GetProperty(SnapshotConfig.ATTRIBUTE_VALUE).GetValue(snapshotRow).ToString();
                if (value != null)
                {
                    // The attribute name matches case-insensitively; any name other than these
                    // four leaves the maps untouched.
                    switch (attributeName.ToLower())
                    {
                        case "identity":
                            if (identityToGuid.NotContainsKey(tenantId)) identityToGuid[tenantId] = new Dictionary<string, Guid>();
                            identityToGuid[tenantId][value] = guid;
                            break;
                        case "primarysmtpaddress":
                            if (guidToUpnCache.NotContainsKey(tenantId))
                            {
                                guidToUpnCache[tenantId] = new Dictionary<Guid, string>();
                            }
                            guidToUpnCache[tenantId][guid] = value;
                            break;
                        case "displayname":
                            if (displayNameToGuid.NotContainsKey(tenantId)) displayNameToGuid[tenantId] = new Dictionary<string, Guid>();
                            displayNameToGuid[tenantId][value] = guid;
                            break;
                        case "userid":
                            if (objectIdToGuidCache.NotContainsKey(tenantId)) objectIdToGuidCache[tenantId] = new Dictionary<Guid, Guid>();
                            // A userid value that is not a guid still creates the tenant map but
                            // adds no entry.
                            if (Guid.TryParse(value, out Guid userId))
                                objectIdToGuidCache[tenantId][userId] = guid;
                            break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }

    /// <summary>
    /// Returns a primary SMTP address when one is found, otherwise objectId unchanged. A non-guid
    /// string is tried as a display name, then as an identity. The guid then passes through the
    /// user-id map, so both a user id and a mailbox guid can reach an address. For example, "Sales
    /// Team" gives mailbox guid G by display name, and guidToUpnCache[G] is returned.
    /// </summary>
    public static string GetUpn(int tenantId, string objectId)
    {
        if (guidToUpnCache.ContainsKey(tenantId))
        {
            Guid guid = Guid.Empty;
            if (!Guid.TryParse(objectId, out guid))
            {
                if (displayNameToGuid.ContainsKey(tenantId) && displayNameToGuid[tenantId].ContainsKey(objectId))
                    guid = displayNameToGuid[tenantId][objectId];
                else if (identityToGuid.ContainsKey(tenantId) && identityToGuid[tenantId].ContainsKey(objectId))
                    guid = identityToGuid[tenantId][objectId];
            }

            if (guid != Guid.Empty)
            {
                if (objectIdToGuidCache.ContainsKey(tenantId) && objectIdToGuidCache[tenantId].ContainsKey(guid)) guid = objectIdToGuidCache[tenantId][guid];
                if (guidToUpnCache[tenantId].ContainsKey(guid)) objectId = guidToUpnCache[tenantId][guid];
            }
        }
        return objectId;
    }
    /// <summary>
    /// Returns objectId unchanged when it is already a cached identity. Otherwise a guid string, or
    /// the guid found by display name, is matched against mailbox guids but not user ids. With no
    /// match, objectId comes back as given.
    /// </summary>
    public static string GetIdentity(int tenantId, string objectId)
    {
        if (identityToGuid.ContainsKey(tenantId))
        {
            if (identityToGuid[tenantId].ContainsKey(objectId)) return objectId;

            Guid guid = Guid.Empty;
            var isGuid = Guid.TryParse(objectId, out guid);

            if (!isGuid)
            {
                if (displayNameToGuid.ContainsKey(tenantId) && displayNameToGuid[tenantId].ContainsKey(objectId))
                    guid = displayNameToGuid[tenantId][objectId];
            }

            if (guid != Guid.Empty)
            {
                // A linear scan of the tenant's identity map; when several identities share the
                // guid, the dictionary's enumeration order decides which one is returned.
                var objectMap = identityToGuid[tenantId].Where(x => x.Value == guid);

                if (objectMap.Any())
                    objectId = objectMap.FirstOrDefault().Key;
            }
        }

        return objectId;
    }
    /// <summary>
    /// Returns Guid.Empty when the tenant has no SMTP map or nothing matches. A parsed guid is kept
    /// only if it is a mailbox guid with an SMTP address; user ids are not translated here.
    /// </summary>
    public static Guid GetMailBoxGuid(int tenantId, string objectId)
    {
        Guid guid = Guid.Empty;
        if (guidToUpnCache.ContainsKey(tenantId))
        {
            if (!Guid.TryParse(objectId, out guid))
            {
                if (displayNameToGuid.ContainsKey(tenantId) && displayNameToGuid[tenantId].ContainsKey(objectId))
                    guid = displayNameToGuid[tenantId][objectId];
                // Both lookups run, so a string that is both a display name and an identity
                // resolves to the identity's guid.
                if (identityToGuid.ContainsKey(tenantId) && identityToGuid[tenantId].ContainsKey(objectId))
                    guid = identityToGuid[tenantId][objectId];
            }
            else
            {
                if (!guidToUpnCache[tenantId].ContainsKey(guid)) guid = Guid.Empty;
            }
        }

        return guid;
    }
    /// <summary>
    /// After removal, lookups for this tenant return their input or Guid.Empty until a loader runs
    /// again.
    /// </summary>
    public static void RemoveCacheForTenant(int tenantId)
    {
        if (guidToUpnCache.ContainsKey(tenantId))
            guidToUpnCache.Remove(tenantId);
        if (objectIdToGuidCache.ContainsKey(tenantId))
            objectIdToGuidCache.Remove(tenantId);
        if (identityToGuid.ContainsKey(tenantId))
            identityToGuid.Remove(tenantId);
        if (displayNameToGuid.ContainsKey(tenantId))
            displayNameToGuid.Remove(tenantId);
    }
}
