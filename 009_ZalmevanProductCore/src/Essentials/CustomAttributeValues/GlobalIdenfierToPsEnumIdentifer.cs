/*
 * Loads a sheet mapping global identifiers to psEnum identifiers into one static dictionary.
 * Lookups then resolve identifiers case-insensitively.
 */
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.CustomAttributeValues
{
    public class GlobalIdenfierToPsEnumIdentifer
    {
        private static IDictionary<string, string> globalIdentifierToPsEnumIdentifier = new Dictionary<string, string>();
        public virtual string psEnumIdenfifer { get; set; }
        public virtual string globalIdenfifier { get; set; }

        public static void initialize(string fileLocation)
        {
            ExcelLoader.LoadExcelSheet1<GlobalIdenfierToPsEnumIdentifer>(fileLocation, "GlobalIdenfierToPsEnumIdentifer", globalToPsEnumIdentifier =>
            {
                // Keys are lowercased here and at every lookup, so "Region" and "REGION" match; a
                // later sheet row with the same key overwrites an earlier one.
                globalIdentifierToPsEnumIdentifier[globalToPsEnumIdentifier.globalIdenfifier.ToLower()] = globalToPsEnumIdentifier.psEnumIdenfifer;

                return true;
            });
        }

        public static bool contains(string globalIdentifier)
        {
            return globalIdentifierToPsEnumIdentifier.ContainsKey(globalIdentifier.ToLower());
        }

        public static string getPsEnumIdenfier(string globalIdentifier)
        {
            // The dictionary indexer throws KeyNotFoundException for unknown identifiers, so
            // callers check contains first.
            return globalIdentifierToPsEnumIdentifier[globalIdentifier.ToLower()];
        }
    }
}
