/*
 * Registers named display formatters with the shared ValueTransformer registry and defines them;
 * each takes a raw stored value (a count, JSON list, bit mask, id, byte size or tick count) plus
 * an optional context object, and returns text for display. PreInitializer has to run before any
 * of these names can be resolved by the registry. Most methods are thin wrappers that hand the
 * value to a ValueTransformer helper with a singular and plural noun. The rest resolve ids or mask
 * bits through lookup tables such as DirectoryRoleTemplatesInfo, AuditOperationInfo,
 * SubscriptionInfo, ServiceType and UserIdCache. Across the class, "-" is the usual output for
 * null, empty or zero input.
 */
using Zalmevan.Office365.Exchange.Data;
using DotLiquid.Util;
using Quartz.Impl.AdoJobStore;
using Quartz.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Microsoft.Graph.Models;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Caching;
using Azure.Core;
using AssignedLicense = Microsoft.Azure.ActiveDirectory.GraphClient.AssignedLicense;
using Msol = Zalmevan.Office365.Azure.Msol;
using Microsoft.Online.SharePoint.TenantAdministration;
using System.Security.Principal;

namespace Zalmevan.Office365.Operations.Helper
{
    /// <summary>
    /// Static holder for the formatters; every method has the (value, obj) shape, and only a few
    /// read properties from obj (tenantId, roleTemplateId).
    /// </summary>
    public class Office365ValueTransformer
    {
        /// <summary>
        /// Binds each key string to its method; callers select a formatter by these exact keys, so
        /// renaming a key breaks every lookup that uses the old one. The third argument is true for
        /// most entries, false for ConvertListToJson, SizeinStringTransformer and TickstoTimeSpan,
        /// and omitted for the plain count wrappers.
        /// </summary>
        public static void PreInitializer()
        {
            ValueTransformer.RegisterTransformer("CountTransformer_AccessCount", CountTransformer_AccessCount);
            ValueTransformer.RegisterTransformer("ArrayTransformer_MembersCount", ArrayTransformer_MembersCount);
            ValueTransformer.RegisterTransformer("ArrayTransformer_UsersCount", ArrayTransformer_UsersCount);
            ValueTransformer.RegisterTransformer("ArrayTransformer_GroupsCount", ArrayTransformer_GroupsCount);
            ValueTransformer.RegisterTransformer("ArrayTransformer_ObjectsCount", ArrayTransformer_ObjectsCount);
            ValueTransformer.RegisterTransformer("MaskTransformer_Role", MaskTransformer_Role, true);
            ValueTransformer.RegisterTransformer("MaskTransformer_RoleForSingleRole", MaskTransformer_RoleForSingleRole, true);
            ValueTransformer.RegisterTransformer("FlagValueTransform_AuthStrengthCombination", FlagValueTransform_AuthStrengthCombination, true);
            ValueTransformer.RegisterTransformer("MaskTransformer_License", MaskTransformer_License, true);
            ValueTransformer.RegisterTransformer("FlagValueTransform_GuestType", FlagValueTransform_GuestType, true);
            ValueTransformer.RegisterTransformer("ArrayTransformer_FilesCount", ArrayTransformer_FilesCount);
            ValueTransformer.RegisterTransformer("CountTransformer_DevicesCount", CountTransformer_DevicesCount);
            ValueTransformer.RegisterTransformer("CountTransformer_MessagesCount", CountTransformer_MessagesCount);
            ValueTransformer.RegisterTransformer("CountTransformer_CallsCount", CountTransformer_CallsCount);
            ValueTransformer.RegisterTransformer("CountTransformer_MeetingsCount", CountTransformer_MeetingsCount);
            // The key is spelled CountTransformer_ActitivyCount and must be used exactly that way
            // by callers.
            ValueTransformer.RegisterTransformer("CountTransformer_ActitivyCount", CountTransformer_ActitivyCount);
            ValueTransformer.RegisterTransformer("CountTransformer_BrowserCount", CountTransformer_BrowserCount);
            ValueTransformer.RegisterTransformer("CountTransformer_Minutes", CountTransformer_Minutes);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_DevicesCount", MultiValueTransformer_DevicesCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_UsersCount", MultiValueTransformer_UsersCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_UsersCountByUPN", MultiValueTransformer_UsersCountByUPN, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_RecipientsCount", MultiValueTransformer_RecipientsCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_Groups", MultiValueTransformer_Groups, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_Roles", MultiValueTransformer_Roles, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_Applications", MultiValueTransformer_Applications, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_Locations", MultiValueTransformer_Locations, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_TOU", MultiValueTransformer_TOU, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_Policy", MultiValueTransformer_Policy, true);
            
