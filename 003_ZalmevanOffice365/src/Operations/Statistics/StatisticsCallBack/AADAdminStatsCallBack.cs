/*
 * Translates between directory-role mask indices and bit positions in
 * BitArrayDynamic<DirectoryRoleTemplatesInfo>, where bit = length − index − 1. One method builds a
 * roleFlags filter for a single admin role. The GetDirectoryRoles overloads list the role indices
 * held by a tenant's users, by one user, or by one raw column value. UpdateFinal then sets each
 * stat row's roleName and priority from that index. The shared static length drives the
 * bit-to-index mirroring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.StatMapping;
using System.Collections;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Quartz.Util;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;


namespace Zalmevan.Office365.Operations.Statistics.StatisticsCallBack
{
    public class AADAdminStatsCallBack
    {
        /// <summary>
        /// Read once, when the type is initialised, from the bitArray of an empty BitArrayDynamic.
        /// Every later bit-to-index conversion in this class uses it.
        /// </summary>
        public static int length = new BitArrayDynamic<DirectoryRoleTemplatesInfo>().bitArray.Length;

        /// <summary>
        /// Reads adminId by reflection, so a missing property or a null value gives an empty
        /// dictionary. A value that is not an integer makes int.Parse throw.
        /// </summary>
        public static Dictionary<string, List<object>> UpdateAdminIdCriteria(object statObject, CrunchedStatSouceMappingConfig crunchedStat)
        {
            Type Type = statObject.GetType();
            Dictionary<string, List<object>> criteria = new Dictionary<string, List<object>>();
            string adminId = Type.GetProperty("adminId")?.GetValue(statObject)?.ToString();
            if (!adminId.IsNullOrEmpty())
            {
                int mask = int.Parse(adminId);
                // Mirrors the index onto a bit position. With GetLength() of 64 and adminId 3, bit
                // 60 is set; that single-bit array is then turned into an Int64 string for a
                // LikeStringList match on roleFlags.
                mask = BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength()  - mask-1;
                BitArray extensionIds = new BitArrayDynamic<DirectoryRoleTemplatesInfo>();
                extensionIds.Set(mask, true);
                string extIdString = BitArrayUtil.BitStringToInt64String(extensionIds.ToBitString());
                criteria["roleFlags"] = new List<object>() { (int)ComparisonType.LikeStringList, extIdString };
            }
            return criteria;
        }

        /// <summary>
        /// Groups by roleFlags, so each distinct role combination in the tenant comes back once,
        /// after the delegation rules have been applied to the query.
        /// </summary>
        public static Dictionary<string, List<object>> GetDirectoryRoles(CrunchedStatSouceMappingConfig crunchedStat, int tenantId)
        {
            List<object> dirRolesCacheToLoad = new List<object>();
            ProjectionList pl = Projections.ProjectionList();
            pl.Add(Projections.GroupProperty("roleFlags"));

            using (ISession session = DBService.GetSession(false))
            {
                ICriteria query = session.CreateCriteria<Office365.Operations.Reporter.Azure.DirectoryObject.User>();
                Zalmevan.ProductCore.Essentials.Delegation.DelegationRuleManager.UpdateDelegationRules(query, true);
                query.SetProjection(pl);
                query.Add(Restrictions.Eq("tenantId", tenantId));
                IList<object> recordList = query.List<object>();

                foreach (var record in recordList)
                {
                    // Users without any role flags group under null, which is skipped here.
                    if (record != null)
                        LoadMaskIdFromIndex((BitArray)(BitArrayDynamic<DirectoryRoleTemplatesInfo>)record, dirRolesCacheToLoad);
                }
            }
            Dictionary<string, List<object>> criteria = new Dictionary<string, List<object>>() {
                { crunchedStat.targetColumnName,dirRolesCacheToLoad}
            };
            return criteria;
        }

        /// <summary>
        /// If the user has no roleFlags, the list stays empty, but the target column key is still
        /// present.
        /// </summary>
        public static Dictionary<string, List<object>> GetDirectoryRoles(CrunchedStatSouceMappingConfig crunchedStat, User user)
        {
            //get Directory Roles from user
            List<object> dirRolesCacheToLoad = new List<object>();
            if (user.roleFlags != null)
            {
                LoadMaskIdFromIndex((BitArray)user.roleFlags, dirRolesCacheToLoad);
            }
            Dictionary<string, List<object>> result = new Dictionary<string, List<object>>() {
                { crunchedStat.targetColumnName,dirRolesCacheToLoad}
            };
            return result;
        }
        /*calculation used cache for Column Map criteria*/
        public static void LoadMaskIdFromIndex(BitArray bitArray, List<object> cacheToLoad)
        {
            // Positions of −1 are ignored. Each set bit maps back to an index; with length 64, bit
            // 60 gives 3. The Contains check keeps the list free of repeats across many records.
            foreach (int bit in bitArray.GetEnabledPosition())
            {
                if (bit == -1) continue;
                int roleMaskIndex = length - bit - 1;
                if (!cacheToLoad.Contains(roleMaskIndex))
                    cacheToLoad.Add(roleMaskIndex);
            }
        }
        /// <summary>
        /// An adminId of −1 marks the aggregate row, named "Total Admins" with priority −1. Any
        /// other index is looked up in ItemsByMaskIndex, and a template priority of 0 is stored as
        /// 99.
        /// </summary>
        public static void UpdateFinal(ICrunchedStat crunchedStat)
        {
            Type Type = crunchedStat.GetType();
            int roleMaskIndex = int.Parse(Type.GetProperty("adminId").GetValue(crunchedStat).ToString());

            string roleName;
            int priority;

            if(roleMaskIndex == -1)
            {
                roleName = "Total Admins";
                priority = -1;
            }
            else
            {
                var roleMaskTemplate = DirectoryRoleTemplatesInfo.ItemsByMaskIndex[roleMaskIndex];
                roleName = roleMaskTemplate.displayName;
                priority = roleMaskTemplate.priority == 0 ? 99 : roleMaskTemplate.priority;
            }

            Type.GetProperty("priority").SetValue(crunchedStat, priority);
            Type.GetProperty("roleName").SetValue(crunchedStat, roleName);
        }

        /// <summary>
        /// Values that are not BitArrayDynamic&lt;DirectoryRoleTemplatesInfo&gt; yield nothing.
        /// Indices are produced lazily, one per set bit.
        /// </summary>
        public static IEnumerable<object> GetDirectoryRoles(object value)
        {
            /*object is cast to BitArray type to loop through single column not complete row*/
            var bitArray = value as BitArrayDynamic<DirectoryRoleTemplatesInfo>;
            if (bitArray != null)
            {
                foreach (int bit in ((BitArray)bitArray).GetEnabledPosition())
                {
                    if (bit == -1) continue;
                    int roleMaskIndex = length - bit - 1;
                    yield return roleMaskIndex;
                }
            }
        }
    }
}
