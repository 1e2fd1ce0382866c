using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Transform;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Helpers;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Configurations;
using System.Linq;
using Zalmevan.Common.Utils;
using System;
using Zalmevan.Configurations.Enums;

namespace Zalmevan.ProductCore.Helpers.Patch
{
    public class GeneralPatchHelper
    {

        /// <summary>
        /// Placeholder task with no work; it always reports success.
        /// </summary>
        public static  bool SamplePatchFunction()
        {
            return true;
        }
            
        /// <summary>
        /// Clearing runs first so the previous version's copies are gone before new ones are made;
        /// this returns true whatever the two steps report, since both catch and log their own
        /// errors.
        /// </summary>
        public static bool RefreshProductCoreSnapshot()
        {
            ClearPreviousProductCoreSnapshot();
            CreateProductCoreSnapshot();
            return true;
        }

        public static bool CreateProductCoreSnapshot()
        {
            try
            {
                string versionPrefix = GenerateVersionPrefix(InstallationConfig.patchSupported);

                using (var session = DBService.GetSession())
                {
                    // pg_tables lists PostgreSQL tables; ILIKE matches case-insensitively and the
                    // pattern is bound as a parameter.
                    var sqlQuery = "SELECT tablename FROM pg_tables WHERE tablename ILIKE :pattern ";
                    IList<string> tables = session.CreateSQLQuery(sqlQuery).SetParameter("pattern", ModulesEnum.ProductCore + "%").List<string>();
                    foreach (string table in tables)
                    {
                        // Each match is copied as prefix plus name, so with prefix v6008_ a table
                        // named productcore_x becomes v6008_productcore_x.
                        DBService.CloneTable(table, versionPrefix + table);
                    }
                }
                return true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true, new object[]
                {

                });
                return false;
            }
        }

        public static bool ClearPreviousProductCoreSnapshot()
        {
            try
            {
                // A non-numeric last version part makes int.Parse throw; the catch below logs it
                // and the step returns false.
                var previousVersion = GetPreviousVersion(InstallationConfig.patchSupported);
                string versionPrefix = GenerateVersionPrefix(previousVersion);
                using (var session = DBService.GetSession())
                {
                    var sqlQuery = "SELECT tablename FROM pg_tables WHERE tablename ILIKE :pattern ";
                    IList<string> tables = session.CreateSQLQuery(sqlQuery).SetParameter("pattern", versionPrefix + "%").List<string>();
                    foreach (string table in tables)
                    {
                        DBService.DropTable(table);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true, new object[]
                {

                });
                return false;
            }
        }

        // Get the previous version based on the current version
        public static string GetPreviousVersion(string currentVersion)
        {
            // Split the version string by '.'
            string[] parts = currentVersion.Split('.');

            // Decrement the last part of the version
            parts[parts.Length - 1] = (int.Parse(parts[parts.Length - 1]) - 1).ToString();

            // Join the parts back together and return
            return string.Join(".", parts);
        }

        private static string GenerateVersionPrefix(string version)
        {
            return "v" + version.Replace(".", "") + "_";
        }

        public static bool ClearEditionPacks()
        {
            try
            {
                // The table is emptied first, then both cache keys are deleted so no cached copy
                // of the old packs or product items remains.
                DBService.TruncateTable("license_edition_packs");

                CacheManager.Delete($"global-edition-packs");
                CacheManager.Delete("Global-Product-Items");

                Log.Info("License-edition-packs and Global-Product-Items cache cleared in patch.");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true, new object[]
                {

                });
            }
            return false;
        }
    }
}
