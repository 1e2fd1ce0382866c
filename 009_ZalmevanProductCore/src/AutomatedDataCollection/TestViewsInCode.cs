/*
 * Compares, for each view defined in code, the parent tables or views the database reports against
 * the parents listed in DynamicPersistentModelConfigs.viewsInCode_To_Parents, then writes the
 * differences to two CSV files. IsViewsInCodeUpToDate runs the steps in order:
 * PopulateViewParentDetails fills ViewsFromDB, CompareViewsParents splits the differences into add
 * and remove lists, CheckForExtraViewsInExcel flags configured views whose type cannot be found,
 * and ExportToCSV writes both lists. All results live in static collections shared by these
 * methods, so the order of calls matters.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using CsvHelper;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Tool.hbm2ddl;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Zalmevan.Common.Extensions;
using NHibernate.Mapping.ByCode;
using System.Runtime.Versioning;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    /// <summary>
    /// Shape of one CSV row; its property names, view and parent, become the header that
    /// ExportToCSV writes.
    /// </summary>
    public class viewAndParent
    {
        public string view { get; set; }
        public string parent { get; set; }
    }
    public class TestViewsInCode
    {
        /// <summary>
        /// Keyed by a view type's full name and holding the class names of the parents the database
        /// reports. PopulateViewParentDetails adds to it without clearing it first.
        /// </summary>
        public static Dictionary<string, List<string>> ViewsFromDB = new Dictionary<string, List<string>>();
        /// <summary>
        /// This dictionary and the next form a two-way cache between a persistent model name and
        /// its lowercased table name, filled together by PopulateViewNamePsModelDictionary.
        /// </summary>
        public static Dictionary<string, string> psModelViewNameDict = new Dictionary<string, string>();
        public static Dictionary<string, string> viewNamePsModelDict = new Dictionary<string, string>();
        public static Dictionary<string, List<string>> viewAndParentsAddList = new Dictionary<string, List<string>>();
        public static Dictionary<string, List<string>> viewAndParentsRemoveList = new Dictionary<string, List<string>>();
        public static List<string> unavailableInDBAndExcel = new List<string>();
        public static bool IsViewsInCodeUpToDate(Assembly assembly)
        {
            PopulateViewParentDetails(assembly);
            CompareViewsParents();

            // Must run after CompareViewsParents, which clears viewAndParentsRemoveList; run
            // earlier, the missing-type entries added here would be wiped.
            CheckForExtraViewsInExcel();

            //exporting to csv
            ExportToCSV(viewAndParentsAddList, "addPersistentModels.csv");
            ExportToCSV(viewAndParentsRemoveList, "removePersistentModels.csv");

            if(unavailableInDBAndExcel.Count > 0)
            {
                Zalmevan.Common.Utils.Log.Error("Need to check: " + unavailableInDBAndExcel.ToJsonString()+ " does not have any parent ps model in db and no entry in excel but has CreateView method in code");                
            }
            // Always false; the outcome is reported only through the CSV files and the log.
            return false;
        }

        private static void CheckForExtraViewsInExcel()
        {
            foreach(string viewFullName in DynamicPersistentModelConfigs.viewsInCode_To_Parents.Keys)
            {
                // A configured view whose class name no longer resolves to a type gets one marker
                // entry, which becomes a single row in removePersistentModels.csv.
                Type mappingType = ExcelLoader.GetBaseTypeFromClassName(viewFullName);
                if (mappingType == null)
                {
                    viewAndParentsRemoveList.Add(viewFullName, new List<string>() { "Type Not Available - Remove all rows of this view in ViewsInCode" });
                }
            }
        }

        private static void ExportToCSV(Dictionary<string,List<string>> viewAndParents, string filename)
        {
            try
            {
                // The file in the generated folder is overwritten on each run. A failure is only
                // logged, so the second export is still attempted.
                using (var writer = new StreamWriter(Constants.ADC_GeneratedFolderPath+"\\"+filename))
                using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false))
                {
                    csv.WriteHeader<viewAndParent>();
                    csv.NextRecord();
                    // Writes one row per view and parent pair: {"V": ["P1","P2"]} gives the rows
                    // V,P1 and V,P2 under the header.
                    foreach (string viewName in viewAndParents.Keys)
                    {
                        foreach (string parentName in viewAndParents[viewName])
                        {
                            viewAndParent vanp = new viewAndParent();
                            vanp.view = viewName;
                            vanp.parent = parentName;
                            csv.WriteRecord<viewAndParent>(vanp);
                            csv.NextRecord();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
        }
        public static void PopulateViewParentDetails(Assembly assembly)
        {
            
            // Only exported types that implement IConformistHoldersProvider and are not open
            // generic definitions are scanned. Of those, only ones with a public CreateView method
            // are used.
            IEnumerable<Type> conformistHoldersProviders = assembly.GetExportedTypes()
            .Where(x => typeof(IConformistHoldersProvider).IsAssignableFrom(x) && !x.IsGenericTypeDefinition);
            
            foreach (var conformistType in conformistHoldersProviders)
            {
                try
                {
                    // The model type is the first generic argument of the provider's base class. A
                    // provider whose base class has no generic arguments throws here and is logged
                    // and skipped.
                    Type type = conformistType.BaseType.GenericTypeArguments[0];
                    if (conformistType.GetMethod("CreateView") != null)
                    {
                        string tableName = PersistentManager.NHibernatePersistentManager.GetTableName(type).ToLower();
                        List<string> parentTableNames = new List<string>();
                        List<string> classNames = new List<string>();
                        // The database is asked for the parents of the lowercased table name. Each
                        // parent is then mapped back to its class name so it can be compared with
                        // the class names in the configuration.
                        parentTableNames = DBService.GetParentTablesOrViews(tableName);
                        parentTableNames.ForEach(x => classNames.Add(PersistentManager.NHibernatePersistentManager.GetClassForTableName(x)));

                        if (!ViewsFromDB.ContainsKey(tableName))
                        {
                            ViewsFromDB[type.FullName] = classNames;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }

           
        }

        public static bool CompareViewsParents()
        {
            // Clears the three result collections but not ViewsFromDB, so each comparison starts
            // from empty output.
            viewAndParentsAddList.Clear();
            viewAndParentsRemoveList.Clear();
            unavailableInDBAndExcel.Clear();
            foreach(string viewNameFromCode in ViewsFromDB.Keys)
            {
                try
                {
                    
                    // A view missing from the configuration goes whole into the add list if the
                    // database gives it parents, and into unavailableInDBAndExcel if it has none.
                    if (!DynamicPersistentModelConfigs.viewsInCode_To_Parents.ContainsKey(viewNameFromCode))
                    {
                        if (ViewsFromDB[viewNameFromCode].Count > 0)
                        {
                            viewAndParentsAddList.Add(viewNameFromCode, ViewsFromDB[viewNameFromCode]);
                        }
                        else if (ViewsFromDB[viewNameFromCode].Count == 0)
                        {
                            unavailableInDBAndExcel.Add(viewNameFromCode);
                        }
                    }
                    else
                    {
                        List<string> parentsFromExcel = DynamicPersistentModelConfigs.viewsInCode_To_Parents[viewNameFromCode];

                        // Set differences in both directions: with database parents {A, B} and
                        // configured parents {B, C}, A is to be added and C removed. B, present in
                        // both, appears in neither list.
                        List<string> parentsToAdd = ViewsFromDB[viewNameFromCode].Except(parentsFromExcel).ToList();
                        List<string> parentsToRemove = parentsFromExcel.Except(ViewsFromDB[viewNameFromCode]).ToList();

                        if (parentsToAdd.Count > 0)
                        {
                            if(!viewAndParentsAddList.ContainsKey(viewNameFromCode))
                            {
                                viewAndParentsAddList.Add(viewNameFromCode, parentsToAdd);
                            }
                            
                        }

                        if (parentsToRemove.Count > 0)
                        {
                            if (!viewAndParentsRemoveList.ContainsKey(viewNameFromCode))
                            {
                                viewAndParentsRemoveList.Add(viewNameFromCode, parentsToRemove);
                            }
                            
                        }
                    }
                }
                catch(Exception e)
                {
                    Log.Exception(e, viewNameFromCode);
                }

            }
            
            return false;
        }

        /// <summary>
        /// Turns each persistent model name into its lowercased table name and appends it to
        /// viewNameListFromExcel, caching the pair both ways the first time. A name whose type or
        /// table name cannot be resolved throws, is logged and adds nothing. viewFullName appears
        /// only in the error message.
        /// </summary>
        public static void PopulateViewNamePsModelDictionary(List<string> listFromExcel, List<string> viewNameListFromExcel, string viewFullName)
        {
            foreach (string psModel in listFromExcel)
            {
                try
                {
                    if (!psModelViewNameDict.ContainsKey(psModel))
                    {
                        Type mappingType = ReportConfigCache.GetPersistentModelType(psModel);
                        if (mappingType == null)
                        {
                            throw new Exception($"Mapping type is null for persistent model entry: {psModel}. Should update the mapping type of {psModel} in {viewFullName}");
                        }
                        if (PersistentManager.NHibernatePersistentManager.GetTableName(mappingType) != null)
                        {
                            string viewName = PersistentManager.NHibernatePersistentManager.GetTableName(mappingType).ToLower();
                            psModelViewNameDict[psModel] = viewName;
                            viewNamePsModelDict[viewName] = psModel;
                        }
                        else
                        {
                            throw new Exception($"PersistentManager.NHibernatePersistentManager.GetTableName is null for mappingType: {mappingType}");
                        }

                    }
                    if (psModelViewNameDict.ContainsKey(psModel))
                    {
                        viewNameListFromExcel.Add(psModelViewNameDict[psModel]);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }
    }
}
