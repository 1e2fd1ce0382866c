/*
 * Keeps the per-object link count properties in the directory object tables in line with the
 * directory link table for one tenant. UpdateLinks either recounts everything from the live link
 * rows or, on later sync runs, adds the summed weights from the link modification table to the
 * stored counts and then clears that table. The public Recompute methods refuse to run while an
 * Azure sync job is active. They then do a full recount, either object by object or with one
 * set-based SQL update per property, clear the tenant's modification rows, and refresh group
 * properties. Failures of single rows or single queries are logged and skipped rather than
 * stopping the pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Statistics;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions;
using Npgsql;

namespace Zalmevan.Office365.Operations.Sync
{
    public class LinkManager
    {
        /// <summary>
        /// Sync statistics handed to UpdateLinks; set by the constructor and again right after
        /// construction.
        /// </summary>
        public InitialSyncStatCalculator syncStat;

        /// <summary>
        /// Tenant that scopes every query and object lookup made by the instance methods.
        /// </summary>
        private int tenantId;

        /// <summary>
        /// Chooses between a full recount (UpdateFromMainTable) and an incremental pass
        /// (UpdateFromChangeTable). Any exception is logged and not rethrown, so callers cannot
        /// tell from here whether the counts were written.
        /// </summary>
        public static void UpdateLinks(int tenantId, InitialSyncStatCalculator syncStat, bool isPatch = false, bool isUpdateUserStatus = false, bool resetStaleLinkCounts = false)
        {
            try
            {
                TaskInfo info = TaskContext.GetCurrent();

                // A null syncStat is allowed only on patch runs, which is how the Recompute entry
                // points call in with null.
                if (syncStat == null && !isPatch)
                {
                    Log.Error("Skipping the Link Updation part of Sync, due to syncStat value was null");
                    return;
                }

                var linkManager = new LinkManager(tenantId, syncStat);
                linkManager.syncStat = syncStat;

                // A missing task context counts as not the first execution, so without a context
                // only isPatch selects the full recount.
                if (isPatch || info?.isFirstExecution == true)
                {
                    info?.UpdateClients(("Verifying the object relationships"));
                    linkManager.UpdateFromMainTable(isUpdateUserStatus, resetStaleLinkCounts);
                }
                else
                {
                    // The incremental path ignores resetStaleLinkCounts; objects that appear in no
                    // modification row are left alone.
                    linkManager.UpdateFromChangeTable(isUpdateUserStatus);
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }
        /// <summary>
        /// Marks as deleted every live link of the tenant whose source or target is a deleted user
        /// row, then runs a full recount with stale-count reset. Returns the number of link rows
        /// marked. The user subqueries match by object_id alone; only the link rows are filtered by
        /// tenant.
        /// </summary>
        public static int RecomputeLinksAndCount(int tenantId)
        {
            int count = -1;
            using (var session = DBService.GetSession())
            {
                var query = $"update office365_do_directory_link set aad_is_deleted = true where (source_object_id in (SELECT object_id FROM public.office365_do_user where aad_is_deleted = true) or target_object_id in (SELECT object_id FROM public.office365_do_user where aad_is_deleted = true)) and aad_is_deleted = false and tenant_id = :tenantId";
                count = session.CreateSQLQuery(query).SetParameter("tenantId", tenantId).ExecuteUpdate();
            }

            // isPatch true gets past the null-syncStat guard, and the stale reset zeroes counts on
            // objects whose last links were just marked deleted. Active member and owner counts
            // are not recomputed here.
            UpdateLinks(tenantId, null, true, false, true);

            return count;
        }

        /// <summary>
        /// Runs at sync start. If the previous task was interrupted and the tenant still has
        /// modification rows, the stored counts are rebuilt from the link table and the leftover
        /// increments are discarded instead of being added on top.
        /// </summary>
        public static void RecomputeIfPreviousSyncInterrupted(int tenantId)
        {
            try
            {
                TaskInfo info = TaskContext.GetCurrent();
                if (!info.isPreviousTaskInterrupted)
                    return;

                // Any() checks only whether at least one modification row exists for the tenant,
                // without loading the rows.
                var modificationsExist = false;
                using (var session = DBService.GetSession())
                    modificationsExist = session.Query<DirectoryLinkModification>().Any(x => x.tenantId == tenantId);
                if (!modificationsExist)
                    return;

                Log.Info($"LinkManager: leftover {nameof(DirectoryLinkModification)} records found at sync start for tenant {tenantId} (previous sync interrupted); recomputing counts from the main table.");
                // The recount comes before the delete so that the rows are dropped only after the
                // counts have been taken from the link table. UpdateLinks swallows its own errors,
                // so the delete still runs if the recount fails.
                UpdateLinks(tenantId, null, true, true, true);
                DBService.DeleteTableData(typeof(DirectoryLinkModification), $"{nameof(DirectoryLinkModification.tenantId)} = {tenantId}");
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }


        /// <summary>
        /// Full object-by-object recount, including the active member and owner counts when
        /// isUpdateUserStatus is set. Returns false without doing anything if an Azure sync job is
        /// running. Otherwise it returns true, even if inner steps only logged errors.
        /// </summary>
        public static bool RecomputeLinks(int tenantId,bool isUpdateUserStatus = false)
        {
            // Checks both the job registered under id 0 and the tenant's own job; either entry may
            // be null.
            var syncTasks = new[]
            {
                TaskInfo.Get<Scheduling.AzureSyncJob>(0),
                TaskInfo.Get<Scheduling.AzureSyncJob>(tenantId)
            };
            if (syncTasks.Any(syncTask => syncTask != null && syncTask.runStatus.EqualsAnyOf((int)ProductCore.Essentials.PeriodicTaskManagement.TaskStatus.Running)))
            {
                Log.Warn($"Skipping directory object link recomputation for tenant {tenantId} because an Azure sync is running; retry after the sync completes.");
                return false;
            }
            Log.Info($"Recomputing directory object links for tenant {tenantId}");

            UpdateLinks(tenantId, null, true, isUpdateUserStatus, true);
            // The recount has just rebuilt every count from the link table, so the pending
            // increments would count the same links twice if they were applied later.
            DBService.DeleteTableData(typeof(DirectoryLinkModification), $"{nameof(DirectoryLinkModification.tenantId)} = {tenantId}");

            // The group refreshes run only after the counts have been rebuilt and the modification
            // rows cleared.
            Group.UpdateIsEmptyProperty(tenantId);
            Group.UpdateExternalUserCount(tenantId);
            Group.UpdateMembershipTypeCounts(tenantId);

            Log.Info($"Recomputed directory object links for tenant {tenantId}");

            return true;
        }

        /// <summary>
        /// Same guard and follow-up steps as RecomputeLinks, but the counts are rebuilt with
        /// set-based SQL. Modification rows are deleted and groups refreshed only on success. A
        /// query that timed out does not count as a failure, so success can be true while some
        /// properties were not recomputed.
        /// </summary>
        public static bool RecomputeLinksBulk(int tenantId, bool isUpdateUserStatus = false)
        {
            var syncTasks = new[]
            {
                TaskInfo.Get<Scheduling.AzureSyncJob>(0),
                TaskInfo.Get<Scheduling.AzureSyncJob>(tenantId)
            };
            if (syncTasks.Any(syncTask => syncTask != null && syncTask.runStatus.EqualsAnyOf((int)ProductCore.Essentials.PeriodicTaskManagement.TaskStatus.Running)))
            {
                Log.Warn($"Skipping directory object link recomputation for tenant {tenantId} because an Azure sync is running; retry after the sync completes.");
                return false;
            }
            Log.Info($"Recomputing directory object links (bulk) for tenant {tenantId}");

            var success = RecomputeLinkCountsBulk(tenantId, isUpdateUserStatus);
            if (success)
            {
                DBService.DeleteTableData(typeof(DirectoryLinkModification), $"{nameof(DirectoryLinkModification.tenantId)} = {tenantId}");

                Group.UpdateIsEmptyProperty(tenantId);
                Group.UpdateExternalUserCount(tenantId);
                Group.UpdateMembershipTypeCounts(tenantId);
            }

            Log.Info($"Recomputed directory object links (bulk) for tenant {tenantId}");

            return success;
        }

        /// <summary>
        /// Covers 5 link types times 6 object types. Each link type has a forward mode counted by
        /// source_object_id and a back mode counted by target_object_id. With isUpdateUserStatus,
        /// Member and Owner add active modes that count only links to users that are not disabled.
        /// That is at most (5×2+2)×6 = 72 UPDATE statements. Returns false if any of them failed
        /// with an error other than a timeout.
        /// </summary>
        private static bool RecomputeLinkCountsBulk(int tenantId, bool isUpdateUserStatus)
        {
            var failed = false;
            var directoryObjectTypes = new[]
            {
                DirectoryObjectType.User,
                DirectoryObjectType.Group,
                DirectoryObjectType.Contact,
                DirectoryObjectType.AADDevices,
                DirectoryObjectType.ServicePrincipal,
                DirectoryObjectType.AzureApplication
            };
            var directoryLinkTypes = new DirectoryLinkType[]
            {
                DirectoryLinkType.Member,
                DirectoryLinkType.Manager,
                DirectoryLinkType.Owner,
                DirectoryLinkType.Sponsor,
                DirectoryLinkType.RegisteredUser
            };
            foreach (var directoryLinkType in directoryLinkTypes)
            {
                // Each mode is a tuple of the count property to write, the link column that
                // identifies the counted object, and an extra SQL filter on the link alias l.
                var modes = new List<(string property, string objectIdColumn, string extraFilter)>
                {
                    (directoryLinkType.forwardLinkProperty, "source_object_id", ""),
                    (directoryLinkType.backLinkProperty, "target_object_id", ""),
                };
                // Active counts are taken only on the source side of Member and Owner links.
                if (isUpdateUserStatus && directoryLinkType.id == DirectoryLinkType.Member.id)
                    modes.Add(("activeMembers", "source_object_id", " and l.is_disabled_user = false"));
                if (isUpdateUserStatus && directoryLinkType.id == DirectoryLinkType.Owner.id)
                    modes.Add(("activeOwners", "source_object_id", " and l.is_disabled_user = false"));

                foreach (var mode in modes)
                {
                    foreach (var objectType in directoryObjectTypes)
                    {
                        try
                        {
                            // Skips a combination when the object type has no int property of that
                            // name or the property has no attribute info. That way a property is
                            // only written when UpdateResults would also write it.
                            if (objectType.properties[mode.property]?.PropertyType != typeof(int)
                                || AttributesCache.GetAttributeInfo(objectType.classType.FullName, mode.property, false) == null)
                            {
                                continue;
                            }

                            var propertyName = StringUtil.CamelCaseToUnderscroreCase(mode.property);
                            var objectTableName = DirectoryObject.GetTableName(objectType.classType);
                            // The self-join of the table (o joined to base) lets the left join
                            // reach every live object, and coalesce turns a missing count into 0.
                            // "is distinct from" limits writes to rows whose value changes, and
                            // "returning" gives their ids for the log. Example: a group stored
                            // with 5 that has 3 live member links is set to 3 and returned. One
                            // stored with 0 and no links is not touched.
                            var query = $@"update {objectTableName} o
                                set {propertyName} = coalesce(cnt.c, 0)
                                from {objectTableName} base
                                left join (
                                    select {mode.objectIdColumn} as obj_id, count(*) as c
                                    from {DirectoryLinkMap.tableName} l
                                    where l.tenant_id = :tenantId and l.aad_is_deleted = false
                                      and l.association_type = {directoryLinkType.id}{mode.extraFilter}
                                    group by {mode.objectIdColumn}
                                ) cnt on cnt.obj_id = base.object_id
                                where o.object_id = base.object_id
                                  and o.tenant_id = :tenantId and base.tenant_id = :tenantId
                                  and o.aad_is_deleted = false
                                  and o.{propertyName} is distinct from coalesce(cnt.c, 0)
                                returning o.object_id";
                            List<Guid> changedRows;
                            using (var session = DBService.GetSession())
                            {
                                // Each statement runs in its own session with a long timeout, so
                                // one slow property does not hold up the others.
                                changedRows = session.CreateSQLQuery(query).SetParameter("tenantId", tenantId)
                                    .SetTimeoutWithComment(1800).List<Guid>().ToList();
                            }
                            if (changedRows.Count > 0)
                                Log.Info($"LinkManager: tenant {tenantId} - recomputed '{propertyName}' on {changedRows.Count} {objectType.name} object(s).");
                        }
                        catch (Exception exception)
                        {
                            Log.Exception(exception);
                            // A timeout is reported as a "Timeout" app event and leaves failed
                            // unset. Any other error marks the whole run as failed, but the loop
                            // still goes on with the remaining combinations.
                            var isTimeout = IsQueryTimeout(exception);
                            Tracker.UpdateAppEvent("RecomputeLinkCountsBulk-QueryFailed", isTimeout ? "Timeout" : "Error", null, $"tenant {tenantId}, {objectType.name}.{mode.property}");
                            if (!isTimeout)
                                failed = true;
                        }
                    }
                }
            }

            Log.Info($"LinkManager: tenant {tenantId} - bulk link count recompute completed");
            return !failed;
        }

        /// <summary>
        /// Walks the whole InnerException chain, because the driver error can be wrapped. It
        /// matches the PostgreSQL query_canceled state, which a statement or command timeout
        /// raises, and a socket TimedOut error.
        /// </summary>
        private static bool IsQueryTimeout(Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is PostgresException postgresException && postgresException.SqlState == PostgresErrorCodes.QueryCanceled)
                    return true;
                if (current is System.Net.Sockets.SocketException socketException && socketException.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)
                    return true;
            }
            return false;
        }

        public LinkManager(int tenantId, InitialSyncStatCalculator syncStat)
        {
            this.tenantId = tenantId;
            this.syncStat = syncStat;
        }



        /// <summary>
        /// Rebuilds counts from live link rows through the ORM. isInitialSync true makes
        /// UpdateResults overwrite stored values instead of adding to them. Objects with no live
        /// links do not appear in any group, so their old counts stay unless resetStaleLinkCounts
        /// zeroes them afterwards.
        /// </summary>
        private void UpdateFromMainTable(bool isUpdateUserStatus, bool resetStaleLinkCounts = false)
        {
            try
            {
                IQueryable<object> modifiedDataList = null;

                using (var session = DBService.GetSession())
                {
                    if (isUpdateUserStatus)
                    {
                        // The query is lazy and runs only when UpdateResults enumerates it, which
                        // happens while this session is still open.
                        modifiedDataList = session.Query<DirectoryLink>().Where(x => x.aad_isDeleted == false && x.tenantId == tenantId && x.isDisabledUser == false)
                            .GroupBy(s => new {
                                s.sourceObjectId,
                                s.associationType,
                                s.sourceObjectType
                            })
                            .Select(g => new
                            {
                                SetKey = g.Key,
                                Count = g.Count()
                            });

                        // Links to disabled users are left out, and UpdateResults maps Member and
                        // Owner forward properties to activeMembers and activeOwners and skips the
                        // other types.
                        UpdateResults(modifiedDataList, false, true, true);
                    }

                    // Forward counts are grouped per source object, link type and source object
                    // type.
                    modifiedDataList = session.Query<DirectoryLink>().Where(x => x.aad_isDeleted == false && x.tenantId == tenantId)
                        .GroupBy(s => new {
                            s.sourceObjectId,
                            s.associationType,
                            s.sourceObjectType
                        })
                        .Select(g => new
                        {
                            SetKey = g.Key,
                            Count = g.Count()
                        });

                    UpdateResults(modifiedDataList, false, true, false);

                    modifiedDataList = session.Query<DirectoryLink>().Where(x => x.aad_isDeleted == false && x.tenantId == tenantId)
                        .GroupBy(s => new {
                            s.targetObjectId,
                            s.associationType,
                            s.targetObjectType
                        })
                        .Select(g => new
                        {
                            SetKey = g.Key,
                            Count = g.Count()
                        });

                    // isBackLink true makes UpdateResults read the target key and write
                    // backLinkProperty.
                    UpdateResults(modifiedDataList, true, true, false);
                }

                if (resetStaleLinkCounts)
                    ZeroCountsForObjectsWithoutLinks(isUpdateUserStatus);
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Sets a count property to 0 for live objects that have no live link of that type on the
        /// matching side. It uses the same property and object-type matrix as
        /// RecomputeLinkCountsBulk. The "&lt;&gt; 0" condition leaves rows that are already 0
        /// alone. A failing combination is logged and skipped. Returns the total number of rows
        /// changed.
        /// </summary>
        private int ZeroCountsForObjectsWithoutLinks(bool isUpdateUserStatus)
        {
            var updatedRows = 0;
            var directoryObjectTypes = new[]
            {
                DirectoryObjectType.User,
                DirectoryObjectType.Group,
                DirectoryObjectType.Contact,
                DirectoryObjectType.AADDevices,
                DirectoryObjectType.ServicePrincipal,
                DirectoryObjectType.AzureApplication
            };
            var directoryLinkTypes = new DirectoryLinkType[]
            {
                DirectoryLinkType.Member,
                DirectoryLinkType.Manager,
                DirectoryLinkType.Owner,
                DirectoryLinkType.Sponsor,
                DirectoryLinkType.RegisteredUser
            };
            foreach (var directoryLinkType in directoryLinkTypes)
            {
                var modes = new List<(string property, string objectIdColumn, string extraFilter)>
                {
                    (directoryLinkType.forwardLinkProperty, "source_object_id", ""),
                    (directoryLinkType.backLinkProperty, "target_object_id", ""),
                };
                if (isUpdateUserStatus && directoryLinkType.id == DirectoryLinkType.Member.id)
                    modes.Add(("activeMembers", "source_object_id", " and l.is_disabled_user = false"));
                if (isUpdateUserStatus && directoryLinkType.id == DirectoryLinkType.Owner.id)
                    modes.Add(("activeOwners", "source_object_id", " and l.is_disabled_user = false"));

                foreach (var mode in modes)
                {
                    foreach (var objectType in directoryObjectTypes)
                    {
                        try
                        {
                            if (objectType.properties[mode.property]?.PropertyType != typeof(int)
                                || AttributesCache.GetAttributeInfo(objectType.classType.FullName, mode.property, false) == null)
                            {
                                continue;
                            }

                            var propertyName = StringUtil.CamelCaseToUnderscroreCase(mode.property);
                            // Example: a user with member_of stored as 4 whose member links were
                            // all deleted fails the not-exists check and is set to 0. A user with
                            // any live member link keeps its value.
                            var query = $@"update {DirectoryObject.GetTableName(objectType.classType)} o set {propertyName} = 0
                                where o.tenant_id = :tenantId and o.aad_is_deleted = false and o.{propertyName} <> 0
                                  and not exists (select 1 from {DirectoryLinkMap.tableName} l
                                      where l.tenant_id = :tenantId and l.aad_is_deleted = false
                                        and l.association_type = {directoryLinkType.id} and l.{mode.objectIdColumn} = o.object_id{mode.extraFilter})";
                            int rowCount;
                            using (var session = DBService.GetSession())
                            {
                                rowCount = session.CreateSQLQuery(query).SetParameter("tenantId", tenantId).ExecuteUpdate();
                            }
                            if (rowCount > 0)
                                Log.Info($"LinkManager: tenant {tenantId} - reset stale '{propertyName}' to 0 on {rowCount} {objectType.name} object(s) with no live {directoryLinkType.linkName} links.");
                            updatedRows += rowCount;
                        }
                        catch (Exception exception)
                        {
                            Log.Exception(exception);
                        }
                    }
                }
            }
            return updatedRows;
        }

        /// <summary>
        /// Incremental pass. The modification weights summed per object are added to the stored
        /// counts. Rows flagged isLinkedPropertyStale are left out of the forward and back sums.
        /// The tenant's modification rows are deleted only when at least one object was actually
        /// updated, so a pass that changes nothing keeps them for a later run.
        /// </summary>
        private void UpdateFromChangeTable(bool isUpdateUserStatus)
        {
            try
            {
                bool hasModifications = false;
                IQueryable<object> modifiedDataList = null;

                using (var session = DBService.GetSession())
                {
                    if (isUpdateUserStatus)
                    {
                        modifiedDataList = session.Query<DirectoryLinkModification>().Where(x => x.tenantId == tenantId && x.isUserStatusUpdated == true)
                            .GroupBy(s => new {
                                s.sourceObjectId,
                                s.associationType,
                                s.sourceObjectType
                            })
                            .Select(g => new
                            {
                                SetKey = g.Key,
                                Count = g.Sum(x => x.EnabledUsersWeight)
                            });

                        // For user-status rows the EnabledUsersWeight is summed instead of weight.
                        hasModifications = UpdateResults(modifiedDataList, false, false, true);
                    }
                     
                    modifiedDataList = session.Query<DirectoryLinkModification>().Where(x => x.tenantId == tenantId  && x.isLinkedPropertyStale == false)
                        .GroupBy(s => new {
                            s.sourceObjectId,
                            s.associationType,
                            s.sourceObjectType
                        })
                        .Select(g => new
                        {
                            SetKey = g.Key,
                            Count = g.Sum(x => x.weight)
                        });

                    // UpdateResults sits on the left of || so that it always runs. With
                    // hasModifications first, a true value would short-circuit and skip the
                    // forward update.
                    hasModifications = UpdateResults(modifiedDataList, false, false, false) || hasModifications;

                    modifiedDataList = session.Query<DirectoryLinkModification>().Where(x => x.tenantId == tenantId  && x.isLinkedPropertyStale == false)
                        .GroupBy(s => new {
                            s.targetObjectId,
                            s.associationType,
                            s.targetObjectType
                        })
                        .Select(g => new
                        {
                            SetKey = g.Key,
                            Count = g.Sum(x => x.weight)
                        });

                    hasModifications = UpdateResults(modifiedDataList, true, false, false) || hasModifications;
                }

                if (hasModifications)
                {
                    // Deletes every modification row of the tenant, including stale-flagged rows
                    // and rows whose object update failed.
                    DBService.DeleteTableData(typeof(DirectoryLinkModification), $"{nameof(DirectoryLinkModification.tenantId)} = {tenantId}");
                }
            }
            catch (Exception exception)
            {
                Zalmevan.Common.Utils.Log.Exception(exception);
            }
        }

        /// <summary>
        /// Applies each grouped row to one object's count property. isBackLink picks the target key
        /// and back-link property instead of the source key and forward-link property.
        /// isInitialSync decides between overwriting and adding to the stored value, and
        /// updateUserStatus redirects to the active counts. Returns true if any object was saved. A
        /// failing row is logged and the loop moves on.
        /// </summary>
        private bool UpdateResults(IQueryable<object> query, bool isBackLink, bool isInitialSync, bool updateUserStatus = false)
        {
            var isUpdated = false;
            using (var session = DBService.GetSession())
            {
                // dynamic is needed because the rows are anonymous types with differently named
                // keys. Member access is resolved at run time, and a wrong key name fails only
                // that row.
                foreach (dynamic mailBox in query)
                {
                    try
                    {
                        var directoryLinkType = (DirectoryLinkType)DirectoryLinkType.Parse(mailBox.SetKey.associationType);

                        var objectId = Guid.Empty;
                        DirectoryObjectType objectType;
                        var propertyName = String.Empty;

                        if (isBackLink)
                        {
                            objectId = (Guid)mailBox.SetKey.targetObjectId;
                            objectType = (DirectoryObjectType)DirectoryObjectType.Parse(mailBox.SetKey.targetObjectType);
                            propertyName = directoryLinkType.backLinkProperty;
                        }
                        else
                        {
                            objectId = (Guid)mailBox.SetKey.sourceObjectId;
                            objectType = (DirectoryObjectType)DirectoryObjectType.Parse(mailBox.SetKey.sourceObjectType);
                            propertyName = directoryLinkType.forwardLinkProperty;
                        }

                        // Only the Member and Owner forward properties have active counterparts;
                        // rows of every other link type are skipped.
                        if (updateUserStatus)
                        {
                            if (propertyName == DirectoryLinkType.Member.forwardLinkProperty)
                                propertyName = "activeMembers";
                            else if (propertyName == DirectoryLinkType.Owner.forwardLinkProperty)
                                propertyName = "activeOwners";
                            else
                                continue;
                        }

                        // Rows whose object cannot be loaded are skipped without logging.
                        var directoryObject = O365ObjectsUtil.GetObject(tenantId, objectId, objectType);

                        if (directoryObject != null)
                        {
                            dynamic accumulatedCount = mailBox.Count;

                            // Incremental example: stored 10 plus summed weight -3 gives 7. Stored
                            // 2 plus -5 gives -3, which the next step clamps to 0. On a full
                            // recount the grouped count replaces the stored value.
                            if (!isInitialSync)
                            {
                                int previousCount = (int)objectType.properties[propertyName].GetValue(directoryObject);
                                accumulatedCount += previousCount;
                            }

                            if (accumulatedCount < 0)
                                accumulatedCount = 0;

                            // The attribute is checked after the count is computed; without
                            // attribute info the property is not written and the object is not
                            // saved.
                            var attribute = AttributesCache.GetAttributeInfo(objectType.classType.FullName, propertyName, false);
                            if (attribute == null)
                            {
                                continue;
                            }

                            objectType.properties[propertyName].SetValue(directoryObject, accumulatedCount);

                            DBService.Update(directoryObject, true);
                            // The change is recorded under that single property name after the
                            // object has been saved.
                            ChangeTrackPuRule.AddToChangeTrack(directoryObject, new List<string>() { propertyName });
                            isUpdated = true;
                        }
                    }
                    catch (Exception exception)
                    {
                        Zalmevan.Common.Utils.Log.Exception(exception);
                    }
                }
            }
            return isUpdated;
        }
    }
}
