/*
 * Takes a monthly snapshot of each group's member list per tenant and stores a new row only when
 * membership differs from the latest stored snapshot. SetMonthlyGroupMembersChange folds the
 * tenant's group-member view rows into one record per group, all stamped with one UTC time. It
 * asks GetPreviousRow for the newest earlier snapshot and drops groups whose member ids match it
 * per CheckForChanges, then bulk inserts the rest. GroupMemberSyncMonthly drives this: Initialize
 * runs a catch-up pass unless the cache records a sync in the current month, and a one-shot timer
 * fires Start at the next UTC month start, which processes every tenant, records the sync time and
 * schedules the next fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using NHibernate.Criterion;
using Zalmevan.Common.Utils;

using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Mgmt.Functions
{
    /// <summary>
    /// One stored snapshot row whose identity is tenantId, groupId and SyncTime; MembersId and
    /// MembersUpn hold JSON text of the two lists and are rebuilt whenever the lists grow in
    /// SetMonthlyGroupMembersChange.
    /// </summary>
    public class GroupMembersChangesMonthly
    {
        public virtual int tenantId
        { get; set; }
        public virtual Guid groupId
        { get; set; }
        public virtual DateTime SyncTime
        { get; set; }
        public virtual string MembersUpn
        { get; set; }
        public virtual string MembersId
        { get; set; }
        public virtual List<Guid> MembersIdList
        { get; set; }
        public virtual List<string> MembersUpnList
        { get; set; }

        public override bool Equals(Object obj)
        {
            // A null argument yields false because the null-conditional gives a null int? that
            // never equals tenantId, and && then stops before the later unguarded accesses.
            GroupMembersChangesMonthly objGroupMembersChangesMonthly = (GroupMembersChangesMonthly)obj;
            return (tenantId == objGroupMembersChangesMonthly?.tenantId) && (groupId == objGroupMembersChangesMonthly.groupId) && (SyncTime == objGroupMembersChangesMonthly.SyncTime);
            
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields Equals compares, joined with '|' into one string, so
            // equal rows give equal strings and equal hashes.
            List<dynamic> hashCodeValueList = new List<dynamic>() { tenantId, groupId,SyncTime };
            string hashCodeStringValue = string.Join("|", hashCodeValueList); 
            return hashCodeStringValue.GetHashCode();
        }


        public static bool SetMonthlyGroupMembersChange(int tenantId)
        {
            // One timestamp shared by every record built in this pass, so all snapshots from one
            // run carry the same SyncTime.
            DateTime currentTime = DateTime.UtcNow;

            List<Order> ordinalNum = new List<Order>()
            {
                Order.Desc("groupId")
            };

            SimpleExpression tenantFilter = Restrictions.Eq("tenantId", tenantId);

            // Ordering by groupId keeps a group's rows together, though the grouping below relies
            // on the dictionary, not on this order.
            IEnumerable<GroupMembersView> groupMembersViewList = Zalmevan.ProductCore.Persistence.DBService.FetchDatabaseItems<Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.GroupMembersView>(tenantFilter, ordinalNum, 1000);
            Dictionary<Guid,GroupMembersChangesMonthly> TempDict = new Dictionary<Guid, GroupMembersChangesMonthly>();

            
            foreach (GroupMembersView groupMember in groupMembersViewList)
            {
                // A group's first row creates its record; later rows append the id and UPN, and
                // both JSON strings are reserialized after every append so they always match the
                // lists.
                if(TempDict.NotContainsKey(groupMember.groupId))
                {
                    GroupMembersChangesMonthly groupMembersMonthly = new GroupMembersChangesMonthly();
                    groupMembersMonthly.tenantId = groupMember.tenantId;
                    groupMembersMonthly.groupId = groupMember.groupId;
                    groupMembersMonthly.SyncTime = currentTime;
                    groupMembersMonthly.MembersIdList = new List<Guid> { groupMember.memberId };
                    groupMembersMonthly.MembersUpnList = new List<string> { groupMember.userPrincipalName };
                    groupMembersMonthly.MembersUpn = groupMembersMonthly.MembersUpnList.ToJsonString();
                    groupMembersMonthly.MembersId = groupMembersMonthly.MembersIdList.ToJsonString();
                    TempDict.Add(groupMember.groupId,groupMembersMonthly);
                }
                else
                {
                    GroupMembersChangesMonthly TempMember = TempDict[groupMember.groupId];
                    TempMember.MembersIdList.Add(groupMember.memberId);
                    TempMember.MembersUpnList.Add(groupMember.userPrincipalName);
                    TempMember.MembersUpn = TempMember.MembersUpnList.ToJsonString();
                    TempMember.MembersId = TempMember.MembersIdList.ToJsonString();
                }
            }

            // Keys are collected first and removed after the loop because removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            List<Guid> KeysToRemove = new List<Guid>();
            foreach (KeyValuePair<Guid, GroupMembersChangesMonthly> member in TempDict)
            {
                List<Guid>? groupMembersMonthlyList = GetPreviousRow(member.Value);
                // A group with no earlier snapshot (null) is always kept, so its first pass
                // inserts a row.
                if(groupMembersMonthlyList != null)
                {
                    if (!CheckForChanges(groupMembersMonthlyList, member.Value.MembersIdList))
                        KeysToRemove.Add(member.Key);
                }
            }
            KeysToRemove.ForEach(obj =>
            {
                TempDict.Remove(obj);
            });
            

            // Only new or changed groups remain here; the insert result is what the method
            // returns.
            bool isSuccessfullInserted = Zalmevan.ProductCore.Persistence.DBService.BulkInsert(TempDict.Values.ToList(),true);

            return isSuccessfullInserted;
        }

        public static List<Guid>? GetPreviousRow(GroupMembersChangesMonthly groupMembersMonthly)
        {
            // Matches the same tenant and group with SyncTime at or before the new snapshot's
            // time; sorting by SyncTime descending makes the first item the most recent such row.
            // It runs before BulkInsert, so this pass's rows are not yet stored.
            ICriterion pFilter = Restrictions.And(Restrictions.And(Restrictions.Eq("tenantId", groupMembersMonthly.tenantId), Restrictions.Eq("groupId", groupMembersMonthly.groupId)), Restrictions.Le("SyncTime", groupMembersMonthly.SyncTime));
            GroupMembersChangesMonthly? result = Zalmevan.ProductCore.Persistence.DBService.FetchDatabaseFirstItem<GroupMembersChangesMonthly>(pFilter, new List<Order> { Order.Desc("SyncTime") });
            // Null when no row matches.
            return result?.MembersIdList;
            
        }

        public static bool CheckForChanges(List<Guid> list1,List<Guid> list2)
        {
            // Builds the symmetric difference, ids in either list but not the other; Except works
            // as a set, so [A,B] vs [B,A] gives false, while [A] vs [A,C] gives true because C is
            // left over.
            List<Guid> Diff1 = list1.Except(list2).ToList();
            Diff1.AddRange(list2.Except(list1).ToList());
            return Diff1.Count>0;
        }
    }

    /// <summary>
    /// Schedules the monthly pass; the cache entry under key holds the last sync time, so a restart
    /// within the same month does not repeat it.
    /// </summary>
    public class GroupMemberSyncMonthly
    {
        public static DateTime lastSyncTime = new DateTime();
        public static string key = "O365-GroupMemberSyncMonthly";
        private static Timer _timer;

        public static void Initialize()
        {
            try
            {
                bool alreadyExists = true;
                DateTime creationTime = DateTime.UtcNow;
                // On the very first start the key is seeded with the current time and
                // alreadyExists is cleared, so the check below falls through and a pass runs
                // immediately.
                if(!Zalmevan.ProductCore.Essentials.Caching.CacheManager.HasKey(key))
                {
                    Zalmevan.ProductCore.Essentials.Caching.CacheManager.Put(key, creationTime, true);
                    alreadyExists = false;
                }
                ScheduleFire();
                lastSyncTime = Zalmevan.ProductCore.Essentials.Caching.CacheManager.Get<DateTime>(key);
                // Skips the catch-up only when a sync is recorded on or after the first day of the
                // current UTC month: a last sync on 1 March with now 20 March returns, while a
                // last sync on 28 February runs Start now.
                if (alreadyExists && lastSyncTime >= new DateTime(creationTime.Year, creationTime.Month, 1))
                    return;
                Start(null);

            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
            }
        }

        public static void ScheduleFire()
        { 
            DateTime currentTime = DateTime.UtcNow;
            // First instant of the next UTC month: 15 March 10:00 gives 1 April 00:00, about 16.6
            // days away; AddMonths carries December into January of the next year.
            DateTime nextInterval = new DateTime(currentTime.Year, currentTime.Month, 1).AddMonths(1);
            TimeSpan timeRemaining = nextInterval - currentTime;
            // One-shot timer with an infinite period; each run schedules the next. Any earlier
            // timer is disposed before the field is replaced, so only the newest one remains.
            _timer?.Dispose();
            _timer = new Timer(Start, null, timeRemaining, Timeout.InfiniteTimeSpan);
            Log.Info($"Group member/owner monthly Snapshot successfuly scheduled at {nextInterval}");
        }

        private static double GetNextInterval(DateTime currentTime)
        {
            DateTime nextInterval = new DateTime(currentTime.Year, currentTime.Month, 1).AddMonths(1);
            TimeSpan timeRemaining = nextInterval - currentTime;
            return timeRemaining.TotalMilliseconds;
        }

        /// <summary>
        /// Timer callback that ignores state. UpdateForTenant catches per tenant, so one tenant's
        /// failure does not stop the rest; the cache is written only after the loop, and
        /// ScheduleFire then replaces the timer, including the one Initialize created before
        /// calling this.
        /// </summary>
        public static void Start(object? state)
        {
            Zalmevan.Common.Utils.Log.Info($"Group member/owner monthly Snapshot successfuly fires at {DateTime.UtcNow}");
            List<int> tenantIdList = Zalmevan.ProductCore.Essentials.Caching.ScopeInfoCache<Zalmevan.Office365.Operations.Setup.Tenant.TenantInfo>.GetAllScopeIds(true);
            foreach (int tenantId in tenantIdList)
            {
                UpdateForTenant(tenantId);
            }
            lastSyncTime = DateTime.UtcNow;
            Zalmevan.ProductCore.Essentials.Caching.CacheManager.Put(key, lastSyncTime, true);
            ScheduleFire();
        }

        public static void Stop()
        {
            // Disposes the timer without clearing the field; a later ScheduleFire disposes it
            // again and creates a new one.
            _timer?.Dispose();
        }

        public static void UpdateForTenant(int taskId)
        {
            try
            {
                // Members and owners share one try, so an exception in the members pass skips the
                // owners pass for that tenant.
                GroupMembersChangesMonthly.SetMonthlyGroupMembersChange(taskId);
                GroupOwnersChangesMonthly.SetMonthlyGroupOwnersChange(taskId);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }
}
