/*
 * Builds per-tenant Azure report data in the database through NHibernate. CrunchSubscribedSku adds
 * up one day's subscribed-SKU unit counts into a single summary row and replaces any earlier
 * summary for that tenant and date. It then has CacheSubscribedSku put every SKU row of that day
 * into the cache. UpdateAdminInfoV2 and UpdateAdminInfo rebuild directory role bit flags: they
 * read role memberships sorted by member, clear the existing flags, write freshly built flags for
 * each member and record changes through ChangeTrackPuRule, including objects whose roles are
 * gone. Failures are logged, not thrown, and the admin methods report them by returning false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping;
using NHibernate.Transform;
using IQuery = NHibernate.IQuery;
using ISession = NHibernate.ISession;

namespace Zalmevan.Office365.Operations.Reporter.Azure {
  public class DataCruncher {
    public static void Do(int tenantId) {
    }

    /// <summary>
    /// Returns the summary row. Any exception is logged and swallowed. The caller then gets either
    /// the empty SubscribedSku created first or, if the failure came after the query, the partly
    /// filled record, and the cache is not refreshed.
    /// </summary>
    public static SubscribedSku CrunchSubscribedSku(int tenantId, DateTime date) {
      var skuRecord = new SubscribedSku();
      try {
        // Each Sum is aliased to the property name it came from, so AliasToBeanResultTransformer
        // can copy the totals straight into a SubscribedSku.
        var proj = Projections.ProjectionList()
          .Add(Projections.Alias(Projections.Sum("ActiveUnits"), "ActiveUnits"))
          .Add(Projections.Alias(Projections.Sum("ConsumedUnits"), "ConsumedUnits"))
          .Add(Projections.Alias(Projections.Sum("SuspendedUnits"), "SuspendedUnits"))
          .Add(Projections.Alias(Projections.Sum("WarningUnits"), "WarningUnits"));
        using (var session = DBService.GetSession()) {
          // Only rows with ActiveUnits above zero that are not summaries are summed, so an earlier
          // summary row never adds to the new one. Example: SKUs with ActiveUnits 25, 10 and 0 and
          // ConsumedUnits 20, 3 and 0 give a summary of 35 active and 23 consumed; the third row
          // is left out.
          IList<SubscribedSku> result = session.CreateCriteria<SubscribedSku>()
            .SetProjection(proj)
            .Add(Restrictions.Eq("tenantId", tenantId))
            .Add(Restrictions.Eq("date",date))
            .Add(Restrictions.Gt("ActiveUnits",0))
            .Add(Restrictions.Or(Restrictions.IsNull("isSummaryValue"), Restrictions.Eq("isSummaryValue", false)))
            .SetResultTransformer(new AliasToBeanResultTransformer(typeof(SubscribedSku)))
            .List<SubscribedSku>();
          // An aggregate projection with no grouping yields one row, and that row becomes the base
          // of the summary record.
          skuRecord = result[0];
          // The projection fills only the unit totals, so the identifying fields are set by hand.
          // The isSummaryValue flag set here is what the query above excludes and the delete below
          // targets.
          skuRecord.tenantId = tenantId;
          skuRecord.date = date;
          skuRecord.skuObjectId = new Guid().ToString();
          skuRecord.SkuPartNumber = skuRecord.SubscriptionFriendlyName = "SUMMARY";
          skuRecord.isSummaryValue = true;
          // Existing summary rows for this tenant and date are deleted before the insert, so a
          // rerun for the same day replaces the summary instead of adding a second one.
          session.CreateQuery("delete from SubscribedSku where tenantId = :t and date = :d and isSummaryValue = true")
            .SetParameter("t", tenantId).SetParameter("d", date).ExecuteUpdate();
          DBService.Insert(skuRecord);
        }
        // Runs after the insert, so the cached list includes the new summary row.
        CacheSubscribedSku(tenantId, date);
      }
      catch (Exception e) {
        Log.Exception(e);
      }
      return skuRecord;
    }

    /// <summary>
    /// Reads all SKU rows for the tenant and date, the summary row included, and stores them with
    /// the date under a tenant-scoped cache key. On failure it logs and returns a bare object
    /// instead of the dictionary; CrunchSubscribedSku ignores the return value.
    /// </summary>
    private static object CacheSubscribedSku(int tenantId, DateTime date) {
      try {
        var proj = Projections.ProjectionList()
          .Add(Projections.Property("SubscriptionFriendlyName"))
          .Add(Projections.Property("capabilityStatus"))
          .Add(Projections.Property("ActiveUnits"))
          .Add(Projections.Property("ConsumedUnits"))
          .Add(Projections.Property("SuspendedUnits"))
          .Add(Projections.Property("WarningUnits"));
        using var session = DBService.GetSession();
        // With a multi-property projection, each list element is an object array holding the six
        // values in projection order, friendly name first.
        IList<object> result = session.CreateCriteria<SubscribedSku>()
          .SetProjection(proj)
          .Add(Restrictions.Eq("tenantId", tenantId))
          .Add(Restrictions.Eq("date", date))
          .List<object>();
        var data = new Dictionary<string, object> {
          ["date"] = date,
          ["data"] = result
        };
        // Example: tenant 42 is cached under "42-o365-report-db-azure-subscribedSku". The date is
        // only in the value, so a later call for another date overwrites that entry.
        CacheManager.Put($"{tenantId}-o365-report-db-azure-subscribedSku", data);
        return data;
      }
      catch (Exception e) {
        Log.Exception(e);
      }
      return new object();
    }

    /// <summary>
    /// Rebuilds role flags for users, service principals and groups, one type at a time, each in
    /// its own session and transaction. If a type throws, the method logs and returns false at
    /// once. Later types are then skipped and CompleteRecomputingAdminCache is not reached, while
    /// types finished earlier stay committed.
    /// </summary>
    public static bool UpdateAdminInfoV2(int tenantId) {
      // Maps each directory object type id to the entity whose table holds its flags. The same id
      // is the type filter on DirectoryRoleMemberView.
      var typeTables = new Dictionary<int, Type>();
      typeTables.Add(DirectoryObjectType.User.id, typeof(User));
      typeTables.Add(DirectoryObjectType.ServicePrincipal.id, typeof(ServicePrincipal));
      typeTables.Add(DirectoryObjectType.Group.id, typeof(Group));

      foreach (int type in typeTables.Keys) {
        try {
          // Get memberId of DirectoryRoleMember table
          var proj = Projections.ProjectionList()
            .Add(Projections.Property("memberId"))
            .Add(Projections.Property("roleTemplateId"))
            .Add(Projections.Property("roleName"));
          IList<object> result;

          using (var session = DBService.GetSession()) {
            // Sorting by memberId puts all role rows of one member next to each other. The
            // grouping loop below depends on that to flush each member exactly once.
            result = session.CreateCriteria<DirectoryRoleMemberView>()
              .SetProjection(proj)
              .Add(Restrictions.Eq("tenantId", tenantId))
              .Add(Restrictions.Eq("type", type))
              .AddOrder(Order.Asc("memberId"))
              .List<object>();
          }

          // These accumulators hold one member's flags while its rows are read and are cleared
          // after each flush.
          var lastMemberId = Guid.Empty;
          var roleBits = new BitArrayDynamic<DirectoryRoleTemplatesInfo>();
          var roleMgmtBits = new BitArrayDynamic<DirectoryRoleTemplatesInfo>();
          var roleNonMgmtBits = new BitArrayDynamic<DirectoryRoleTemplatesInfo>();
          var isFullAdmin = false;

          using (var session = DBService.GetSession()) {
            // midRemaining collects objects that carry non-empty role flags before this run.
            // Members found in the role rows are removed from it, so whoever is left has lost
            // every role.
            List<Guid> midRemaining = new List<Guid>();
            try {
              // This read must come before the reset update below, because that update clears the
              // very flags this query filters on. If the read fails, the list stays empty and no
              // removals are tracked.
              var mids = session.CreateCriteria(typeTables[type]);
              mids.Add(Restrictions.Eq("tenantId", tenantId));
              mids.Add(Restrictions.Not(Restrictions.Eq("roleFlags", new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()))));
              mids.Add(Restrictions.Not(Restrictions.Eq("roleFlags", null)));
              var midsProj = Projections.ProjectionList();
              // Grouping on objectId returns each object id once.
              midsProj.Add(Projections.GroupProperty("objectId"));
              mids.SetProjection(midsProj);
              midRemaining = mids.List<Guid>().ToList(); //toList is needed for deepcopy
            } catch (Exception e) {
              Log.Exception(e);
            }
            using (var transaction = session.BeginTransaction()) {
              Guid? lastUpdated = null;
              var sql = "";
              // isFullAdmin is still false here, so this first statement clears the flags, and for
              // users isAdmin, on every row of the tenant that had any flag set. Members that
              // still hold roles are rewritten by the loop in the same transaction. The else
              // branch writes no isAdmin column.
              if (type == DirectoryObjectType.User.id) sql = $"update {DirectoryObject.DirectoryObject.GetTableName(typeTables[type])} set {("isAdmin").CamelCaseToUnderscroreCase()}= {isFullAdmin}, {"managementRoleFlags".CamelCaseToUnderscroreCase()}='{new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()).ToBitString()}', {"nonManagementRoleFlags".CamelCaseToUnderscroreCase()} = '{new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()).ToBitString()}', {"roleFlags".CamelCaseToUnderscroreCase()} = '{new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()).ToBitString()}' where {"tenantId".CamelCaseToUnderscroreCase()}={tenantId} and {"roleFlags".CamelCaseToUnderscroreCase()} != '{new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()).ToBitString()}'";
              else sql = $"update {DirectoryObject.DirectoryObject.GetTableName(typeTables[type])} set  {"managementRoleFlags".CamelCaseToUnderscroreCase()}='{new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()).ToBitString()}', {"nonManagementRoleFlags".CamelCaseToUnderscroreCase()} = '{new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()).ToBitString()}', {"roleFlags".CamelCaseToUnderscroreCase()} = '{new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()).ToBitString()}' where {"tenantId".CamelCaseToUnderscroreCase()}={tenantId} and {"roleFlags".CamelCaseToUnderscroreCase()} != '{new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()).ToBitString()}'";

              // An empty flag set used as the comparison base: a member whose accumulated flags
              // differ from it holds at least one role.
              var initialRecord = (BitArray)new BitArrayDynamic<DirectoryRoleTemplatesInfo>();
              var initialQuery = session.CreateSQLQuery(sql);
              var initialUpdated = initialQuery.ExecuteUpdate();

              Log.Info("Updated Admin Data: " + initialUpdated);
              foreach (object[] row in result) {
                var memberId = (System.Guid)row[0];
                var roleTemplateId = (System.Guid)row[1];
                // Guid.Empty marks that no member has been read yet, so the first row starts a
                // group instead of flushing one.
                if (lastMemberId == Guid.Empty) {
                  lastMemberId = memberId;
                }

                // A new memberId means the previous member's rows are complete. That member is
                // dropped from midRemaining, checked for admin status, handed to change tracking,
                // written with one update, and then the accumulators are reset.
                if (lastMemberId != memberId) {
                  if (midRemaining.Contains(lastMemberId)) midRemaining.Remove(lastMemberId);
                  // Only users get isAdmin. For service principals and groups it stays false, so
                  // SetAdminStatus below is never called for them.
                  if (!roleBits.bitArray.CheckBitArrayEquality(initialRecord) && type == DirectoryObjectType.User.id) isFullAdmin = true;

                  Dictionary<string, object> dcsd = new Dictionary<string, object>() {
                    {"tenantId", tenantId},
                    {"objectId", lastMemberId},
                  };

                  Dictionary<string, object> cs = new Dictionary<string, object>() {
                    {"roleFlags", roleBits},
                    {"managementRoleFlags", roleMgmtBits},
                    {"nonManagementRoleFlags", roleNonMgmtBits},
                  };
                  if (type == DirectoryObjectType.User.id) cs["isAdmin"] = isFullAdmin;
                    
                  // Change tracking receives the member's new values before its row is updated.
                  ChangeTrackPuRule.CheckForChangeTrack(AuditDataModule.AdministratorsReport, typeTables[type], dcsd, cs);
                  if (type == DirectoryObjectType.User.id) sql = $"update {DirectoryObject.DirectoryObject.GetTableName(typeTables[type])} set {"managementRoleFlags".CamelCaseToUnderscroreCase()}='{roleMgmtBits.bitArray.ToBitString()}', {"nonManagementRoleFlags".CamelCaseToUnderscroreCase()} = '{roleNonMgmtBits.bitArray.ToBitString()}', {"roleFlags".CamelCaseToUnderscroreCase()} = '{roleBits.bitArray.ToBitString()}' , {"isAdmin".CamelCaseToUnderscroreCase()} = {isFullAdmin} where {"objectId".CamelCaseToUnderscroreCase()} = '{lastMemberId}'";
                  else sql = $"update {DirectoryObject.DirectoryObject.GetTableName(typeTables[type])} set {"managementRoleFlags".CamelCaseToUnderscroreCase()}='{roleMgmtBits.bitArray.ToBitString()}', {"nonManagementRoleFlags".CamelCaseToUnderscroreCase()} = '{roleNonMgmtBits.bitArray.ToBitString()}', {"roleFlags".CamelCaseToUnderscroreCase()} = '{roleBits.bitArray.ToBitString()}' where {"objectId".CamelCaseToUnderscroreCase()} = '{lastMemberId}'";

                  var query = session.CreateSQLQuery(sql);
                  query.ExecuteUpdate();
                  // Only members found to be admins are passed to UserIdCache; nothing is sent for
                  // non-admins here.
                  if (isFullAdmin) UserIdCache.SetAdminStatus(tenantId, lastMemberId);

                  lastMemberId = memberId;
                  roleBits.SetAll(false);
                  roleMgmtBits.SetAll(false);
                  roleNonMgmtBits.SetAll(false);
                  isFullAdmin = false;
                }

                // Flags are indexed from the high end. Example: with a length of 64 and maskIndex
                // 3, index 60 is set. A template missing from Items sets index 63, the last bit.
                // managementRoleFlag 1 also sets the bit in the management set, 0 sets it in the
                // non-management set, and any other value sets it in neither.
                var roleNo = roleBits.bitArray.Length;
                if (DirectoryRoleTemplatesInfo.Items.ContainsKey(roleTemplateId)) {
                  roleBits.Set(roleNo - DirectoryRoleTemplatesInfo.Items[roleTemplateId].maskIndex - 1, true);
                  if (DirectoryRoleTemplatesInfo.Items[roleTemplateId].managementRoleFlag == 1) roleMgmtBits.Set(roleNo - DirectoryRoleTemplatesInfo.Items[roleTemplateId].maskIndex - 1, true); else if (DirectoryRoleTemplatesInfo.Items[roleTemplateId].managementRoleFlag == 0) roleNonMgmtBits.Set(roleNo - DirectoryRoleTemplatesInfo.Items[roleTemplateId].maskIndex - 1, true);
                } else {
                  roleBits.Set(roleNo - 1, true);
                }
                // lastUpdated remembers the final member, whose group the loop never flushes
                // because no later memberId follows.
                lastUpdated = memberId;
              }
              // For users, the final member's admin state is decided here, after the loop.
              if (!roleBits.bitArray.CheckBitArrayEquality(initialRecord) && type == DirectoryObjectType.User.id) isFullAdmin = true;
              
              // lastUpdated is null only when no role rows were read. In that case nothing beyond
              // the reset is written for this type.
              if (lastUpdated != null) {
                if (midRemaining.Contains((Guid)lastUpdated)) midRemaining.Remove((Guid)lastUpdated);

                Dictionary<string, object> dcsd = new Dictionary<string, object>() {
                  {"tenantId", tenantId},
                  {"objectId", lastUpdated},
                };

                Dictionary<string, object> cs = new Dictionary<string, object>() {
                  {"roleFlags", roleBits},
                  {"managementRoleFlags", roleMgmtBits},
                  {"nonManagementRoleFlags", roleNonMgmtBits},
                };
                if (type == DirectoryObjectType.User.id) {
                  cs["isAdmin"] = isFullAdmin;
                  sql = $"update {DirectoryObject.DirectoryObject.GetTableName(typeTables[type])} set {"managementRoleFlags".CamelCaseToUnderscroreCase()}='{roleMgmtBits.bitArray.ToBitString()}', {"nonManagementRoleFlags".CamelCaseToUnderscroreCase()} = '{roleNonMgmtBits.bitArray.ToBitString()}', {"roleFlags".CamelCaseToUnderscroreCase()} = '{roleBits.bitArray.ToBitString()}' , {"isAdmin".CamelCaseToUnderscroreCase()} = {isFullAdmin} where {"objectId".CamelCaseToUnderscroreCase()} = '{lastUpdated}'";
                    if (isFullAdmin) UserIdCache.SetAdminStatus(tenantId, lastUpdated);
                }
                else sql = $"update {DirectoryObject.DirectoryObject.GetTableName(typeTables[type])} set {"managementRoleFlags".CamelCaseToUnderscroreCase()}='{roleMgmtBits.bitArray.ToBitString()}', {"nonManagementRoleFlags".CamelCaseToUnderscroreCase()} = '{roleNonMgmtBits.bitArray.ToBitString()}', {"roleFlags".CamelCaseToUnderscroreCase()} = '{roleBits.bitArray.ToBitString()}' where {"objectId".CamelCaseToUnderscroreCase()} = '{lastUpdated}'";
                ChangeTrackPuRule.CheckForChangeTrack(AuditDataModule.AdministratorsReport, typeTables[type], dcsd, cs);
                session.CreateSQLQuery(sql).ExecuteUpdate();
              }


              // The reset and every per-member update commit together; an exception before this
              // point leaves the transaction uncommitted.
              transaction.Commit();
            }
            
            // Runs after the commit and outside the transaction. Each object that had flags before
            // but has no role rows now is recorded through AddToChangeTrack with empty flag sets,
            // and isAdmin false for users. One empty instance fills all three flag entries.
            foreach (var midRemain in midRemaining) {
              var initial = new BitArrayDynamic<DirectoryRoleTemplatesInfo>();
              Dictionary<string, object> dcsd = new Dictionary<string, object>() {
                {"tenantId", tenantId},
                {"objectId", midRemain},
              };
              Dictionary<string, object> cs = new Dictionary<string, object>() {
                {"roleFlags", initial},
                {"managementRoleFlags", initial},
                {"nonManagementRoleFlags", initial},
              };
              if (type == DirectoryObjectType.User.id) cs["isAdmin"] = false;
              ChangeTrackPuRule.AddToChangeTrack(AuditDataModule.AdministratorsReport, typeTables[type], dcsd, cs);
            }
          }
        } catch (Exception e) {
          Log.Exception(e);
          return false;
        }
      }
      // Reached only when all three types finish without an exception.
      UserIdCache.CompleteRecomputingAdminCache(tenantId);
      return true;
    }

    /// <summary>
    /// Performs the same rebuild as UpdateAdminInfoV2, but only for the User entity and only for
    /// role rows whose type is 0, in a single pass. Its statements go through CreateQuery with
    /// entity and property names instead of table and column names. isAdmin follows any set flag
    /// with no type check, and UserIdCache is not called. Any exception is logged and returns
    /// false.
    /// </summary>
    public static bool UpdateAdminInfo(int tenantId) {
      try {
        // Get memberId of DirectoryRoleMember table
        var proj = Projections.ProjectionList()
          .Add(Projections.Property("memberId"))
          .Add(Projections.Property("roleTemplateId"))
          .Add(Projections.Property("roleName"));
        IList<object> result;

        using (var session = DBService.GetSession()) {
          result = session.CreateCriteria<DirectoryRoleMemberView>()
            .SetProjection(proj)
            .Add(Restrictions.Eq("tenantId", tenantId))
            .Add(Restrictions.Eq("type", 0))
            .AddOrder(Order.Asc("memberId"))
            .List<object>();
        }

        var lastMemberId = Guid.Empty;
        var roleBits = new BitArrayDynamic<DirectoryRoleTemplatesInfo>(); 
        var roleMgmtBits = new BitArrayDynamic<DirectoryRoleTemplatesInfo>(); 
        var roleNonMgmtBits = new BitArrayDynamic<DirectoryRoleTemplatesInfo>(); 
        var isFullAdmin = false;

        using (var session = DBService.GetSession()) {
          List < Guid > midRemaining = new List<Guid>();
          try {
            var mids = session.CreateCriteria<User>();
            // Taken before the reset below, so it still sees the old flags.
            mids.Add(Restrictions.Not(Restrictions.Eq("roleFlags", new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()))));
            mids.Add(Restrictions.Not(Restrictions.Eq("roleFlags", null))); 
            mids.Add(Restrictions.Eq("tenantId", tenantId));
            var midsProj = Projections.ProjectionList();
            midsProj.Add(Projections.GroupProperty("objectId"));
            mids.SetProjection(midsProj);
            midRemaining = mids.List<Guid>().ToList(); //toList is needed for deepcopy
          } catch (Exception e) {
            Log.Exception(e);
          }
          using (var transaction = session.BeginTransaction()) {
            Guid? lastUpdated = null;
            // isFullAdmin is false at this point, so the reset marks every flagged user of the
            // tenant as non-admin before the loop rewrites the current members.
            var sql = $"update {"User"} set {"isAdmin"} = {isFullAdmin}, {"managementRoleFlags"}='{new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()).ToBitString()}', {"nonManagementRoleFlags"} = '{new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()).ToBitString()}', {"roleFlags"} = '{new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()).ToBitString()}' where {"tenantId"}={tenantId} and {"roleFlags"} != '{new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()).ToBitString()}'";

            var initialRecord = (BitArray)new BitArrayDynamic<DirectoryRoleTemplatesInfo>();
            var initialQuery = session.CreateQuery(sql);
            var initialUpdated = initialQuery.ExecuteUpdate();

            Log.Info("Updated Admin Data: " + initialUpdated);
            foreach (object[] row in result) {
              var memberId = (System.Guid)row[0];
              var roleTemplateId = (System.Guid)row[1];
              if (lastMemberId == Guid.Empty) {
                lastMemberId = memberId;
              }

              // This is the same flush as in UpdateAdminInfoV2: a changed memberId completes the
              // previous member, which is dropped from midRemaining, checked, tracked and updated.
              if (lastMemberId != memberId) {
                if (midRemaining.Contains(lastMemberId)) midRemaining.Remove(lastMemberId);
                // Every member in this query is a user, so any set bit makes it an admin.
                if (!roleBits.bitArray.CheckBitArrayEquality(initialRecord)) isFullAdmin = true;

                Dictionary<string, object> user = new Dictionary<string, object>() {
                  {"tenantId", tenantId},
                  {"objectId", lastMemberId},
                };

                Dictionary<string, object> objs = new Dictionary<string, object>() {
                  {"roleFlags", roleBits},
                  {"isAdmin", isFullAdmin},
                  {"managementRoleFlags", roleMgmtBits},
                  {"nonManagementRoleFlags", roleNonMgmtBits},
                };
                ChangeTrackPuRule.CheckForChangeTrack(AuditDataModule.AdministratorsReport, typeof(User), user, objs);
                sql = $"update {"User"} set {"managementRoleFlags"}='{roleMgmtBits.bitArray.ToBitString()}', {"nonManagementRoleFlags"} = '{roleNonMgmtBits.bitArray.ToBitString()}', {"roleFlags"} = '{roleBits.bitArray.ToBitString()}' , {"isAdmin"} = {isFullAdmin} where {"objectId"}='{lastMemberId}'";

                var query = session.CreateQuery(sql);
                query.ExecuteUpdate();

                lastMemberId = memberId;
                roleBits.SetAll(false);
                roleMgmtBits.SetAll(false);
                roleNonMgmtBits.SetAll(false);
                isFullAdmin = false;
              }

              // Bit indexing mirrors UpdateAdminInfoV2: the index is length minus maskIndex minus
              // one, or the last bit for a template not in Items.
              var roleNo = roleBits.bitArray.Length;
              if (DirectoryRoleTemplatesInfo.Items.ContainsKey(roleTemplateId)) {
                roleBits.Set(roleNo - DirectoryRoleTemplatesInfo.Items[roleTemplateId].maskIndex - 1, true);
                if (DirectoryRoleTemplatesInfo.Items[roleTemplateId].managementRoleFlag == 1) roleMgmtBits.Set(roleNo - DirectoryRoleTemplatesInfo.Items[roleTemplateId].maskIndex - 1, true); else if (DirectoryRoleTemplatesInfo.Items[roleTemplateId].managementRoleFlag == 0) roleNonMgmtBits.Set(roleNo - DirectoryRoleTemplatesInfo.Items[roleTemplateId].maskIndex - 1, true);
              } else {
                roleBits.Set(roleNo - 1, true);
              }
              lastUpdated = memberId;
            }
            // The final member is handled after the loop because no later memberId triggers its
            // flush.
            if (!roleBits.bitArray.CheckBitArrayEquality(initialRecord)) isFullAdmin = true;
            if (lastUpdated != null) {
              if (midRemaining.Contains((Guid)lastUpdated)) midRemaining.Remove((Guid)lastUpdated);

              Dictionary<string, object> user = new Dictionary<string, object>() {
                {"tenantId", tenantId},
                {"objectId", lastUpdated},
              };

              Dictionary<string, object> objs = new Dictionary<string, object>() {
                  {"roleFlags", roleBits},
                  {"isAdmin", isFullAdmin},
                  {"managementRoleFlags", roleMgmtBits},
                  {"nonManagementRoleFlags", roleNonMgmtBits},
                };
              ChangeTrackPuRule.CheckForChangeTrack(AuditDataModule.AdministratorsReport, typeof(User), user, objs);
              sql = $"update {"User"} set {"managementRoleFlags"}='{roleMgmtBits.bitArray.ToBitString()}', {"nonManagementRoleFlags"} = '{roleNonMgmtBits.bitArray.ToBitString()}', {"roleFlags"} = '{roleBits.bitArray.ToBitString()}', {"isAdmin"} = {isFullAdmin}  where {"objectId"}='{lastUpdated}'";
              session.CreateQuery(sql).ExecuteUpdate();
            }

            // Commits the reset together with all member updates.
            transaction.Commit();
          }

          // After the commit, users that had flags but no longer appear in the role rows are
          // tracked with empty flags and isAdmin false.
          foreach (var midRemain in midRemaining) {
            var initial = new BitArrayDynamic<DirectoryRoleTemplatesInfo>();
            Dictionary<string, object> user = new Dictionary<string, object>() {
              {"tenantId", tenantId},
              {"objectId", midRemain},
            };
            Dictionary<string, object> objs = new Dictionary<string, object>() {
              {"roleFlags", initial},
              {"isAdmin", false},
              {"managementRoleFlags", initial},
              {"nonManagementRoleFlags", initial},
            };
            ChangeTrackPuRule.AddToChangeTrack(AuditDataModule.AdministratorsReport, typeof(User), user, objs);
          }
        }
      } catch (Exception e) {
        Log.Exception(e);
        return false;
      }
      return true;
    }
  }
}