            ValueTransformer.RegisterTransformer("SMTPAddressTransformer", SMTPAddressTransformer, true);
            ValueTransformer.RegisterTransformer("OperationTransformer", OperationTransformer, true);
            ValueTransformer.RegisterTransformer("LanguageTransformer_IdToString", LanguageTransformer_IdToString, true);
            ValueTransformer.RegisterTransformer("FileExtensionTransformer", FileExtensionTransformer, true);
            ValueTransformer.RegisterTransformer("OperationIdTransformer", OperationIdTransformer, true);
            ValueTransformer.RegisterTransformer("TenantIdTransformer", TenantIdTransformer, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_LocationsCount", MultiValueTransformer_LocationsCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_RolesCount", MultiValueTransformer_RolesCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_GroupsCount", MultiValueTransformer_GroupsCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_ApplicationsCount", MultiValueTransformer_ApplicationsCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_UserCount", MultiValueTransformer_UserCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_License", MultiValueTransformer_License, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_Attachment", MultiValueTransformer_Attachment, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_Plan", MultiValueTransformer_Plan, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_CAPolicyDevicesCount", MultiValueTransformer_CAPolicyDevicesCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_TopUsersCount", MultiValueTransformer_TopUsersCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_TopGroupsWithCount", MultiValueTransformer_TopGroupsWithCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_TopDomainsWithCount", MultiValueTransformer_TopDomainsWithCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_TopDictValueWithCount", MultiValueTransformer_TopDictValueWithCount, true);
            ValueTransformer.RegisterTransformer("DateTransformer_ExpiryDate", DateTransformer_ExpiryDate, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_MembersCount", MultiValueTransformer_MembersCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_OwnersCount", MultiValueTransformer_OwnersCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_LicensesCount", MultiValueTransformer_LicensesCount, true);
            // This key differs from MultiValueTransformer_RolesCount only in the case of one
            // letter; the two keys map to different methods, one formatting a count and the other
            // resolving role template GUIDs to names.
            ValueTransformer.RegisterTransformer("MultivalueTransformer_RolesCount", MultivalueTransformer_RolesCount, true);
            ValueTransformer.RegisterTransformer("MultivalueTransformer_OwnersUpnCount", MultivalueTransformer_OwnersUpnCount, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_ServicePrincipals", MultiValueTransformer_ServicePrincipals, true);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_ServicePrincipalsCount", MultiValueTransformer_ServicePrincipalsCount, true);
            ValueTransformer.RegisterTransformer("ConvertListToJson", ConvertListToJson, false);
            ValueTransformer.RegisterTransformer("SizeinStringTransformer",SizeinStringTransformer,false);
            ValueTransformer.RegisterTransformer("TickstoTimeSpan",TickstoTimeSpan,false);
            ValueTransformer.RegisterTransformer("MultiValueTransformer_CommaSeperatedValue", MultiValueTransformer_CommaSeperatedValue, true);

            // Besides its formatter, CountTransformer_Minutes is recorded with
            // TimeUnitConverter.Minute in TimeSpanDurationTypeClientTransformers; TryAdd leaves an
            // existing entry for the key unchanged if PreInitializer runs more than once.
            ValueTransformer.TimeSpanDurationTypeClientTransformers.TryAdd("CountTransformer_Minutes", TimeUnitConverter.Minute);
        }

        /// <summary>
        /// The MultiValueStringTransformer wrappers differ only in the noun pair they pass; the
        /// shared helper decides how the value is parsed and listed.
        /// </summary>
        private static object MultiValueTransformer_Policy(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "Policy", "Policies");
        }

        private static object MultiValueTransformer_TOU(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "Term of Use", "Terms of Use");
        }

