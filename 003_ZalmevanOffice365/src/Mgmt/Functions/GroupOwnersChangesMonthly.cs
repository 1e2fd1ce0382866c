/*
 * Takes a monthly snapshot of each group's owner list per tenant, run after the member snapshot
 * for each tenant by GroupMemberSyncMonthly.UpdateForTenant. SetMonthlyGroupOwnersChange folds the
 * tenant's owner view rows into one record per objectId sharing one UTC SyncTime. It compares each
 * record's owner ids with the newest earlier stored snapshot from GetPreviousRow using
 * CheckForChanges, and bulk inserts only records that are new or changed. Equality and hashing use
 * tenantId, objectId and SyncTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NHibernate.Criterion;
using Zalmevan.Common.Utils;

using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Mgmt.Functions
{
    /// <summary>
    /// Stored owner snapshot row; OwnersId and OwnersUpn are JSON text of the two lists and are
    /// reserialized each time a list grows.
    /// </summary>
    public class GroupOwnersChangesMonthly
    {
        public virtual int tenantId
        { get; set; }
        public virtual Guid objectId
        { get; set; }
        public virtual DateTime SyncTime
        { get; set; }
        public virtual string OwnersUpn
        { get; set; }
        public virtual string OwnersId
        { get; set; }
        public virtual List<Guid> OwnersIdList
        { get; set; }
        public virtual List<string> OwnersUpnList
        { get; set; }

        public override bool Equals(Object obj)
        {
            GroupOwnersChangesMonthly objGroupOwnersChangesMonthly = (GroupOwnersChangesMonthly)obj;
            // A null argument gives false: the null-conditional yields a null int? that never
            // equals tenantId, and && stops before the unguarded accesses.
            return (tenantId == objGroupOwnersChangesMonthly?.tenantId) && (objectId == objGroupOwnersChangesMonthly.objectId) && (SyncTime == objGroupOwnersChangesMonthly.SyncTime);

        }

        public override int GetHashCode()
        {
            // Joins the three identity fields with '|' and hashes the string, matching the fields
            // Equals compares.
            List<dynamic> hashCodeValueList = new List<dynamic>() { tenantId, objectId, SyncTime };
            string hashCodeStringValue = string.Join("|", hashCodeValueList);
            return hashCodeStringValue.GetHashCode();
        }


        public static bool SetMonthlyGroupOwnersChange(int tenantId)
        {
            // Shared by every record of this pass, so one run stores one SyncTime.
            DateTime currentTime = DateTime.UtcNow;

            List<Order> ordinalNum = new List<Order>()
            {
                Order.Desc("objectId")
            };

            SimpleExpression tenantFilter = Restrictions.Eq("tenantId", tenantId);

            IEnumerable<GroupOwnersView> groupOwnersViewList = Zalmevan.ProductCore.Persistence.DBService.FetchDatabaseItems<Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.GroupOwnersView>(tenantFilter, ordinalNum, 1000);
            Dictionary<Guid, GroupOwnersChangesMonthly> TempDict = new Dictionary<Guid, GroupOwnersChangesMonthly>();


            foreach (GroupOwnersView groupOwner in groupOwnersViewList)
            {
                // A group's first row creates its record; later rows append to its lists and
                // refresh both JSON strings.
                if (TempDict.NotContainsKey(groupOwner.objectId))
                {
                    GroupOwnersChangesMonthly groupOwnersMonthly = new GroupOwnersChangesMonthly();
                    groupOwnersMonthly.tenantId = groupOwner.tenantId;
                    groupOwnersMonthly.objectId = groupOwner.objectId;
                    groupOwnersMonthly.SyncTime = currentTime;
                    groupOwnersMonthly.OwnersIdList = new List<Guid> { groupOwner.ownerId };
                    groupOwnersMonthly.OwnersUpnList = new List<string> { groupOwner.userPrincipalName };
                    groupOwnersMonthly.OwnersUpn = groupOwnersMonthly.OwnersUpnList.ToJsonString();
                    groupOwnersMonthly.OwnersId = groupOwnersMonthly.OwnersIdList.ToJsonString();
                    TempDict.Add(groupOwner.objectId, groupOwnersMonthly);
                }
                else
                {
                    GroupOwnersChangesMonthly TempOwner = TempDict[groupOwner.objectId];
                    TempOwner.OwnersIdList.Add(groupOwner.ownerId);
                    TempOwner.OwnersUpnList.Add(groupOwner.userPrincipalName);
                    TempOwner.OwnersUpn = TempOwner.OwnersUpnList.ToJsonString();
                    TempOwner.OwnersId = TempOwner.OwnersIdList.ToJsonString();
                }
            }
            // Removal waits until after enumeration, since changing a Dictionary during foreach
            // throws.
            List<Guid> KeysToRemove = new List<Guid>();
            foreach (KeyValuePair<Guid, GroupOwnersChangesMonthly> owner in TempDict)
            {
                List<Guid>? groupOwnersMonthlyList = GetPreviousRow(owner.Value);
                // With no earlier snapshot the record is kept, so a group's first pass always
                // stores a row.
                if (groupOwnersMonthlyList != null)
                {
                    if (!CheckForChanges(groupOwnersMonthlyList, owner.Value.OwnersIdList))
                        KeysToRemove.Add(owner.Key);
                }
            }
            KeysToRemove.ForEach(obj =>
            {
                TempDict.Remove(obj);
            });

            bool isSuccessfullInserted = Zalmevan.ProductCore.Persistence.DBService.BulkInsert(TempDict.Values.ToList(), true);

            return isSuccessfullInserted;
        }

        public static List<Guid>? GetPreviousRow(GroupOwnersChangesMonthly groupOwnersMonthly)
        {
            // Same tenant and objectId with SyncTime at or before this pass; descending SyncTime
            // makes the first item the latest one. This runs before BulkInsert, so this pass's
            // rows are not yet in the table.
            ICriterion pFilter = Restrictions.And(Restrictions.And(Restrictions.Eq("tenantId", groupOwnersMonthly.tenantId), Restrictions.Eq("objectId", groupOwnersMonthly.objectId)), Restrictions.Le("SyncTime", groupOwnersMonthly.SyncTime));
            GroupOwnersChangesMonthly? result = Zalmevan.ProductCore.Persistence.DBService.FetchDatabaseFirstItem<GroupOwnersChangesMonthly>(pFilter, new List<Order> { Order.Desc("SyncTime") });
            // Null when no earlier row exists.
            return result?.OwnersIdList;

        }

        public static bool CheckForChanges(List<Guid> list1, List<Guid> list2)
        {
            // True when the lists differ as sets: [A,B] vs [B,A,A] gives false, while [A,B] vs [A]
            // gives true since B is only in the first.
            List<Guid> Diff1 = list1.Except(list2).ToList();
            Diff1.AddRange(list2.Except(list1).ToList());
            return Diff1.Count > 0;
        }
    }
}
