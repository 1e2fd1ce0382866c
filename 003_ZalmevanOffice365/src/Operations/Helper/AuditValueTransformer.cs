/*
 * Turns raw Office 365 audit values into display strings, and checks at start-up that audit record
 * types carry a CreationTime attribute. PreInitializer registers most of the transformers with
 * ValueTransformer under string names, and Initialize then runs that check over the fixed audit
 * types and every type in AuditLogRecordClasses. The name/value transformers parse JSON arrays
 * into a flat dictionary with readable keys and return it as a JSON string. Null input usually
 * becomes "-". Text that does not parse is returned with its outer brackets trimmed.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.OnDemandAction;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Activity.Schema;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Zalmevan.Office365.Operations.Helper
{
    public class AuditValueTransformer : IOnDemandInitializer, IMicroserviceEnabledOnDemandInitializer
    {
        #region Audit Attributes
        /// <summary>
        /// Attribute names used in audit records. Of these, only creationTime is read in this
        /// class, by AllAuditClasses.
        /// </summary>
        private static string tenantId = "TenantId";
        private static string creationTime = "CreationTime";
        private static string resultStatus = "ResultStatusId";
        private static string userType = "UserType";
        private static string objectId = "ObjectId";
        private static string userGuid = "UserGuid";
        private static string operation = "Operation";
        #endregion
        public void StaticInitializer()
        {
        }
        public void Initialize(OnDemandInitializerContextProfile context)
        {
            // The whole type scan runs inside ExceptionUtil.Try, so every audit type goes through
            // the same call.
            ExceptionUtil.Try(() => Initiallize());
        }
        static void Initiallize()
        {
            AllAuditClasses(typeof(AuditRecord));
            AllAuditClasses(typeof(AuditRecordWithUserDetail));
            AllAuditClasses(typeof(AggregatedAuditOperationWithUserDetail));
            // Covers every record type registered in AuditLogRecordClasses, besides the fixed
            // types listed around it.
            foreach (var item in AuditLogRecordClasses.Items.Values)
            {
                AllAuditClasses(item.classType);
            }
            AllAuditClasses(typeof(ExchangeMailbox));
        }
        public static void PreInitializer()
        {
            // Each transformer is registered under a string name. LocalTimeToISO and
            // AuditUserTypeTransformer are not registered here.
            ValueTransformer.RegisterTransformer("NameValuePairTransformer_Audit", NameValuePairTransformer_Audit);
            ValueTransformer.RegisterTransformer("NameNewValuePairTransformer_Audit", NameNewValuePairTransformer_Audit);
            ValueTransformer.RegisterTransformer("IdType5Transformer", IdType5Transformer);
            ValueTransformer.RegisterTransformer("NameValuePairTransformer_Audit_Dict", NameValuePairTransformer_Audit_Dict);
            ValueTransformer.RegisterTransformer("PopulateOperationUsingOperationId", PopulateOperationUsingOperationId);
            ValueTransformer.RegisterTransformer("AuditResultStatusTransformer", AuditResultStatusTransformer);
            ValueTransformer.RegisterTransformer("CamelCaseToSpaceSeparatorIgnoringPsCmdlet", CamelCaseToSpaceSeparatorIgnoringPsCmdlet);
        }
        public static void AllAuditClasses(Type item)
        {
            // Only logs: nothing is registered or changed when the cached attribute map for the
            // type has no CreationTime entry.
            if (item != null)
            {
                var attrs = AttributesCache.GetAttributesesByNameMap(item.FullName);
                if (attrs == null || !attrs.ContainsKey(creationTime))
                    Log.Enabled("Attribute Transformation Couldn't Added For " + item.Name + "." + AuditValueTransformer.creationTime);
            }
        }
        public static string LocalTimeToISO(object source, object obj = null)
        {
            DateTime time = (DateTime)source;
            // Subtracts the local UTC offset taken at the current moment, not at the value's own
            // date, then formats with the round-trip "O" pattern. With a +05:30 offset, 10:00
            // becomes 04:30.
            return time.AddTicks(-TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).Ticks).ToString("O");
        }
        public static string NameValuePairTransformer_Audit(object source, object obj = null)
        {
            return KeyValueTransformer<NameValuePair>(source);
        }
        public static string NameValuePairTransformer_Audit_Dict(object source, object obj = null)
        {
            return KeyValueTransformer_Dictionary<NameValuePair>(source);
        }
        public static string AuditResultStatusTransformer(object source, object obj = null)
        {
            // The source must be a boxed int. Only 0 and 1 have names, and any other code gives
            // "Unknown".
            int stat = (int)source;
            if (stat == 0)
                return "Failed";
            else if (stat == 1)
                return "Succeeded";
            else return "Unknown";
        }
        public static string AuditUserTypeTransformer(object source, object obj = null)
        {
            return ((UserType)source).ToString();
        }
        public static string PopulateOperationUsingOperationId(object source, object obj = null)
        {
            // Ignores source and reads the OperationId property of the containing object by
            // reflection, then looks up its friendly name.
            int operationId = (int)obj?.GetType().GetProperty("OperationId")?.GetValue(obj);
            if (AuditOperationInfo.ItemsById.ContainsKey(operationId))
            {
                return AuditOperationInfo.ItemsById[operationId].friendlyName;
            }
            else return "Unknown";
        }

        public static string NameNewValuePairTransformer_Audit(object source, object obj = null)
        {
            if (source == null) return "-";
            var arr = ((string)source).DeserializeFromJson<List<NameNewValuePair>>();
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (var item in arr)
            {
                // Each entry yields two keys. For example, Name "DisplayName" with OldValue null
                // and NewValue "Bob" gives "<split name> - (Old)": "-" and "<split name> - (New)":
                // "Bob".
                var key = StringUtil.CamelCaseToSpaceSeparated(item.Name);
                dict[key + " - (Old)"] = item.OldValue ?? "-";
                dict[key + " - (New)"] = item.NewValue ?? "-";
            }
            return dict.ToJsonString();
        }
        class NameValuePair : KeyValuePair
        {
            public string Value;
            public override string GetValue()
            {
                return Value;
            }
        }
        class NameNewValuePair : KeyValuePair
        {
            public string NewValue;
            public string OldValue;
            public override string GetValue()
            {
                // Joins both values as "old => new". KeyValueTransformer later passes this result
                // through TrimStartEnd with the "[] => [" marker.
                return (OldValue + " => " + NewValue);
            }
        }
        public class KeyValuePair
        {
            public string Name;
            public string key;
            public string GetKey()
            {
                // Name wins unless it is null or empty, and key is the fallback.
                if (!Name.IsNullOrEmpty())
                    return Name;
                return key;
            }
            public virtual string GetValue()
            {
                return "";
            }
        }

        private static string KeyValueTransformer<T>(object source) where T : KeyValuePair
        {
            try
            {
                if (source == null)
                    return "-";
                // A parse failure yields null rather than an exception, so non-JSON text is
                // returned with its brackets trimmed.
                var ar = ExceptionUtil.JustTry<List<T>>(
                    () => source.ToString().DeserializeFromJson<List<T>>(), null);
                if (ar == null)
                    return source.ToString().TrimStartEnd("[", "]");
                if (ar.Count == 0) return "-";

                Dictionary<string, string> dict = new Dictionary<string, string>();
                foreach (var item in ar)
                {
                    var val = item.GetValue();
                    // The value goes through TrimStartEnd with the "[] => [" and "];" markers, and
                    // each semicolon gets a space on both sides.
                    val = val?.Trim().TrimStartEnd("[] => [", "];")?.Replace(";", " ; ");
                    // When both Name and key are set, both become keys with the same value. A
                    // later item with the same key overwrites an earlier one. Trailing dots are
                    // dropped and inner dots become " - ", so "Mailbox.Quota." becomes "Mailbox -
                    // Quota" before the camel-case split.
                    if (item.Name != null)
                        dict[StringUtil.CamelCaseToSpaceSeparated(item.Name.TrimEnd(".").Replace(".", " - "))] = val;
                    if (item.key != null)
                        dict[StringUtil.CamelCaseToSpaceSeparated(item.key.TrimEnd(".").Replace(".", " - "))] = val;
                }
                var transformed = dict.ToJsonString();
                return transformed;
            }
            catch (Exception ex)
            {
                // On any failure the raw source is logged and returned unchanged.
                Log.Info(source?.ToString());
                Log.Exception(ex);
            }
            return source?.ToString();
        }
        private static string KeyValueTransformer_Dictionary<T>(object source)
        {
            try
            {
                if (source == null)
                    return "-";
                // The literal "[]" is treated as empty before any parsing.
                if (source.ToString() == "[]")
                    return "-";
                var ar = ExceptionUtil.JustTry<List<object>>(
                    () => source.ToString().DeserializeFromJson<List<object>>(), null);
                if (ar == null)
                {
                    return source.ToString().TrimStartEnd("[", "]");
                }
                Dictionary<string, string> dict = new Dictionary<string, string>();
                foreach (var item in ar)
                {
                    // Items that are not JSON objects, or that have neither Name nor key, are
                    // skipped. Name is preferred over key, and the Value token is copied as text.
                    var entry = item as JObject;
                    var name = entry?.Value<string>("Name") ?? entry?.Value<string>("key");
                    if (name == null)
                        continue;
                    dict[StringUtil.CamelCaseToSpaceSeparated(name.TrimEnd(".").Replace(".", " - "))] = entry["Value"]?.ToString();
                }
                return dict.ToJsonString();
            }
            catch (Exception ex)
            {
                Log.Info(source?.ToString());
                Log.Exception(ex);
            }
            return source?.ToString();
        }
        public static string CamelCaseToSpaceSeparatorIgnoringPsCmdlet(object source, object obj = null)
        {
            // Text with letters, a hyphen and letters, such as "Set-Mailbox", is returned
            // untouched. Everything else, including null, goes to the general camel-case splitter.
            if (source != null && Regex.IsMatch((string)source, "[A-Za-z]+[-][A-Za-z]+"))
                return source.ToString();
            else return ValueTransformer.CamelCaseToSpaceSeparator(source, obj);
        }
        public static string IdType5Transformer(object source, object obj = null)
        {
            if (source == null) return "-";
            var arr = ((string)source).DeserializeFromJson<List<IdTypePair>>();
            if (arr == null) return source.ToString();
            // IdTypePair is a struct, so when no item matches, FirstOrDefault gives a default
            // whose ID is null. The lookup then falls back to Type 1, then Type 0, and returns
            // null if neither exists.
            var val = arr.FirstOrDefault(item => item.Type == 5).ID;
            if (val == null)
                val = arr.FirstOrDefault(item => item.Type == 1).ID ??
                arr.FirstOrDefault(item => item.Type == 0).ID;
            return val;
        }
        struct IdTypePair
        {
            public string ID;
            public int Type;
        }
    }
}