        private static object MultiValueTransformer_Locations(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "Location", "Locations");
        }

        /// <summary>
        /// Accepts two kinds of input. If the value is a defined member of
        /// AccessPoliciesIncludeExcludeConditions (its name string, or an integral value of the
        /// enum's underlying type), the member name plus " Locations" is returned. Otherwise the
        /// value is read as a count: 0 gives "-", 1 gives "1 Location", 5 gives "5 Locations".
        /// </summary>
        private static object MultiValueTransformer_LocationsCount(object value, object obj = null)
        {
            if (Enum.IsDefined(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value))
                return Enum.GetName(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value) + " Locations";

            // The value must convert with Convert.ToInt32 here; a non-numeric string that is not
            // an enum member name throws FormatException.
            if (Convert.ToInt32(value) == 0) return "-";
            else if (Convert.ToInt32(value) == 1) return value + " Location";
            else return value + " Locations";
        }

        private static object MultiValueTransformer_Applications(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "Application", "Applications");
        }

        /// <summary>
        /// Same enum-name-or-count pattern as MultiValueTransformer_LocationsCount, with the
        /// Application nouns.
        /// </summary>
        private static object MultiValueTransformer_ApplicationsCount(object value, object obj = null)
        {
            if (Enum.IsDefined(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value))
                return Enum.GetName(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value) + " Applications";

            if (Convert.ToInt32(value) == 0) return "-";
            else if (Convert.ToInt32(value) == 1) return value + " Application";
            else return value + " Applications";
        }

        private static object MultiValueTransformer_Roles(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "Role", "Roles");
        }

        /// <summary>
        /// Same enum-name-or-count pattern, with the Role nouns.
        /// </summary>
        private static object MultiValueTransformer_RolesCount(object value, object obj = null)
        {
            if (Enum.IsDefined(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value))
                return Enum.GetName(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value) + " Roles";

            if (Convert.ToInt32(value) == 0) return "-";
            else if (Convert.ToInt32(value) == 1) return value + " Role";
            else return value + " Roles";
        }

        /// <summary>
        /// Same enum-name-or-count pattern, with the Platform nouns.
        /// </summary>
        private static object MultiValueTransformer_PlatformsCount(object value, object obj = null)
        {
            if (Enum.IsDefined(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value))
                return Enum.GetName(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value) + " Platforms";

            if (Convert.ToInt32(value) == 0) return "-";
            else if (Convert.ToInt32(value) == 1) return value + " Platform";
            else return value + " Platforms";
        }

        private static object MultiValueTransformer_Groups(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "Group", "Groups");
        }

        /// <summary>
        /// Same enum-name-or-count pattern, with the Group nouns.
        /// </summary>
        private static object MultiValueTransformer_GroupsCount(object value, object obj = null)
        {
            if (Enum.IsDefined(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value))
                return Enum.GetName(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value) + " Groups";

            if (Convert.ToInt32(value) == 0) return "-";
            else if (Convert.ToInt32(value) == 1) return value + " Group";
            else return value + " Groups";
        }

        /// <summary>
        /// Builds one description for each assigned license and passes the list to the multi-value
        /// helper. The SKU id becomes a friendly name through SubscriptionInfo. If the license has
        /// disabled plans, their count and friendly names are appended and the entry is wrapped in
        /// brackets. Example: a license with two disabled plans becomes "[Name (2 Disabled Plans
        /// (A, B))]", and one with none becomes just "Name".
        /// </summary>
        private static object MultiValueTransformer_LicensesCount(object value, object obj = null)
        {
            List<string> allSkuDescriptions = new List<string>();
            if (value != null)
            {
                // The value is serialized and read back as a license list, so any object whose
                // JSON matches that list shape is accepted.
                List<AssignedLicense> assignedLicenses = JsonConvert.DeserializeObject<List<AssignedLicense>>(value.ToJsonString());
                foreach (var assignedLicense in assignedLicenses)
                {
                    // This stays null unless plans are disabled; appending to a null string yields
                    // the appended text alone. The null check below, not emptiness, decides
                    // whether brackets are added.
                    string licenseHoverMessage = null;
                    // SkuId is turned into text and parsed back so it becomes a Guid whatever its
                    // declared type; text that is not a GUID throws FormatException.
                    Guid skuId = new Guid(assignedLicense.SkuId.ToString());
                    string licenseDescription = SubscriptionInfo.GetFriendlyName(skuId);
                    List<Guid> disabledPlans = JsonConvert.DeserializeObject<List<Guid>>(assignedLicense.DisabledPlans.ToJsonString());
                    if (disabledPlans.Count > 0)
                        licenseHoverMessage += $" ({disabledPlans.Count} Disabled {(disabledPlans.Count == 1 ? "Plan" : "Plans")} ({string.Join(", ", disabledPlans.Select(x => ServicePlansInfo.GetFriendlyName(x)))}))";
                    if (licenseHoverMessage != null)
                    {
                        allSkuDescriptions.Add($"[{licenseDescription}{licenseHoverMessage}]");
                    }
                    else
                    {
                        allSkuDescriptions.Add(licenseDescription);
                    }
                }
            }
            else
            {
                allSkuDescriptions = null;
            }
            // The finished descriptions go back to JSON text, so the helper receives the friendly
            // names rather than the raw license objects.
            var result = ValueTransformer.MultiValueStringTransformer(allSkuDescriptions.ToJsonString(), "Lisense", "Lisenses");
            return result;
        }


        /// <summary>
        /// Turns a list of role template ids into role names through
        /// DirectoryRoleTemplatesInfo.getRoleName before passing them to the multi-value helper.
        /// Every entry must be a GUID string, since Guid.Parse throws on anything else and nothing
        /// here catches it.
        /// </summary>
        private static object MultivalueTransformer_RolesCount(object value, object obj = null)
        {
            List<string> allRoleName = new List<string>();
            if (value != null)
            {
                List<string> roles = JsonConvert.DeserializeObject<List<string>>(value.ToJsonString());

                foreach (var role in roles)
                {
                    Guid defaultAccessTemplateId = Guid.Parse(role);
                    string roleName = DirectoryRoleTemplatesInfo.getRoleName(defaultAccessTemplateId).ToString();
                    allRoleName.Add(roleName);

                }
            }
            else
            {
                allRoleName = null;
            }

            return ValueTransformer.MultiValueStringTransformer(allRoleName.ToJsonString(), "Role", "Roles");
        }

        /// <summary>
        /// Maps owner object ids to user principal names for one tenant, then lists them with the
        /// Owner nouns. Null, empty text and "[]" all skip the lookups.
        /// </summary>
        private static object MultivalueTransformer_OwnersUpnCount(object value, object obj = null)
        {
            List<string> allUpn = new List<string>();
            if (value != null && !value.ToString().IsNullOrEmpty() && value.ToString() != "[]")
            {
                // The value's ToString is parsed directly, so the value must already be JSON text.
                // MultivalueTransformer_RolesCount serializes its value first instead.
                List<string> userIds = JsonConvert.DeserializeObject<List<string>>(value.ToString());

                // With a null obj, the conditional access yields null and Convert.ToInt32(null)
                // returns 0, so the lookups run with tenant id 0.
                int _tenantId = Convert.ToInt32(obj?.GetPropertyValue("tenantId"));
                foreach (var ownerId in userIds)
                {
                    string upn = null;
                    // Any failure, whether an id that is not a GUID or a cache lookup that throws,
                    // falls back to the raw id, so one bad owner does not stop the rest of the
                    // list.
                    try
                    {
                        upn = UserIdCache.getUpn(_tenantId, Guid.Parse(ownerId));
                    }
                    catch (Exception)
                    {
                        upn = ownerId.ToString();
                    }
                    allUpn.Add(upn);
                }
            }
            else
            {
                allUpn = null;
            }

            return ValueTransformer.MultiValueStringTransformer(allUpn.ToJsonString(), "Owner", "Owners");
        }

        /// <summary>
        /// Shows the tenant's friendly name from ScopeInfoCache. Zero shows "-", and when the cache
        /// throws KeyNotFoundException the raw number is returned unchanged.
        /// </summary>
        private static object TenantIdTransformer(object value, object obj = null)
        {
            try
            {
                // (int) on an object only unboxes an exact boxed int; a long or a string here
                // throws InvalidCastException, which the catch below does not cover.
                int i = (int)value;
                if (i == 0) return "-";
                return ScopeInfoCache<TenantInfo>.Get(i, true).TenantFriendlyName;
            }
            catch (KeyNotFoundException)
            {
                return value;
            }
        }

        /// <summary>
        /// Returns the friendlyName of the audit operation with this id; an id missing from
        /// ItemsById shows "-". Like TenantIdTransformer, value must be a boxed int.
        /// </summary>
        private static object OperationIdTransformer(object value, object obj = null)
        {
            try
            {
                return AuditOperationInfo.ItemsById[(int)value].friendlyName;
            }
            catch (KeyNotFoundException)
            {
                return "-";
            }
        }

        /// <summary>
        /// Hands the value's text to a TrimEnd overload that takes the string ".one"; the value
        /// must not be null because ToString is called on it.
        /// </summary>
        private static object FileExtensionTransformer(object value, object obj = null)
        {
            return value.ToString().TrimEnd(".one");
        }

        /// <summary>
        /// Uses Convert.ToInt32, so a numeric string or a long is accepted as well as an int. The
        /// result of LanguageIdInfo.Get is shown through its ToString.
        /// </summary>
        public static object LanguageTransformer_IdToString(object value, object obj = null)
        {
            return LanguageIdInfo.Get(Convert.ToInt32(value)).ToString();
        }

        /// <summary>
        /// Same lookup as OperationIdTransformer, but it returns the entry's operation field
        /// instead of its friendlyName.
        /// </summary>
        public static object OperationTransformer(object value, object obj = null)
        {
            try
            {
                return AuditOperationInfo.ItemsById[(int)value].operation;
            }
            catch (KeyNotFoundException)
            {
                // if key doesnt exist return empty rather that throwing error
                return "-";
            }
        }

        /// <summary>
        /// Despite the MultiValue prefix, this goes through the count helper rather than
        /// MultiValueStringTransformer.
        /// </summary>
        private static object MultiValueTransformer_Attachment(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "Attachment", "Attachments");
        }

        private static object MultiValueTransformer_License(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "License", "Licenses");
        }

        private static object MultiValueTransformer_Plan(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "Plan", "Plans");
        }

        /// <summary>
        /// The count wrappers from here on differ only in their noun pair.
        /// </summary>
        public static string ArrayTransformer_UsersCount(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "User", "Users");
        }

        public static string CountTransformer_ActitivyCount(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "Activity", "Activities");
        }

        public static string CountTransformer_BrowserCount(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "Browser", "Browsers");
        }

        public static string CountTransformer_MessagesCount(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "Message", "Messages");
        }

        public static string CountTransformer_CallsCount(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "Call", "Calls");
        }

        public static string CountTransformer_MeetingsCount(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "Meeting", "Meetings");
        }

        public static string CountTransformer_DevicesCount(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "Device", "Devices");
        }

        /// <summary>
        /// Its key is also registered as a minute-based duration in PreInitializer.
        /// </summary>
        public static string CountTransformer_Minutes(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "Minute", "Minutes");
        }

        public static string ArrayTransformer_FilesCount(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "File", "Files");
        }

        public static string ArrayTransformer_GroupsCount(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "Group", "Groups");
        }
        public static string ArrayTransformer_ObjectsCount(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "Object", "Objects");
        }
        /// <summary>
        /// This and CountTransformer_AccessCount are the only count wrappers that pass "-" as a
        /// fourth argument to CountTransformer.
        /// </summary>
        public static string ArrayTransformer_MembersCount(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "Member", "Members", "-");
        }

        public static string CountTransformer_AccessCount(object value, object obj = null)
        {
            return ValueTransformer.CountTransformer(value, "Access", "Accesses", "-");
        }

        public static string MultiValueTransformer_DevicesCount(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "Device", "Devices");
        }
        /// <summary>
        /// Same enum-name-or-count pattern as MultiValueTransformer_LocationsCount, with the Device
        /// nouns, but it returns string.
        /// </summary>
        public static string MultiValueTransformer_CAPolicyDevicesCount(object value, object obj = null)
        {
            if (Enum.IsDefined(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value))
                return Enum.GetName(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value) + " Devices";

            if (Convert.ToInt32(value) == 0) return "-";
            else if (Convert.ToInt32(value) == 1) return value + " Device";
            else return value + " Devices";
        }

        public static string MultiValueTransformer_UsersCount(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "User", "Users");
        }
        /// <summary>
        /// Uses MultiValueTransformerForJson instead of the plain multi-value helper, as do the
        /// Group and Domain variants below; the dictionary variant follows them.
        /// </summary>
        public static string MultiValueTransformer_TopUsersCount(object value, object obj = null)
        {
            return ValueTransformer.MultiValueTransformerForJson(value, "User", "Users");
        }

        public static string MultiValueTransformer_TopGroupsWithCount(object value, object obj = null)
        {
            return ValueTransformer.MultiValueTransformerForJson(value, "Group", "Groups");
        }
        public static string MultiValueTransformer_TopDomainsWithCount(object value, object obj = null)
        {
            return ValueTransformer.MultiValueTransformerForJson(value, "Domain", "Domains");
        }
        public static string MultiValueTransformer_TopDictValueWithCount(object value, object obj = null)
        {
            return ValueTransformer.MultiValueTransformerForJsonDictionary(value, "Item", "Items");
        }
        /// <summary>
        /// Whenever the relative-date helper returns "-", the text becomes "Never Expires"; any
        /// other result passes through unchanged.
        /// </summary>
        public static string DateTransformer_ExpiryDate(object value, object obj = null)
        {
            var result = ValueTransformer.DateTimeTransformer_withRelativeNumberOfDays(value);
            return result.Equals("-") ? "Never Expires" : result;
        }
        /// <summary>
        /// Same enum-name-or-count pattern, with the User nouns.
        /// </summary>
        private static object MultiValueTransformer_UserCount(object value, object obj = null)
        {
            if (Enum.IsDefined(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value))
                return Enum.GetName(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value) + " Users";

            if (Convert.ToInt32(value) == 0) return "-";
            else if (Convert.ToInt32(value) == 1) return value + " User";
            else return value + " Users";
        }

        public static string MultiValueTransformer_ServicePrincipals(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "Service Principal", "Service Principals");
        }
        /// <summary>
        /// Same enum-name-or-count pattern, with the Service Principal nouns.
        /// </summary>
        private static object MultiValueTransformer_ServicePrincipalsCount(object value, object obj = null)
        {
            if (Enum.IsDefined(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value))
                return Enum.GetName(typeof(Msol.Data.AccessPoliciesIncludeExcludeConditions), value) + " Service Principals";

            if (Convert.ToInt32(value) == 0) return "-";
            else if (Convert.ToInt32(value) == 1) return value + " Service Principal";
            else return value + " Service Principals";
        }
        /// <summary>
        /// Uses the UPN variant of the multi-value helper.
        /// </summary>
        public static string MultiValueTransformer_UsersCountByUPN(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformerUPN(value, "User", "Users");
        }

        public static string MultiValueTransformer_RecipientsCount(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "Recipient", "Recipients");
        }

        public static string MultiValueTransformer_MembersCount(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "Member", "Members");
        }

        public static string MultiValueTransformer_OwnersCount(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "Owner", "Owners");
        }

        /// <summary>
        /// Lists the admin roles whose bits are set in a mask. A BitArray128 is converted
        /// explicitly, and any generic type is read through a property named exactly bitArray; any
        /// other type, or a mask with no set bits, gives "-". One role shows just its display name;
        /// several show "3 Admin Roles (A, B, C)".
        /// </summary>
        public static string MaskTransformer_Role(object value, object obj = null)
        {
            if (value == null)
            {
                return "-";
            }
            BitArray bitArray = null;
            int length;
            if (value.GetType() == typeof(BitArray128))
            {
                bitArray = (BitArray)(BitArray128)value;
            }
            else if (value.GetType().IsGenericType)
            {
                bitArray = (BitArray)value.GetType().GetProperty("bitArray").GetValue(value);
            }
            if (bitArray == null) return "-";
            if (!bitArray.HasAtleastOneSetBit()) return "-";
            length = bitArray.Length;
            var values = DirectoryRoleTemplatesInfo.Items
                            .Where(x =>
                            {
                                // Mask indexes count from the end of the array: in a 128-bit
                                // array, maskIndex 0 tests bit 127 and maskIndex 5 tests bit 122.
                                // maskIndex must be below the length, or Get receives a negative
                                // index and throws ArgumentOutOfRangeException.
                                if (bitArray.Get(length - x.Value.maskIndex - 1)) return true;
                                return false;
                            })
                            .Select(x => x.Value.displayName).ToList();
            if (values.Count == 1)
            {
                return values[0];
            }
            var moreCount = string.Join(", ", values);
            return "{0} Admin Roles ({1})".FormatWith(values.Count, moreCount);
        }
        /// <summary>
        /// The value is only tested for zero to choose "-"; the role shown comes from obj's
        /// roleTemplateId property, not from the mask bits. An id missing from
        /// DirectoryRoleTemplatesInfo falls back to a fixed default entry of the same table.
        /// </summary>
        public static string MaskTransformer_RoleForSingleRole(object value, object obj = null)
        {
            var bitArray = Convert.ToInt64(value);
            var roleTemplateIdValue = obj?.GetType().GetProperty("roleTemplateId")?.GetValue(obj);
            // The unboxing cast runs before the zero test, so obj must carry a non-null Guid
            // roleTemplateId even when the mask is zero; a null obj or a missing property leaves
            // null here, and the cast throws NullReferenceException.
            Guid roleTemplateId = (Guid)roleTemplateIdValue;
            if (bitArray == 0)
            {
                return "-";
            }
            else
            {

                if (DirectoryRoleTemplatesInfo.Items.ContainsKey(roleTemplateId))
                {
                    return DirectoryRoleTemplatesInfo.Items[roleTemplateId].displayName;
                }

                return DirectoryRoleTemplatesInfo.Items[Guid.Empty].displayName;

            }
        }
        /// <summary>
        /// The count is the number of comma-separated pieces in the flag helper's result. A single
        /// name, or "-", is returned as is; "A, B" becomes "2 Types (A, B)".
        /// </summary>
        public static string FlagValueTransform_GuestType(object value, object obj = null)
        {
            if (value == null)
                return "-";
            var result = ValueTransformer.EnumTransformer_Flag(typeof(ConditionalAccessGuestOrExternalUserTypes), value.ToString());
            var guestCount = result.Split(',').Length;
            if (result.Equals("-") || guestCount <= 1)
            {
                return result;
            }
            return $"{guestCount} Types ({result})";
        }
        /// <summary>
        /// Same counting as FlagValueTransform_GuestType, over AuthStrengthCombinations, with
        /// "Combinations" as the label.
        /// </summary>
        public static string FlagValueTransform_AuthStrengthCombination(object value, object obj = null)
        {
            if (value == null)
                return "-";
            var result = ValueTransformer.EnumTransformer_Flag(typeof(Msol.Data.AuthStrengthCombinations), value.ToString());
            var guestCount = result.Split(',').Length;
            if (guestCount <= 1 || result.Equals("-"))
            {
                return result;
            }
            return $"{guestCount} Combinations ({result})";
        }

        /// <summary>
        /// Expects a string holding a JSON array of proxy addresses in "prefix:address" form. The
        /// entry whose prefix is exactly "SMTP" in upper case becomes the primary, and the last
        /// such entry wins. Any other prefixed entry keeps only its address part, and an entry
        /// without a colon is kept whole. Example: ["SMTP:a@x", "smtp:b@x"] gives "2 Addresses -
        /// (Primary: a@x | Others: b@x)".
        /// </summary>
        public static string SMTPAddressTransformer(object value, object obj = null)
        {
            if (value == null)
                return "-";
            // A direct cast, so a non-string value throws InvalidCastException instead of being
            // converted.
            var valueString = (string)value;

            string primaryString = "";
            List<string> emailAddresses = new List<string>();
            if (valueString.IsNullOrEmpty())
                return "-";
            List<string> proxyAddresses = valueString.DeserializeFromJson<List<string>>();

            foreach (var address in proxyAddresses)
            {
                // Split cuts at every colon and only piece 1 is kept, so text after a second colon
                // is dropped.
                string[] addressArray = address.Split(':');
                if (addressArray.Length > 1)
                    if (addressArray[0] == "SMTP")
                        primaryString = addressArray[1];
                    else
                        emailAddresses.Add(addressArray[1]);
                else
                    emailAddresses.Add(address);
            }
            // The count adds one for the primary slot to the number of other addresses; with no
            // other addresses, only the primary is returned.
            if (emailAddresses.Any())
                return $"{emailAddresses.Count + 1} Addresses - (Primary: {primaryString} | Others: {string.Join(", ", emailAddresses)})";
            else
                return primaryString;
        }
        /// <summary>
        /// Turns a JSON array of "key:value" strings into an indented JSON object. The key is the
        /// text before the first colon with '[' and ']' trimmed from its ends. The value is
        /// everything after the first colon, joined back with ':', or "-" when there is no colon.
        /// Example: ["[Owner]:a:b", "Tag"] gives {"Owner": "a:b", "Tag": "-"}.
        /// </summary>
        public static object ConvertListToJson(object input, object obj = null)
        {
            // Empty input returns the char '-', not a string.
            if (input == null || input.ToString().IsNullOrEmpty() || input.ToString() == "[]")
                return '-';
            Dictionary<string, string> resultArray = new Dictionary<string, string>();
            var list = JsonConvert.DeserializeObject<List<string>>(input.ToString());
            // ToDictionary throws ArgumentException on a repeated key, so keys must be unique
            // after trimming; surrounding spaces are not trimmed.
            resultArray = list.ToDictionary(item => (item.Split(':')[0].Trim('[',']')), item => { var items = item.Split(':'); return items.Length > 1 ? string.Join(":", items.Skip(1)) : "-"; });
            return JsonConvert.SerializeObject(resultArray, Formatting.Indented);
        }
        /// <summary>
        /// Resolves the set bits to service types through ServiceType.GetServiceTypes. Unlike
        /// MaskTransformer_Role, only the generic wrapper with a bitArray property is read, so any
        /// other type gives "-". One service shows its display name; several show "N Products (A,
        /// B)".
        /// </summary>
        public static string MaskTransformer_License(object value, object obj = null)
        {
            BitArray bitArray = null;
            if (value == null)
            {
                return "-";
            }
            if (value.GetType().IsGenericType)
            {
                bitArray = (BitArray)value.GetType().GetProperty("bitArray").GetValue(value);
            }
            if (bitArray == null) return "-"; if (!bitArray.HasAtleastOneSetBit()) return "-";

            var values = ServiceType.GetServiceTypes(bitArray);
            if (values.Count == 1)
            {
                return values[0].serviceDisplayName;
            }
            var moreCount = string.Join(", ", values.Select(x => (x.serviceDisplayName)));
            return "{0} Products ({1})".FormatWith(values.Count, moreCount);
        }

        /// <summary>
        /// Negative sizes mean "Unlimited". Otherwise the largest of TB, GB, MB and KB whose value,
        /// rounded to three decimals, reaches 1 is chosen, and the exact byte count is always
        /// appended. 1536 gives "1.5 KB (1536 bytes)", 500 gives "(500 bytes)", and 1048575 rounds
        /// up to "1 MB (1048575 bytes)".
        /// </summary>
        public static string SizeinStringTransformer(object value, object obj = null)
        {
            // The value's text must parse as a whole number for long.Parse, or it throws
            // FormatException.
            var inputValue = long.Parse(value.ToString());
            if (inputValue < 0)
            {
                return "Unlimited";
            }
            var inKB = (double)inputValue / 1024;
            var inMB = (double)inputValue / 1048576;
            var inGB = (double)inputValue / 1073741824;
            var inTB = (double)inputValue / 1099511627776;
            var result = new List<string>();
            if (Math.Round(inTB, 3) > 1 || Math.Round(inTB, 3) == 1)
                result.Add($"{Math.Round(inTB, 3)} TB");
            else if (Math.Round(inGB, 3) > 1 || Math.Round(inGB, 3) == 1)
                result.Add($"{Math.Round(inGB, 3)} GB");
            else if (Math.Round(inMB, 3) > 1 || Math.Round(inMB, 3) == 1)
                result.Add($"{Math.Round(inMB, 3)} MB");
            else if (Math.Round(inKB, 3) > 1 || Math.Round(inKB, 3) == 1)
                result.Add($"{Math.Round(inKB, 3)} KB");
            result.Add($"({inputValue} bytes)");

            return string.Join(" ", result);
        }

        /// <summary>
        /// -1 means "Unlimited"; any other tick count goes through TimeSpan.FromTicks and its
        /// default format, so 36000000000 ticks gives "01:00:00".
        /// </summary>
        public static string TickstoTimeSpan(object value,object obj=null)
        {
            if (long.Parse(value.ToString()) == -1)
            {
                return "Unlimited";
            }
            return TimeSpan.FromTicks(long.Parse(value.ToString())).ToString();
        }

        /// <summary>
        /// Reuses the multi-value helper with both noun arguments left empty.
        /// </summary>
        public static string MultiValueTransformer_CommaSeperatedValue(object value, object obj = null)
        {
            return ValueTransformer.MultiValueStringTransformer(value, "", "");
        }
    }
}
