/*
 * Supplies license and licensed-user callbacks for user statistics. License filters and lists work
 * on BitArrayDynamic<LicenseHoldingType> masks, using the same mirrored mapping of mask id to bit
 * (length − id − 1). Mask ids are checked against the keys of Office365ServiceType.ItemsByValue.
 * The final callbacks read stat fields by reflection, write a tenant's licensed count or a service
 * name, and swallow every exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;

using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;


using Zalmevan.ProductCore.Essentials.StatMapping;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.Office365.Constants;
using System.Linq.Expressions;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using static Zalmevan.Office365.Constants.Office365ServiceType;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;

namespace Zalmevan.Office365.Operations.Statistics.StatisticsCallBack
{
    /* collecting graph data for calculation column */
    public class AADUserStatsCallBack
    {

        /// <summary>
        /// Any failure, such as a missing scopeId or profileId making int.Parse receive null, ends
        /// the method silently without updating anything.
        /// </summary>
        public static void FinalCallBack(ICrunchedStat crunchedStat)
        {
            try
            {
                Type Type = crunchedStat.GetType();
                int scopeId = int.Parse(Type.GetProperty("scopeId")?.GetValue(crunchedStat)?.ToString());
                int profileId = int.Parse(Type.GetProperty("profileId")?.GetValue(crunchedStat)?.ToString());
                // Only the row with profileId 0 and a non-zero scopeId carries the licensed total
                // pushed to TenantInfo.
                if (profileId == 0 && scopeId != 0) // to calculate Licensed User count
                {
                    int licensed = int.Parse(Type.GetProperty("licensed").GetValue(crunchedStat)?.ToString());
                    TenantInfo.UpdateLicensedUsers(scopeId, licensed);
                }
            }
            catch (Exception e){ }
        }

        /// <summary>
        /// The same pattern as the admin-role filter, on licenseMask. With a GetLength() of 32 and
        /// licenseId 5, bit 26 is set and sent as an Int64 string for a LikeStringList comparison.
        /// A missing or empty licenseId gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, List<object>> GetLicenseTypeCriteria(object statObject, CrunchedStatSouceMappingConfig crunchedStat)
        {
            Type Type = statObject.GetType();
            Dictionary<string, List<object>> criteria = new Dictionary<string, List<object>>();
            string licenseId = Type.GetProperty("licenseId")?.GetValue(statObject)?.ToString();
            if (!licenseId.IsNullOrEmpty())
            {
                int mask = int.Parse(licenseId);
                mask = BitArrayDynamic<LicenseHoldingType>.GetLength() - mask - 1;
                BitArray extensionIds = (BitArray)new BitArrayDynamic<LicenseHoldingType>();
                extensionIds.Set(mask, true);
                string extIdString = BitArrayUtil.BitStringToInt64String(extensionIds.ToBitString());
                criteria["licenseMask"] = new List<object>() { (int)ComparisonType.LikeStringList, extIdString };
            }
            return criteria;
        }

        /// <summary>
        /// The tenantId is not used: every key of ItemsByValue is returned, whatever the tenant's
        /// users hold.
        /// </summary>
        public static Dictionary<string, List<object>> GetLicenseTypes(CrunchedStatSouceMappingConfig crunchedStat, int tenantId)
        {
            /* value -> key */
            List<object> liceCacheToLoad = Office365ServiceType.ItemsByValue.Keys.Cast<object>().ToList();

            Dictionary<string, List<object>> cacheToLoad = new Dictionary<string, List<object>>() {
                    { crunchedStat.targetColumnName,liceCacheToLoad}
            };
            return cacheToLoad;
        }
        /// <summary>
        /// Goes through the object overload, so only mask ids that are ItemsByValue keys end up in
        /// the list.
        /// </summary>
        public static Dictionary<string, List<object>> GetLicenseTypes(CrunchedStatSouceMappingConfig crunchedStat, User user)
        {
            List<object> liceCacheToLoad = new List<object>();
            if (user.licenseMask != null)
            {
                // value -> key
                foreach (object mask in GetLicenseTypes((object)user.licenseMask))
                    liceCacheToLoad.Add(mask);
            }
            Dictionary<string, List<object>> criteria = new Dictionary<string, List<object>>() {
                { crunchedStat.targetColumnName,liceCacheToLoad}
            };
            return criteria;
        }
        /// <summary>
        /// Looks up the service for the row's licenseId and stores it in name. An unknown id or a
        /// missing property throws inside the try, and name is left as it was.
        /// </summary>
        public static void FinalCallBackLicenseTypes(ICrunchedStat crunchedStat)
        {
            try
            {
                Type Type = crunchedStat.GetType();
                /* LicenseMask -> MaskId */
                int maskId = int.Parse(Type.GetProperty("licenseId")?.GetValue(crunchedStat)?.ToString());
                string serviceType = Office365ServiceType.ItemsByValue[maskId].service;
                Type.GetProperty("name").SetValue(crunchedStat, serviceType);
                 
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// The length is read on each call rather than cached. Set bits whose mirrored id is not an
        /// ItemsByValue key are skipped.
        /// </summary>
        public static IEnumerable<object> GetLicenseTypes(object value)
        {
            int length = BitArrayDynamic<LicenseHoldingType>.GetLength();
            /* Initial Sync - source value will be bitarray*/
            var bitArray = value as BitArrayDynamic<LicenseHoldingType>;
            if (bitArray != null)
            {
                foreach (int bit in bitArray.bitArray.GetEnabledPosition())
                {
                    if (bit == -1) continue;
                    int licenseMask = length - bit - 1;
                    if (ItemsByValue.ContainsKey(licenseMask))
                        yield return licenseMask;
                }
            }
        }
    }
}
