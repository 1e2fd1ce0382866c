using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.ValueTransformer;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Helper
{
    /// <summary>
    /// The part of the audit value transformer that needs the registered domains: look-ups of
    /// objects and schema names in the directory, and the spreadsheet of further message texts.
    /// </summary>
    public partial class ActiveDirectoryAuditValueTransformer
    {
        private static readonly ConcurrentDictionary<string, string> schemaNames = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Makes the SID and message-table look-ups available to report columns by name.
        /// </summary>
        public static void PreInitializer()
        {
            ValueTransformer.RegisterTransformer("SecurityIdentifierTransformer", (source, obj) => SecurityIdentifierTransformer((string)source?.ToString(), obj));
            ValueTransformer.RegisterTransformer("MessageTable_Transformer", (source, obj) => MessageTable_Transformer((string)source?.ToString()));
        }

        /// <summary>
        /// Adds the message texts of the spreadsheet's MessageTable sheet; a row repeats or
        /// replaces a text of the built-in table.
        /// </summary>
        public static void Initialize()
        {
            string transformedValuesFile = Plugin.ActiveDirectory.configDirectory + "/auditTransformedValues.xls";
            try
            {
                if (!ExcelLoader.FileExists(transformedValuesFile))
                {
                    Log.Info("No message table file at " + transformedValuesFile);
                    return;
                }
                ExcelLoader.LoadExcelSheet1<AdTransformedValueXlsLoadVariables>(transformedValuesFile, "MessageTable", row =>
                {
                    if (string.IsNullOrWhiteSpace(row.OriginalValue) || row.TransformedValue == null) return false;
                    messageTable[row.OriginalValue.Trim()] = row.TransformedValue;
                    return true;
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Searches the domain with the filter and returns the values of the property, keyed by
        /// the property name; null when the search fails.
        /// </summary>
        public static Dictionary<string, List<object>> IsADObjectExist(ADDomains domain, string filter, string propertyName)
        {
            try
            {
                using (var root = ADCommonFunctions.rootEntry(domain))
                using (var searcher = new DirectorySearcher(root, filter, new[] { propertyName }))
                using (var results = searcher.FindAll())
                {
                    var values = new List<object>();
                    foreach (SearchResult result in results)
                    {
                        foreach (var value in result.Properties[propertyName])
                            values.Add(value);
                    }
                    return new Dictionary<string, List<object>> { { propertyName, values } };
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, filter);
                return null;
            }
        }

        private static string EscapeGuid(Guid guid)
        {
            return string.Concat(guid.ToByteArray().Select(b => "\\" + b.ToString("x2")));
        }

        /// <summary>
        /// Finds the object whose attribute holds the GUID in any registered domain and returns
        /// the wanted attribute, e.g. the distinguished name by objectGUID, or a policy's display
        /// name by its "{GUID}" cn. The GUID itself is returned when no domain knows it.
        /// </summary>
        public static string GUIDTransformer(Guid guid, string searchAttribute = "objectGUID", string returnAttribute = "distinguishedName")
        {
            string value = searchAttribute.Equals("objectGUID", StringComparison.OrdinalIgnoreCase) || searchAttribute.Equals("schemaIDGUID", StringComparison.OrdinalIgnoreCase)
                ? EscapeGuid(guid)
                : "{" + guid.ToString().ToUpperInvariant() + "}";
            foreach (var domain in TableCache.GetAll<ADDomains>() ?? new List<ADDomains>())
            {
                var found = IsADObjectExist(domain, $"({searchAttribute}={value})", returnAttribute);
                if (found != null && found[returnAttribute].Count > 0)
                    return found[returnAttribute][0]?.ToString();
            }
            return guid.ToString();
        }

        /// <summary>
        /// Searches the schema naming context of the first domain that answers; results, misses
        /// included, are kept for the life of the process.
        /// </summary>
        private static string SchemaLookup(string key, string filter, string returnAttribute)
        {
            return schemaNames.GetOrAdd(key, _ =>
            {
                foreach (var domain in TableCache.GetAll<ADDomains>() ?? new List<ADDomains>())
                {
                    if (domain.SchemaNamingContext == null) continue;
                    try
                    {
                        var schema = ADCommonFunctions.SchemaNamingContextEntry(domain, domain.SchemaNamingContext);
                        using (var searcher = new DirectorySearcher(schema, filter, new[] { returnAttribute }))
                        {
                            var result = searcher.FindOne();
                            return result != null && result.Properties[returnAttribute].Count > 0 ? result.Properties[returnAttribute][0]?.ToString() : null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, filter);
                    }
                }
                return null;
            });
        }

        /// <summary>
        /// The schema class or attribute name of a schemaIDGUID; the GUID when the schema does not
        /// list it.
        /// </summary>
        public static string ParseSchemaIdGuid(string guid)
        {
            if (!Guid.TryParse(guid, out Guid value)) return guid;
            return SchemaLookup("guid:" + value, $"(schemaIDGUID={EscapeGuid(value)})", "lDAPDisplayName") ?? guid;
        }

        /// <summary>
        /// The schema's common name of a class or attribute, e.g. "user" gives "User"; the name
        /// itself when the schema does not list it.
        /// </summary>
        public static string GetCommonName(string ldapDisplayName)
        {
            if (string.IsNullOrWhiteSpace(ldapDisplayName) || ldapDisplayName == "-") return null;
            return SchemaLookup("cn:" + ldapDisplayName, $"(&(lDAPDisplayName={ldapDisplayName})(|(objectClass=classSchema)(objectClass=attributeSchema)))", "cn")
                   ?? ldapDisplayName;
        }
    }
}
