/*
 * Turns ViewInfo descriptions into compiled persistent-model classes backed by tables, and records
 * each one as a DynamicTableMetaDataInfo row. GeneratePersistentModels compiles one ViewInfo
 * straight away. queueDpm and BulkGeneratePersistentModels form a two-step path: callers first
 * queue ViewInfos into the shared static list, then one bulk call compiles every changed entry
 * into a single assembly, registers it with NHibernate, can rebuild the schema, and empties the
 * queue. UpdateInReports points a report filter at a new model and refreshes the related caches.
 * GeneratePersistentModels, queueDpm and GenerateTableName each apply DC_ prefix rules to the
 * table name.
 */
using System;
using System.Runtime;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using MessagePack;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Configurations;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Util;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public class DynamicPersistentModelManager
    {
        /// <summary>
        /// Names of persistent models that queueDpm ignores; nothing in this class adds to the set,
        /// so callers fill it.
        /// </summary>
        public static HashSet<string> avoid = new HashSet<string>();
        public static string DPM_TABLE_NAME_PREFIX = "DC_";
        /// <summary>
        /// Queue shared by queueDpm and BulkGeneratePersistentModels; it is static, so entries stay
        /// until a bulk call with a non-null assembly clears it.
        /// </summary>
        public static List<ViewInfo> ViewInfos = new List<ViewInfo>();

        /// <summary>
        /// Order matters: the relation cache gets the new model and its parents before the filter
        /// is saved with that model, and the metadata row is written before the other caches are
        /// updated from the model and its primary parent. Any exception is only logged and nothing
        /// is undone, so steps already done stay done; if GetFilter yields null, the assignment
        /// throws and every later step is skipped.
        /// </summary>
        public static void UpdateInReports(ReportUpdationModel reportUpdationInfo,ViewInfo viewInfo, DynamicTableInputInfo dynamicTableInputInfo)
        {
            Log.Info("inside reports update route");

            try
            {
                PersistentModelRelationCache.InsertAll(reportUpdationInfo.newPersitentModel, reportUpdationInfo.parentPersitentModels, true);
                ReportsFilter filter = ReportHelper.GetFilter(reportUpdationInfo.filterId);
                filter.persistentModel = reportUpdationInfo.newPersitentModel;
                DBService.Update(filter);

                LocalUtil.AddGlobalAttributeReferenceForDynamicPersistentModels(reportUpdationInfo.newPersitentModel);

                DBService.TryInsertOrUpdate(new DynamicTableMetaDataInfo { persistentModel = reportUpdationInfo.newPersitentModel, inputInfo = dynamicTableInputInfo, viewInfo = viewInfo });
                AttributesCache.UpdateOtherCachesForDynamicPersistentModel(reportUpdationInfo.newPersitentModel, dynamicTableInputInfo.primaryParent);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Normalizes viewInfo.tableName, then compiles and saves metadata only when hasDpmChanged
        /// reports a change. A null table name becomes DC_ plus the underscore form of the class
        /// name. With addPrefix true, 'orders' becomes 'DC_orders'. 'DC_orders', or a name starting
        /// with 'dynamicclasses', is kept as it is.
        /// </summary>
        public static void GeneratePersistentModels(ViewInfo viewInfo, bool executeUpdateSchema = false, bool initialization = true, bool addPrefix = true)
        {
            if (viewInfo.tableName == null)
                viewInfo.tableName = DPM_TABLE_NAME_PREFIX + PersistentModelInfo.GetClassNameFromPersistentModelFullName(viewInfo.persistentModelName).CamelCaseToUnderscroreCase();
            else if (!viewInfo.tableName.StartsWith("dynamicclasses") && !viewInfo.tableName.StartsWith(DPM_TABLE_NAME_PREFIX) && addPrefix)
                viewInfo.tableName = DPM_TABLE_NAME_PREFIX + viewInfo.tableName;
            // Marks the model as table-backed rather than view-based; BulkGeneratePersistentModels
            // reads this flag to choose which tables it drops in dev mode.
            viewInfo.isViewBasedPersistentModel = false;
            // Unchanged definitions return here, so there is no compile and no metadata write; the
            // table name has still been rewritten on viewInfo.
            if (!viewInfo.hasDpmChanged())
            {
                return;
            }
            PersistentModelSourceGenerator generator = new PersistentModelSourceGenerator(viewInfo);
            CompilerHelper helper = new CompilerHelper();
            try
            {
                // Compiles under the latest assembly name from viewInfo; executeUpdateSchema and
                // initialization are passed straight to the helper.
                var assembly = helper.Compile(viewInfo.GetLatestAssemblyName(),
                    generator.GenerateCurrentSourceCode(), "", executeUpdateSchema: executeUpdateSchema,
                    initialization);
                // Runs only after a compile that did not throw; a compile exception skips it and
                // is only logged. The usage map starts with a single OtherDpm entry, and the
                // category is Others.
                DBService.ForceInsertOrUpdate(new DynamicTableMetaDataInfo(viewInfo,
                    new Dictionary<string, List<string>> { { "OtherDpm", new List<string> { "Some dependents" } } },
                    DynamicPersistentModelCategory.Others));
            }
            catch (Exception e)
            {
                Log.Exception(e, "error while compiling in generatepersistenmodel source code ");
            }
            return;
        }

        /// <summary>
        /// Normalizes tableName and appends the ViewInfo to the shared queue without compiling;
        /// names in avoid are dropped silently. Unlike GeneratePersistentModels there is no
        /// 'dynamicclasses' exception, and a name without the prefix goes through
        /// GetClassNameFromPersistentModelFullName before DC_ is added. Queuing the same ViewInfo
        /// twice adds it twice.
        /// </summary>
        public static void queueDpm(ViewInfo viewInfo, bool addPrefix = true)
        {
            if (avoid.Contains(viewInfo.persistentModelName)) return;

            if (viewInfo.tableName == null)
                viewInfo.tableName = DPM_TABLE_NAME_PREFIX + PersistentModelInfo.GetClassNameFromPersistentModelFullName(viewInfo.persistentModelName).CamelCaseToUnderscroreCase();
            else if (!viewInfo.tableName.StartsWith(DPM_TABLE_NAME_PREFIX) && addPrefix)

                viewInfo.tableName = DPM_TABLE_NAME_PREFIX + PersistentModelInfo.GetClassNameFromPersistentModelFullName(viewInfo.tableName);

            viewInfo.isViewBasedPersistentModel = false;

            ViewInfos.Add(viewInfo);
        }

        /// <summary>
        /// Compiles every queued ViewInfo whose hasDpmChanged is true into one assembly called
        /// assemblyName, and returns the names of those models. With initialization false nothing
        /// is compiled and an empty list comes back. Callers must queue with queueDpm first.
        /// </summary>
        public static List<string> BulkGeneratePersistentModels(string assemblyName, bool executeUpdateSchema = false, bool initialization = true)
        {
            List<ViewInfo> affectedDPM = new List<ViewInfo>();

            if (initialization)
            {
                var stringBuilder = new StringBuilder();
                // One using header goes first, and each model adds its source without a header, so
                // all the classes share one compilation unit.
                stringBuilder.Append(Constants.GetUsingHeaderString());
                foreach (ViewInfo viewInfo in ViewInfos)
                {
                    if (!viewInfo.hasDpmChanged())
                    {
                        continue;
                    }
                    affectedDPM.Add(viewInfo);

                    PersistentModelSourceGenerator generator = new PersistentModelSourceGenerator(viewInfo);
                    stringBuilder.Append(generator.GenerateCurrentSourceCodeWithoutHeader());
                }
                // Returning here does not clear ViewInfos, so unchanged entries stay queued for
                // the next call.
                if (affectedDPM.Count == 0)
                {
                    return new List<string>();
                }

                CompilerHelper helper = new CompilerHelper();
                Assembly assembly = helper.CompileAll(stringBuilder.ToString(),
                    assemblyName);
                // A null assembly skips registration, the schema update, the metadata writes and
                // the clearing, so the queue survives a failed compile; the changed names are
                // still returned.
                if (assembly != null)
                {
                    PluginManager.LoadedAssemblies.Add(assembly);

                    if (initialization) PersistentManager.NHibernatePersistentManager.Update(assembly, true);
                    if (executeUpdateSchema)
                    {
                        var types = new List<Type>();
                        foreach (var persistentModelName in affectedDPM.Select(x => x.persistentModelName))
                        {
                            // Types that ReportConfigCache cannot resolve are left out of the view
                            // rebuild.
                            Type type = ReportConfigCache.GetPersistentModelType(persistentModelName, true);

                            if (type != null)
                            {
                                types.Add(type);
                            }
                        }

                        // RebuildViewsOnTable receives the resolved types and a callback. In dev
                        // mode the callback drops the tables of changed models that are not
                        // view-based, then runs UpdateSchema for the new assembly.
                        DBService.RebuildViewsOnTable(types,
                            () =>
                            {
                                if (AppConfig.IsDevMode)
                                {
                                    foreach (string tableName in affectedDPM.Where(x => !x.isViewBasedPersistentModel).Select(x => x.tableName))
                                    {
                                        DBService.DropTable(tableName);
                                    }
                                }

                                PersistentManager.NHibernatePersistentManager.UpdateSchema(new List<Assembly>() { assembly },
                            null);
                            }
                            );
                        
                    }
                    // Metadata is written for every queued entry, changed or not, before the queue
                    // is emptied.
                    foreach (ViewInfo viewInfo in ViewInfos)
                    {
                        DBService.ForceInsertOrUpdate(new DynamicTableMetaDataInfo(viewInfo,
                            new Dictionary<string, List<string>> { { "OtherDpm", new List<string> { "Some dependents" } } },
                            DynamicPersistentModelCategory.Others));
                    }
                    ViewInfos.Clear();
                }
            }
            return affectedDPM.Select(x => x.persistentModelName).ToList();
        }

        /// <summary>
        /// Computes the name without changing viewInfo. Unlike the other two methods it has no
        /// addPrefix switch: DC_ is added to any non-null name that does not start with
        /// 'dynamicclasses', so 'orders' gives 'DC_orders'.
        /// </summary>
        public static string GenerateTableName(ViewInfo viewInfo)
        {
            string resul = viewInfo.tableName;
            if (viewInfo.tableName == null)
                resul = DPM_TABLE_NAME_PREFIX + PersistentModelInfo.GetClassNameFromPersistentModelFullName(viewInfo.persistentModelName).CamelCaseToUnderscroreCase();
            else if (!viewInfo.tableName.StartsWith("dynamicclasses"))
                resul = DPM_TABLE_NAME_PREFIX + viewInfo.tableName;
            return resul;

        }
    }
}
