/*
 * Builds the default role profiles from one configuration workbook. Detail rows are first gathered
 * into a static list. DefaultConfigurationProfileLoader then calls ProfileDetailsloader for each
 * profile, which attaches matching rows and copies of the rows of the roles it lists. After that,
 * the list is cleared and the delegation rule manager and role cache are initialized again.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationsCache;


namespace Zalmevan.ProductCore.Essentials.Delegation.Roles
{
    public class DefaultRolesLoader
    {
        /// <summary>
        /// Holds rows only while Initialize runs; ProfileDetailsloader reads it, so it must be
        /// filled before profiles load.
        /// </summary>
        static List<ManagementProfileDetail> managementProfileDetails = new List<ManagementProfileDetail>();
        public static void Initialize(string configFile,bool isPatch)
        {
            try
            {
                Log.Info("Initializing from " + configFile + "...");

                ExcelLoader.LoadExcelSheet1<ManagementProfileDetail>(configFile, nameof(ManagementProfileDetail),
                    delegate (ManagementProfileDetail mgmtProfileLoaded)
                    {
                        managementProfileDetails.Add(mgmtProfileLoaded);
                        return true;
                    });

                // ProfileDetailsloader is passed as the callback that fills each loaded profile's
                // details.
                DefaultConfigurationProfileLoader.Load<ManagementProfileInfo>(configFile, null, null,
                    ProfileDetailsloader, isPatch);
                
                // Clearing here means a later call of ProfileDetailsloader finds no rows; if an
                // earlier step throws, the clear is skipped and the rows stay for the next call.
                managementProfileDetails.Clear();

               
                // Runs after the profiles are loaded, so the rule manager and role cache are
                // rebuilt from the new data.
                DelegationRuleManager.Initialize(true);
                DelegationRuleManager.InitializeInternalRole(0);
                DelegationCacheByRoles.Initialize();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }


        /// <summary>
        /// Own rows must match both profileId and version, but the listed roles' rows are copied
        /// whatever their version.
        /// </summary>
        public static ManagementProfileInfo ProfileDetailsloader(ManagementProfileInfo info)
        {
                info.managementProfiles = new List<ManagementProfileDetail>();
                info.managementProfiles.AddRange(managementProfileDetails.Where(x => x.profileId == info.profileId && x.version == info.version).ToList());

                if(info.parentRoleId!=null&& info.parentRoleId != "")
                {

                int count = info.managementProfiles.Count();

                // Parses the comma-separated ids; a non-numeric entry makes int.Parse throw.
                var childRoles = info.parentRoleId.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet();
                foreach (var item in managementProfileDetails)
                {
                    if (childRoles.Contains(item.profileId))
                    {
                        var clonedMgmtProfileDetail = item.DeepCopy<ManagementProfileDetail>();
                        clonedMgmtProfileDetail.profileId = info.profileId;
                        // New itemIds follow the profile's own rows; for example, with 3 own rows
                        // and two copied rows, the copies get itemIds 4 and 5.
                        clonedMgmtProfileDetail.itemId = ++count;
                        clonedMgmtProfileDetail.version = info.version;
                        info.managementProfiles.Add(clonedMgmtProfileDetail);
                    }
                   
                }
            }
                return info;
          
        }
    }
}
