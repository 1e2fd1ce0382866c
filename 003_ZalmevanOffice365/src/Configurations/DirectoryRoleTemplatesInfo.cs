/*
 * Loads directory role templates from DirectoryRoleTemplates.config into two static lookups, one
 * by id and one by mask index. It also registers each role as a report enum entry under
 * directoryRoleMaskType. The number of loaded entries is set as the bit array length for
 * BitArrayDynamic of this type, so each role owns one bit of a role mask. Inititalize must run
 * before GetEnum, GetEnumAsInt or getRoleName, because Items and ItemsByMaskIndex stay null until
 * then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using BitArrayCustomUserType = Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;

namespace Zalmevan.Office365.Configurations
{
    public class DirectoryRoleTemplatesInfo : IBitArrayDynamic
    {
        /// <summary>
        /// Position of this role's bit in a role mask; GetEnum counts it from the end of the array.
        /// </summary>
        public int maskIndex;
        public Guid id;
        public string description;
        public string displayName;
        public int priority;
        public string color;
        public int managementRoleFlag;
        public static Dictionary<Guid, DirectoryRoleTemplatesInfo> Items;
        public static Dictionary<int, DirectoryRoleTemplatesInfo> ItemsByMaskIndex;
        /// <summary>
        /// Mask indexes ordered by priority: slot p-1 holds the mask index of the role with
        /// priority p.
        /// </summary>
        public static int[] MaskIdsSortedByPriority;

        public static void Inititalize()
        {
            try
            {
                Log.Info("Loading DirectoryRoleTemplatesInfo...");
                ItemsByMaskIndex = new Dictionary<int, DirectoryRoleTemplatesInfo>();
                Items = new Dictionary<Guid, DirectoryRoleTemplatesInfo>();
                var all = Plugin.Office365.ReadConfigFile<List<DirectoryRoleTemplatesInfo>>("DirectoryRoleTemplates.config", false);
                BitArrayCustomUserType.BitArrayLength.SetBitArrayLengthsByColumnName(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName, all.Count(), "");
                Log.Enabled("Data-DirectoryRoleTemplatesInfo-Length: " + all.Count());

                // Sized by the roles with a positive priority, so those priorities must run from 1
                // to N without gaps; for example, priorities 1, 2, 3 on mask indexes 5, 0, 2 give
                // [5, 0, 2]. A priority above N throws, and the catch below then leaves later
                // roles unloaded.
                MaskIdsSortedByPriority = new int[all.Count(x => x.priority > 0)];

                foreach (var w in all)
                {
                    // A repeated id or mask index replaces the earlier entry.
                    Items[w.id] = w;
                    ItemsByMaskIndex[w.maskIndex] = w;

                    if (w.priority != 0)
                    {
                        MaskIdsSortedByPriority[w.priority - 1] = w.maskIndex;
                    }

                    // Add keeps an existing report enum entry rather than
                    // overwriting it.
                    Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportEnums.Add("directoryRoleMaskType", GetEnumConfig(w));
                }
            }
            catch (Exception e)
            {
                // Entries added before the failure stay in the lookups.
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Maps each display name to a mask with only that role's bit set, at position length -
        /// maskIndex - 1; with length 8 and maskIndex 2 that is bit 5. Roles sharing a display name
        /// keep the last one read.
        /// </summary>
        public static Dictionary<string, BitArray> GetEnum()
        {
            var list = new Dictionary<string, BitArray>();
            try
            {
                foreach (var w in Items.Values)
                {
                    var length = BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength();

                    BitArray b = new BitArrayDynamic<DirectoryRoleTemplatesInfo>();
                    b.Set(length - w.maskIndex - 1, true);
                    list[w.displayName] = b;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
            }
            return list;
        }

        public static Dictionary<string, int> GetEnumAsInt()
        {
            var list = new Dictionary<string, int>();
            try
            {
                foreach (var w in Items.Values)
                {
                    list[w.displayName] = w.maskIndex;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
            }
            return list;
        }

        /// <summary>
        /// Returns the display name, or the Guid itself when the id is unknown, which is why the
        /// result is an object.
        /// </summary>
        public static object getRoleName(Guid roleId)
        {
            return Items.ContainsKey(roleId) ? Items[roleId].displayName : roleId;
        }

        public static void LogAllDirectoryRoles()
        {
        }

        /// <summary>
        /// Builds the report enum entry: the trimmed display name is the key, the untrimmed one is
        /// shown, and priority sets the display order.
        /// </summary>
        private static EnumConfig GetEnumConfig(DirectoryRoleTemplatesInfo directoryRoleTemplatesInfo)
        {
            EnumConfig enumConfig = new EnumConfig();
            enumConfig.name = directoryRoleTemplatesInfo.displayName.Trim();
            enumConfig.displayName = directoryRoleTemplatesInfo.displayName;
            enumConfig.color = directoryRoleTemplatesInfo.color;
            enumConfig.valueMaskId = directoryRoleTemplatesInfo.maskIndex.ToString();
            enumConfig.value = directoryRoleTemplatesInfo.maskIndex;
            enumConfig.showOrder = directoryRoleTemplatesInfo.priority;

            return enumConfig;
        }
    }
}
