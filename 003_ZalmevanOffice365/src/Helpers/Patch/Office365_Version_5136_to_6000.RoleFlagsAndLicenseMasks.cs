/*
 * Patch steps that fill per-user role flag bit arrays and license masks, each logging any
 * exception and returning false on failure. SetValuesForRoleFlagColumns reads role templates from
 * a config file and sizes the role bit array to the template count. It then streams directory role
 * membership rows sorted by tenant and member, groups consecutive rows of one member, and hands
 * each group to ComputeRoleFlags. ComputeRoleFlags turns template ids into bit positions, loads
 * the matching User and queues it in the shared updatedUsersList, which is bulk-saved in batches
 * of 100 and once more at the end.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Wrappers;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Office365.Operations.Reporter;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;

namespace Zalmevan.Office365.Helpers.Patch
{
    public partial class Office365_Version_5136_to_6000
    {
        public static bool SetValuesForRoleFlagColumns()
        {
            try
            {
                Log.Enabled("Executing getAdminRoleTemplateIdsFromRoleMemberView");

                // The membership rows below are read from this view, so it is created first when
                // absent.
                if (!DBService.CheckViewExists(DirectoryRoleMemberViewMap.viewName))
                {
                    DirectoryRoleMemberViewMap.CreateView();
                }

                var documentRoleTemplatesList = Plugin.Office365.ReadConfigFile<List<dynamic>>("DirectoryRoleTemplates.config", false);
                // Lengths are reset and then set before any BitArrayDynamic is built, because
                // ComputeRoleFlags reads the length back to place bits.
                BitArrayCustomUserType.BitArrayLength.Initialize();

                // The role bit array gets one bit per config entry, so a template's maskIndex must
                // be below this count for its bit position to stay in range.
                BitArrayCustomUserType.BitArrayLength.SetBitArrayLengthsByColumnName(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName, documentRoleTemplatesList.Count());

                Dictionary<Guid, long> templateIdMaskIndex = new Dictionary<Guid, long>();
                Dictionary<Guid, int> templateIdMangagementRoleFlag = new Dictionary<Guid, int>();
                string allTemplateIdsSortedByDisplayName = " ";

                foreach (var roleTemplate in documentRoleTemplatesList)
                {
                    Guid id = new Guid(roleTemplate["id"].Value);
                    // A repeated id appends its displayName to the string, and the later entry's
                    // maskIndex and managementRoleFlag overwrite the earlier ones, so both maps
                    // always hold the same keys.
                    if (templateIdMaskIndex.ContainsKey(id))
                    {
                        allTemplateIdsSortedByDisplayName += roleTemplate["displayName"].Value + " ";
                    }

                    templateIdMaskIndex[id] = roleTemplate["maskIndex"].Value;
                    templateIdMangagementRoleFlag[id] = (int)roleTemplate["managementRoleFlag"].Value;
                }

                var adminRoleTemplatesDict = new Dictionary<Guid, List<Guid>>();

                // Sorting by tenant and then by member keeps all rows of one member in one tenant
                // consecutive, which lets the loop hold just one member in the dictionary at a
                // time.
                var order = new List<Order>()
                {
                    Order.Asc("tenantId"),
                    Order.Asc("memberId"),
                    Order.Asc("roleTemplateId"),
                };
                // Starts at 1 only as a placeholder; the first row flushes an empty dictionary, so
                // this value is never used for a lookup.
                int tenantId = 1;

                foreach (DirectoryRoleMemberView memberView in DBService.FetchDatabaseItems<DirectoryRoleMemberView>(null, order, 1000))
                {
                    Guid memberId = memberView.memberId;
                    Guid roleTemplateId = memberView.roleTemplateId;
                    string userPrincipalName = memberView.userPrincipalName;
                    int tenant = memberView.tenantId;
                    // Keeps the tenant of the row before, which is the tenant of the member about
                    // to be flushed when a new member starts.
                    int previousTenantId = tenantId;
                    tenantId = tenant;

                    if (adminRoleTemplatesDict.ContainsKey(memberId))
                    {
                        if (adminRoleTemplatesDict[memberId].Contains(roleTemplateId))
                        {
                            Log.Enabled($"Duplicate role template id:{roleTemplateId} tried to get added in adminRoleTemplatesDict[{memberId}], userPrincipleName: {userPrincipalName}");
                        }
                        else
                        {
                            adminRoleTemplatesDict[memberId].Add(roleTemplateId);
                        }
                    }
                    else
                    {
                        // A new member has begun, so the previous member's collected roles are
                        // turned into flags with that member's tenant before the dictionary is
                        // cleared.
                        var isSuccess = ComputeRoleFlags(adminRoleTemplatesDict, templateIdMaskIndex, templateIdMangagementRoleFlag, previousTenantId);

                        if (!isSuccess)
                        {
                            return false;
                        }

                        adminRoleTemplatesDict.Clear();
                        adminRoleTemplatesDict.Add(memberId, new List<Guid>() { roleTemplateId });
                    }
                }

                // The last member never meets a following row, so it is flushed here with the
                // tenant of the final row.
                var isFlagsUpdated = ComputeRoleFlags(adminRoleTemplatesDict, templateIdMaskIndex, templateIdMangagementRoleFlag, tenantId);

                if (!isFlagsUpdated)
                {
                    return false;
                }

                // ComputeRoleFlags only saves at 100 queued users, so any remainder under 100 is
                // saved here.
                if (updatedUsersList.Count() > 0)
                {
                    var isUserUpdated = UpdateUserRoleFlagColumn(updatedUsersList);

                    if (!isUserUpdated)
                    {
                        return false;
                    }

                    updatedUsersList.Clear();
                }

                adminRoleTemplatesDict.Clear();

                // Refreshed after the user rows change so the view reflects the new flags.
                GroupMembersViewMap.RefreshViewData();
                Log.Info("Successfully set values for admin roles column");

                return true;
            }
            catch(Exception fatal_exception)
            {
                Log.Exception(fatal_exception);
                return false;
            }
        }


        public static bool SetValuesForLicenseMaskColumns()
        {
            try
            {
                // Resets bit array lengths before the license update, matching the reset done
                // before the role flags.
                BitArrayCustomUserType.BitArrayLength.Initialize();

                var isLicenseUpdated = DirectoryPatchUtil.UpdateLicenseMaskForUsers();
                if (!isLicenseUpdated)
                {
                    return false;
                }

                Log.Info("Successfully set values for license column");
                return true;
            }
            catch(Exception fatal_exception)
            {
                Log.Exception(fatal_exception);
                return false;
            }
        }


        public static bool SetDefaultBitArray(string column, Type type, int length, string tableName)
        {
            try
            {
                // Builds a string of length zeros, for example length 5 gives '00000'.
                var bitArray = "0".Repeat(length).ToString();
                // With no WHERE clause every row of the table gets the zeroed column.
                var query = $"UPDATE {tableName} SET {column} = '{bitArray}'";
                var _ = DBService.GetSession().CreateSQLQuery(query).ExecuteUpdate();
                return true;
            }
            catch(Exception fatal_exception)
            {
                Log.Exception(fatal_exception);
                return false;
            }
        }

        /// <summary>
        /// Returns false when a user lookup or bulk save throws, or when a save reports failure;
        /// users not found in the tenant are skipped without error.
        /// </summary>
        public static bool ComputeRoleFlags(Dictionary<Guid, List<Guid>> adminRoleTemplatesDict, Dictionary<Guid, long> templateIdMaskIndex, Dictionary<Guid, int> templateIdMangagementRoleFlag, int tenantId = 1)
        {
            // calculate the RoleFlags for each user; later it will be set in database; to reduce repeated operations
            try
            {
                foreach (Guid memberId in adminRoleTemplatesDict.Keys)
                {
                    // Bit positions count from the high end: with a length of 40, maskIndex 0 maps
                    // to position 39 and maskIndex 3 maps to position 36.
                    var roleFlagLength = BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength();
                    // All three arrays start cleared for each member, so roles from one member
                    // never carry over to the next.
                    BitArrayDynamic<DirectoryRoleTemplatesInfo> adminRoleFlags = new BitArrayDynamic<DirectoryRoleTemplatesInfo>(); // default 0
                    BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlag = new BitArrayDynamic<DirectoryRoleTemplatesInfo>();
                    BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlag = new BitArrayDynamic<DirectoryRoleTemplatesInfo>();

                    int adminRoleCount = 0;
                        
                    foreach (Guid roleTemplateId in adminRoleTemplatesDict[memberId])
                    {
                        // check if the roleTemplateId is not deprecated; if deprecated, this role will be excluded
                        if (templateIdMaskIndex.ContainsKey(roleTemplateId))
                        {
                            adminRoleFlags.Set(
                                roleFlagLength -((int)templateIdMaskIndex[roleTemplateId]) - 1, true);

                            // The lookup cannot miss, because this map was filled for every key of
                            // templateIdMaskIndex; values other than 1 or 0 set only the admin
                            // bit.
                            if (templateIdMangagementRoleFlag[roleTemplateId] == 1)
                            {
                                managementRoleFlag.Set(roleFlagLength - (int)templateIdMaskIndex[roleTemplateId] - 1, true);
                            }
                            else if(templateIdMangagementRoleFlag[roleTemplateId] == 0)
                            {
                                nonManagementRoleFlag.Set(roleFlagLength - (int)templateIdMaskIndex[roleTemplateId] - 1, true);
                            }
                        }
                        else
                        {
                            // A role template absent from the config still marks the member as an
                            // admin by setting the top position, the same bit that maskIndex 0
                            // uses.
                            adminRoleFlags.Set(roleFlagLength - 1, true);
                        }
                    }

                    var criteria = Restrictions.Conjunction()
                        .Add(Restrictions.Eq("tenantId", tenantId))
                        .Add(Restrictions.Eq("objectId", memberId));

                    // The member is matched by objectId within its tenant, so the same id in
                    // another tenant is a different user.
                    var userOject = DBService.FetchDatabaseFirstItem<User>(criteria);

                    if(userOject != null)
                    {
                        userOject.roleFlags = adminRoleFlags;
                        userOject.managementRoleFlags = managementRoleFlag;
                        userOject.nonManagementRoleFlags = nonManagementRoleFlag;

                        updatedUsersList.Add(userOject);

                        // updating the User Objects in a bulk
                        if (updatedUsersList.Count() >= 100)
                        {
                            // On failure the list is kept as it is and false goes up the chain,
                            // which stops SetValuesForRoleFlagColumns.
                            var isUserUpdated = UpdateUserRoleFlagColumn(updatedUsersList);
                            if (isUserUpdated)
                            {
                                updatedUsersList.Clear();
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception fatal_exception)
            {
                Log.Exception(fatal_exception);
                return false;
            }
        }


        public static bool UpgradeInstance()
        {
            try
            {
                // Any exception thrown while initializing is logged and turned into false.
                AzureAPIPermissionsInfo.Initialize();
                return true;
            }
            catch(Exception fatal_exception)
            {
                Log.Exception(fatal_exception);
                return false;
            }
        }

        public static bool UpdateUserRoleFlagColumn(List<User> listWithUpdatedValues)
        {
            // Saves the whole list in one call and returns its result unchanged; the callers clear
            // the list only when this returns true.
            return DBService.BulkSaveOrUpdate(listWithUpdatedValues, false);
        }
    }
}
