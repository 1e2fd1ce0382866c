/*
 * Rebuilds the per-user subscription and license-plan tables, and each user's license bit masks,
 * from the JSON stored on licensed users. Both target tables are emptied first. Then four columns
 * of every licensed user are read in a single session. For each user, it inserts one
 * SubscriptionToUser row per skuId in assignedLicenses and one LicenseAssigned row per plan parsed
 * by AssignedPlanCollectionInfo, then writes two masks back to the user row with raw SQL. Tracker
 * events mark the start and the end, and the end event carries the number of users processed. Any
 * exception propagates to the caller; otherwise the method returns true.
 */
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Constants;

namespace Zalmevan.Office365.Operations.Reporter
{
    public class DirectoryPatchUtil
    {
        public static bool UpdateLicenseMaskForUsers()
        {
            Tracker.UpdateAppEvent("SubscriptionInfoUpdate", "Start");
            // The tables are cleared before the rebuild, so no rows remain for users who are no
            // longer licensed.
            DBService.DeleteTableData(typeof(SubscriptionToUser));
            DBService.DeleteTableData(typeof(LicenseAssigned));
            // The order of the projected properties sets the array indexes used below: 0 tenantId,
            // 1 objectId, 2 assignedLicenses, 3 assignedPlans.
            var projection = NHibernate.Criterion.Projections.ProjectionList()
            .Add(NHibernate.Criterion.Projections.Property("tenantId"))
            .Add(NHibernate.Criterion.Projections.Property("objectId"))
            .Add(NHibernate.Criterion.Projections.Property("assignedLicenses"))
            .Add(NHibernate.Criterion.Projections.Property("assignedPlans"));

            IList<object> users;
            using (ISession session = DBService.GetSession())
            {
                // Only users with isLicensed true are read. The list is materialized before the
                // session closes, and each later insert and update uses its own call or session.
                users = session.CreateCriteria<User>().SetProjection(projection).Add(Restrictions.Eq("isLicensed", true)).List<object>();
            }

            // Because the projection has several columns, NHibernate returns each row as an
            // object[].
            List<object[]> userLicenseReport = users.Cast<object[]>().ToList();

            foreach (object[] item in userLicenseReport)
            {
                int tenantId = (int)item[0];
                Guid userId = (Guid)item[1];
                // assignedLicenses must be a JSON array of objects that each carry a "skuId" key.
                // A missing key throws, and a bad Guid string fails in the Guid constructor. If
                // the array holds two entries, two SubscriptionToUser rows are inserted, and a
                // repeated skuId produces a repeated row.
                List<Dictionary<string, object>> assignedLicenses = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>((string)item[2]);
                var assignedLicensesIds = assignedLicenses.Select(item => new Guid(item["skuId"].ToString())).ToList();

                foreach (Guid assignedLicensesId in assignedLicensesIds)
                {
                    SubscriptionToUser SubscriptionToUser = new SubscriptionToUser(tenantId, userId, assignedLicensesId);
                    DBService.Insert(SubscriptionToUser);
                }

                object[] assignedPlansDetails = Newtonsoft.Json.JsonConvert.DeserializeObject<object[]>((string)item[3]);
                DataContracts.AssignedPlanCollectionInfo assignedPlansDetailObject = new DataContracts.AssignedPlanCollectionInfo(tenantId, assignedPlansDetails);
                foreach (Guid assignedPlanGuid in assignedPlansDetailObject.assignedPlans.Keys)
                {
                    LicenseAssigned assignedPlan = assignedPlansDetailObject.assignedPlans[assignedPlanGuid];
                    // The plan collection is built from the tenant and the plan JSON only, so the
                    // user id is stamped onto each plan before it is inserted.
                    assignedPlan.userId = userId;
                    DBService.Insert(assignedPlan);
                }

                using (ISession session = DBService.GetSession())
                {
                    // Column names pass through StringUtil.CamelCaseToUnderscroreCase, and both
                    // masks are cast to BitArray and rendered with ToVarbit. The row is matched on
                    // tenant id and object id.
                    string x = $"update {UserMap.tableName} set {StringUtil.CamelCaseToUnderscroreCase("licenseMask")} = {((System.Collections.BitArray)assignedPlansDetailObject.licenseValueMask).ToVarbit()}, {StringUtil.CamelCaseToUnderscroreCase("disabledLicenseMask")} = {((System.Collections.BitArray)assignedPlansDetailObject.disabledLicenses).ToVarbit()} where {StringUtil.CamelCaseToUnderscroreCase("tenantId")} ={tenantId} and {StringUtil.CamelCaseToUnderscroreCase("objectId")} ='{userId}';";
                    ISQLQuery query = session.CreateSQLQuery(x);
                    int updated = query.ExecuteUpdate();
                    // The logged count is the number of user rows the statement changed, 0 when no
                    // row matches.
                    Log.Info("Updated : " + updated + " :" + userId);
                }
            }

            // The count passed to the end event is the number of licensed users read, not the
            // number of rows inserted.
            Tracker.UpdateAppEvent("SubscriptionInfoUpdate", "End", userLicenseReport.Count);

            return true;
        }
    }
}
