/*
 * Converts raw directory attribute values into display text, such as dates, counts, IP addresses,
 * group types, session settings and tenant names. PreInitializer registers each converter with the
 * shared ValueTransformer under a string key, so it has to run before any lookup by those keys.
 * Every converter takes the raw value and an optional second object, and returns a string, or in
 * one case the raw value itself. Many of them use EmptyString's "-" as the placeholder for a
 * missing or zero value, and several hand their formatting on to ValueTransformer helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using ValueTransform = Zalmevan.ProductCore.Essentials.ValueTransformer.ValueTransformer;
using Zalmevan.ActiveDirectory.Helpers.Enums;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.ActiveDirectory.Operations.Helper
{
    public class ActiveDirectoryClientTransform
    {
        /// <summary>
        /// Each key is the exact text a lookup must use, so renaming a key or a method here changes
        /// which transformer, if any, that lookup finds.
        /// </summary>
        public static void PreInitializer()
        {
            #region Client-side Transformers
            ValueTransform.RegisterTransformer("AccountExpires_ClientTransfer", AccountExpires_ClientTransfer);
            ValueTransform.RegisterTransformer("TimeNotSet_ClientTransfer", TimeNotSet_ClientTransfer);
            ValueTransform.RegisterTransformer("Pwdlastset_ClientTransfer", Pwdlastset_ClientTransfer);
            ValueTransform.RegisterTransformer("Ipv4_ClientTransfer", Ipv4_ClientTransfer);
            ValueTransform.RegisterTransformer("EmptytoNotSet_Transformer", EmptytoNotSet_Transformer);
            ValueTransform.RegisterTransformer("ArrayTransformer_MembersCount", ArrayTransformer_MembersCount);
            ValueTransform.RegisterTransformer("ArrayTransformer_UsersCount", ArrayTransformer_UsersCount);
            ValueTransform.RegisterTransformer("Connectiontime_Transformer", Connectiontime_Transformer);
            ValueTransform.RegisterTransformer("WhenlimitReach_Transformer", WhenlimitReach_Transformer);
            ValueTransform.RegisterTransformer("AllowReconection_Transformer", AllowReconection_Transformer);
            ValueTransform.RegisterTransformer("RDSLogonpermission_Transformer", RDSLogonpermission_Transformer);
            ValueTransform.RegisterTransformer("ArrayTransformer_SecurityCount", ArrayTransformer_SecurityCount);
            ValueTransform.RegisterTransformer("ActiveDirectoryTenantIdTransformer", ActiveDirectoryTenantIdTransformer);
            ValueTransform.RegisterTransformer("DistinguishNameIntoName_Transformer", DistinguishNameIntoName_Transformer);
            ValueTransform.RegisterTransformer("LocalDateTimeTransformer_withRelativeNumberOfDays", LocalDateTimeTransformer_withRelativeNumberOfDays);
            ValueTransform.RegisterTransformer("NeverExpires_ClientTransfer", NeverExpires_ClientTransfer);
            ValueTransform.RegisterTransformer("GroupType_ClientTransfer", GroupType_ClientTransfer);
            ValueTransform.RegisterTransformer("ArrayTransformer_ComputersCount", ArrayTransformer_ComputersCount);
            ValueTransform.RegisterTransformer("ArrayTransformer_ContactsCount", ArrayTransformer_ContactsCount);
            ValueTransform.RegisterTransformer("ArrayTransformer_OUsCount", ArrayTransformer_OUsCount);
            ValueTransform.RegisterTransformer("FlagValueTransform_AdAdminRoles", FlagValueTransform_AdAdminRoles);
            ValueTransform.RegisterTransformer("ArrayTransformer_AdminsCount", ArrayTransformer_AdminsCount);
            ValueTransform.RegisterTransformer("NestedLevel_ClientTransfer", NestedLevel_ClientTransfer);
            #endregion
        }

        /// <summary>
        /// Returns an object rather than a string, because when the tenant id is not in the cache
        /// it gives back the original boxed id unchanged.
        /// </summary>
        static object ActiveDirectoryTenantIdTransformer(
            object value, 
            object obj = null /* Can Avoid this Param*/)
        {            
            try
            {
                // Unboxing only works when the value is a boxed int; any other type throws
                // InvalidCastException, which the catch below does not handle.
                int tenantName = (int)value;

                // Zero is treated as "no tenant" and is shown as the "-" placeholder without
                // consulting the cache.
                if (tenantName == 0) return EmptyString();

                return ScopeInfoCache<AdTenantInfo>.Get(tenantName,true).TenantFriendlyName;
            }
            catch (KeyNotFoundException)
            {
                return value;
            }
        }

        /// <summary>
        /// The shared placeholder that most transformers here return for missing, zero or
        /// unrecognised input, so changing it changes all of their output.
        /// </summary>
        public static string EmptyString()
        {
            return "-";
        }

        public static string ArrayTransformer_SecurityCount(
            object value, 
            object obj = null /* Can Avoid this Param*/)
        {
            // The singular and plural labels and the "-" empty text are passed to the shared
            // counter, which builds the final count text.
            return ValueTransform.CountTransformer(value, "Trustee", "trustees", EmptyString());
            
        }        

        public static string ArrayTransformer_MembersCount(object value, object obj = null)
        {
            return ValueTransform.CountTransformer(value, "Member", "Members", EmptyString());
        }

        public static string ArrayTransformer_ContactsCount(object value, object obj = null)
        {
            return ValueTransform.CountTransformer(value, "Contact", "Contacts", EmptyString());
        }

        public static string ArrayTransformer_OUsCount(object value, object obj = null)
        {
            return ValueTransform.CountTransformer(value, "OU", "OUs", EmptyString());
        }

        public static string ArrayTransformer_ComputersCount(object value, object obj = null)
        {
            return ValueTransform.CountTransformer(value, "Computer", "Computers", EmptyString());
        }

        public static string ArrayTransformer_AdminsCount(object value, object obj = null)
        {
            return ValueTransform.CountTransformer(value, "Admin", "Admins", EmptyString());
        }

        public static string ArrayTransformer_UsersCount(
            object value, 
            object obj = null /* Can Avoid this Param*/)
        {
            // Unlike the other count transformers, this one passes no empty-text argument, so what
            // an empty value shows is decided by the CountTransformer overload this call binds to.
            return ValueTransform.CountTransformer(value, "User", "Users");            
        }

        public static string FlagValueTransform_AdAdminRoles(object value, object obj = null)
        {
            // A null value stops here as "-" before ToString is called on it.
            if (value == null) return EmptyString();

            string AdAdminRule = ValueTransform.EnumTransformer_Flag(typeof(ADAdminRoles), value.ToString(), true);

            // The flag names come back as one comma-separated string, so the number of pieces is
            // the number of roles that are set.
            var AdAdminRuleArray = AdAdminRule.Split(',');

            // Zero or one piece is returned as it is; for example, three flag names A, B and C
            // come out as "3 Roles (A, B, C)".
            if(AdAdminRuleArray.Length <= 1 || AdAdminRuleArray.Length.Equals("-"))
            {
                return AdAdminRule;
            }
            else
                return $"{AdAdminRuleArray.Length} Roles ({AdAdminRule})";
        }

        public static string AccountExpires_ClientTransfer(
            object value, 
            object obj = null /* Can Avoid this Param*/)
        {           

            // Convert.ToString returns an empty string for null, so null input ends as "". The
            // comparison is against formatted text, so it depends on the current culture's date
            // format.
            string timeValue = Convert.ToString(value);
            return timeValue == "01-01-0001 00:00:00" || timeValue == "01-01-1601 05:30:00" ? 
                "Never Expires" : timeValue ?? "";
        }

        public static string TimeNotSet_ClientTransfer(
            object value, 
            object obj = null /* Can Avoid this Param*/)
        {
            string timeValue = Convert.ToString(value);
            // Matches the same two sentinel date strings as AccountExpires_ClientTransfer, but
            // shows "-" in place of "Never Expires".
            return timeValue == "01-01-0001 00:00:00" || timeValue == "01-01-1601 05:30:00" ?
                EmptyString() : timeValue ?? "";
        }

        public static string Pwdlastset_ClientTransfer(
            object value, 
            object obj = null /* Can Avoid this Param*/)
        {
            string timeValue = Convert.ToString(value);
            // Matches the same sentinel date strings and shows "(never)" for them.
            return timeValue == "01-01-0001 00:00:00" || timeValue == "01-01-1601 05:30:00" ? 
                "(never)" : timeValue ?? "";
        }

        public static string NeverExpires_ClientTransfer(object value, object obj = null)
        {
            // DateTime equality compares ticks only, so the Kind in this constant does not affect
            // the match. Any non-null value that is not a boxed DateTime throws on the cast.
            if (value == null || (DateTime)value == new DateTime(year: 9999, month: 12, day: 31, 23, 59, 59, kind: DateTimeKind.Utc))
                return "Never Expires";
            else
                return ValueTransform.DateTimeTransformer_withRelativeNumberOfDays(value, obj);
        }

        public static string Ipv4_ClientTransfer(
            object value, 
            object obj = null /* Can Avoid this Param*/)
        {
            // Zero is shown as "-" and is never formatted as an address.
            int ipAddr = Convert.ToInt32(value);

            if (ipAddr != 0)
            {
                byte[] bytes = BitConverter.GetBytes(ipAddr);

                Array.Reverse(bytes);

                System.Net.IPAddress ip_Addr = new System.Net.IPAddress(bytes);
                return ip_Addr.ToString();
            }
            return EmptyString();
        }

        public static string NestedLevel_ClientTransfer(
            object value,
            object obj = null /* Can Avoid this Param*/)
        {
            // Zero skips the switch and comes back as "0". Levels 1 to 3 get fixed wording and
            // every other non-zero value uses the "th" suffix.
            int lvl = Convert.ToInt32(value);

            if (lvl != 0)
            {
                switch (lvl)
                {
                    case 1:
                        return $"Direct Member";
                    case 2:
                        return $"2nd Level Member";
                    case 3:
                        return $"3rd Level Member";
                    default:
                        return $"{lvl}th Level Member";
                }
            }
            return $"{lvl}";
        }

        public static string GroupType_ClientTransfer(object value, object obj = null)
        {
            // Only the seven codes listed below get labels. Zero and any other code come back as
            // the plain number in text.
            int AdGroupType = Convert.ToInt32(value);

            if(AdGroupType != 0)
            {
                switch (AdGroupType)
                {
                    case -2147483646:
                        return "Security Group - Global";

                    case -2147483644:
                        return "Security Group - Domain Local";

                    case -2147483640:
                        return "Security Group - Universal";

                    case -2147483643:
                        return "Security Group - Builtin Local";

                    case 2:
                        return "Distribution Group - Global";

                    case 4:
                        return "Distribution Group - Domain Local";

                    case 8:
                        return "Distribution Group - Universal";
                }

                return $"{AdGroupType}";
            }           

            return $"{AdGroupType}";
        }

        public static string EmptytoNotSet_Transformer(object value, object obj = null /* Can Avoid this Param*/)
        {
            // The cast needs a string or null. A single space becomes "-", null becomes "<not
            // set>", and an empty string passes through unchanged.
            string result = (string)value;

            if (result == " ")
                return EmptyString();
            else if (result == null) 
                return "<not set>";
            else
                return result;
        }

        public static string WhenlimitReach_Transformer(object value, object obj = null)
        {
            string result = Convert.ToString(value);

            // Only the exact text "False" picks the first label, so null, which formats as "",
            // gets "End session".
            return result == "False" ? "Disconnect from session" : "End session";
        }


        public static string AllowReconection_Transformer(object value, object obj = null)
        {
            string result = Convert.ToString(value);

            // As above, only "False" maps to "From any client" and every other value maps to the
            // originating-client label.
            return result == "False" ? "From any client" : "From originating client only";
        }

        public static string RDSLogonpermission_Transformer(object value, object obj = null)
        {
            string result = Convert.ToString(value);

            // Only "False" gives "Allowed"; everything else, including null, gives "Deny".
            return result == "False" ? "Allowed" : "Deny";
        }

        public static string DistinguishNameIntoName_Transformer(object value, object obj = null)
        {
            string result = Convert.ToString(value);

            // Splits the distinguished name into its components, e.g.
            // "CN=Sales,OU=Groups,DC=example,DC=com" yields "CN=Sales" first.
            string[] x = result.Split(',');

            string name = null;



            foreach (var w in x)
            {
                // Takes the first component that starts with CN= in any letter case and drops the
                // three-character prefix, so the example gives "Sales". Null input formats as "",
                // finds no CN and returns "-".
                if (w.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                {
                    name = w.Substring(3);
                    
                   break;
                }
                    
            }

            return name == null ? EmptyString() : name;
        }

        public static string LocalDateTimeTransformer_withRelativeNumberOfDays(object value, object obj)
        {
            if(value != null)
            {
                // Parsing the value's text with the current culture lets both DateTime values and
                // date strings work. Text that does not parse is returned as it is through the
                // string cast.
                if (!DateTime.TryParse(value.ToString(), out DateTime timeValue))
                {
                    return (string)value;
                }
                else
                    return ValueTransform._DateTimeTransformer_withRelativeNumberOfDays(timeValue, obj, true, false, false, false);
            }
            else
            {
                return EmptyString();
            }
        }

        public static string Connectiontime_Transformer(object value, object obj = null)
        {
            string result = "Never";

            // The division below by 60,000 means the value is read as milliseconds and reduced to
            // whole minutes, e.g. 300,000 gives 5 and so "5 minutes".
            int minites = Convert.ToInt32(value);

            if (minites == 0)
                return result;

            // Integer division truncates, so 90,000 gives 1 and shows "1 minute".
            int Time = minites / 60000;

            if (Time == 1)
                return $"{Time} minute";
            else if (Time > 1 && Time < 60)
                return $"{Time} minutes";
            else if (Time >= 60 && Time < 1440)
            {
                // Hours are also truncated, e.g. 150 minutes / 60 gives "2 hours".
                Time = Time / 60;
                if (Time == 1)
                    return $"{Time} hour";
                else
                    return $"{Time} hours";
            }
            else
            {
                // From 1,440 minutes the result is shown in whole days. For example, 4,320 minutes
                // / 1,440 gives "3 days".
                Time = Time / 1440;
                if (Time == 1)
                    return $"{Time} day";
                else
                    return $"{Time} days";
            }
        }
    }
}
