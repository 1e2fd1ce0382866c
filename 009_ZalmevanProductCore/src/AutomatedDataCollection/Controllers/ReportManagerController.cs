/*
 * Exposes maintenance and diagnostic HTTP endpoints for the reporting layer. They list mapped
 * entity types and their properties, generate and compile dynamic persistent models and their
 * database views, merge reports onto such models, and compare row counts between a report and its
 * merged or aggregate counterpart. Most count checks go through reports, which fetches page one of
 * a report; the caller then reads TotalCount by reflection from the paged list, once for the
 * report's own model and once with tempPeristentModel set. The static dpmViewInfo map must be
 * filled by LoadViewInfo before patchCheck compares it with current metadata. The spreadsheet
 * endpoints load a config workbook through GetConfigFilePath, rewrite cells in one column row by
 * row and write the workbook back to the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.JoinedSubClassMapping;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using CsvHelper;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using QueryRule = Zalmevan.ProductCore.Essentials.QueryBuilder.QueryRule;
using Zalmevan.ProductCore.Essentials.Security;
using System.Globalization;

namespace Zalmevan.ProductCore.AutomatedDataCollection.Controllers;

/// <summary>
/// Every route sits under api/reportManager; most endpoints log what they find and answer void,
/// true or "done" rather than returning the findings.
/// </summary>
[ApiController]
[Route("api/reportManager")]
[AllowAdvancedColumnMergeTests]
public class ReportManagerController : ControllerBase
{
    [HttpGet]
    [Route("WriteListToCsv")]
    public void WriteListToCsv()
    {
        // Runs only in dev mode; otherwise the request does nothing.
        if (AppConfig.IsDevMode)
        {
            List<ReportConfig> list1 = ReportConfigCache.reportsById[0].Values.ToList();
            var list = new List<Attributes>();
            // Flattens the nested attribute map: each outer value is itself a dictionary whose
            // values are the Attributes, so all inner values are gathered into one list.
            foreach (var dict in AttributesCache.GetAttributesesByIdMap().Values)
            {
                list.AddRange(dict.Values);
            }

            // Produces one CSV file named Attributes in the generated folder.
            WriteObjectToCsv<Attributes>(list);
        }
    }

    /// <summary>
    /// Writes one CSV record per object using the invariant culture, so numbers use '.' whatever
    /// the server locale. The file name is the bare type name with no extension, joined to the
    /// generated folder with a backslash, and an existing file of that name is overwritten.
    /// </summary>
    public static void WriteObjectToCsv<T>(List<T> objects)
    {
        using (var writer = new StreamWriter(Constants.ADC_GeneratedFolderPath + "\\" + typeof(T).Name))
        using (var csv = new CsvHelper.CsvWriter(writer, CultureInfo.InvariantCulture, false))
        {
            // CsvHelper writes a header row from T's members before the records.
            csv.WriteRecords(objects);
        }
    }

    [HttpGet]
    [Route("GetClasses")]
    public List<string> GetClasses()
    {
        Log.Info("getting classes from o365 dll.");
        Type test = DotNetUtil.LoadType(
            ReportConfigCache.persistentModelTypes["ExchangeMailbox"].Assembly,
            "ExchangeMailboxMap");
        // The assembly holding the AuditRecord model type is the one scanned for mapping classes.
        var assembly = ReportConfigCache.persistentModelTypes["AuditRecord"].Assembly;
        Type[] types = assembly.GetTypes();
        List<string> temp = new List<string>();
        Log.Info("types length us :" + types.Length);
        foreach (Type t in types)
        {
            // A type counts as a mapping only when its direct base type, matched by name, is
            // ClassMapping`1 or JoinedSubclassMapping`1; the name added is that base's type
            // argument, so a class deriving from ClassMapping<User> adds "User". Interfaces are
            // excluded first because their BaseType is null.
            if (!t.IsInterface && (t.BaseType.Name == "ClassMapping`1" ||
                                   t.BaseType.Name == "JoinedSubclassMapping`1") && t.BaseType.IsGenericType)
                temp.Add(t.BaseType.GenericTypeArguments[0].Name);
        }

        return temp;
    }

    [HttpGet]
    [Route("GetProperties")]
    public List<string> GetProps(string persistentModelName)
    {
        // Resolves the model name to its CLR type and asks the NHibernate manager for its non-id
        // property names and its id property names.
        var type = ReportConfigCache.GetPersistentModelType(persistentModelName);
        string[] normalProperDetails =
            PersistentManager.NHibernatePersistentManager.GetProperties(type);
        string[] iddProperDetails = PersistentManager.NHibernatePersistentManager.GetIdProperties(type);

        // The result holds the normal properties first and the id properties after them: with 3
        // normal and 2 id names the list has 5 entries and the ids sit at indexes 3 and 4. A name
        // present in both lists appears twice.
        var result = new string[normalProperDetails.Length + iddProperDetails.Length];
        normalProperDetails.CopyTo(result, 0);
        iddProperDetails.CopyTo(result, normalProperDetails.Length);

        return result.ToList();
    }

    [HttpGet]
    [Route("GetFields")]
    public List<string> GetFields(string className)
    {
        var temp = new List<string>();
        var type = ReportConfigCache.GetPersistentModelType(className);

        // GetFields() with no binding flags returns public fields only.
        var fieldInfoList = type.GetFields();

        foreach (var info in fieldInfoList)
        {
            // Each entry reads Name:FieldType:Value; GetValue(null) reads the field with no
            // instance, which is how static fields and constants are read.
            temp.Add(info.Name + ":" + info.FieldType + ":" + info.GetValue(null));
        }

        return temp;
    }

    [HttpGet]
    [Route("CreateViewsForJoinedSubClassBasedMapping")]
    public bool CreateViewsForJoinedSubClassBasedMapping()
    {
        // Delegates to the joined-subclass SQL generator and passes its bool straight back.
        var g = new JoinedSubClassMappingSqlGenerator();

        return g.CreateViewsForAllJoinedSubClasses();
    }

    [HttpGet]
    [Route("TmpTest")]
    public void TmpTest()
    {
        try
        {
            // Logs the schema-update queries for the current NHibernate configuration; any
            // exception is logged and swallowed so the request still completes.
            LocalUtil.PrintUpdateSchemaGeneratedQueries(PersistentManager.NHibernatePersistentManager.GetConfiguration());
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
    }

    [HttpGet]
    [Route("GeneratePersistentModelsAPI")]
    public void GeneratePersistentModelsAPI(ViewInfo viewInfo)
    {
        // The view description bound from the request is handed to the generator unchanged.
        DynamicPersistentModelManager.GeneratePersistentModels(viewInfo);
    }

    [HttpGet]
    [Route("CRUDtest")]
    public void CRUDtest()
    {
        // Self-contained round trip: defines a TestClass model, generates it, inserts three rows,
        // then deletes one row and updates another, logging the stored rows after each phase.
        string className = "TestClass";
        // props fixes the column order used by every value array below (id, name, companyname,
        // latitude), and the same strings are the property names looked up on the generated type.
        string[] props = { "id", "name", "companyname", "latitude" };
        string[] normalPropertiesNames = { "companyname", "latitude" };
        string[] normalPropertyTypes = { "string", "float" };
        // id and name are registered as id properties, companyname and latitude as normal ones;
        // each names array must stay the same length as its types array.
        string[] idPropertiesNames = { "id", "name" };
        string[] idPropertiesTypes = { "int", "string" };

        ViewInfo viewInfo = new ViewInfo
        {
            persistentModelName = className
        };
        // Each name is paired with the type at the same index, so latitude gets float; the details
        // map rejects a repeated name.
        for (int i = 0; i < normalPropertiesNames.Length; i++)
        {
            viewInfo.normalPropertiesDetails.Add(
                normalPropertiesNames[i],
                new PropertyDetails
                {
                    propertyName = normalPropertiesNames[i],
                    propertyType = normalPropertyTypes[i]
                }
            );
        }


        for (int i = 0; i < idPropertiesNames.Length; i++)
        {
            viewInfo.idPropertiesDetails.Add(
                idPropertiesNames[i],
                new PropertyDetails
                {
                    propertyName = idPropertiesNames[i],
                    propertyType = idPropertiesTypes[i]
                }
            );
        }

        // Generation must finish before the lookup below, which finds the generated class by the
        // model name.
        DynamicPersistentModelManager.GeneratePersistentModels(viewInfo);

        Type type = CompilerHelper.GetBaseClassType(viewInfo.persistentModelName);

        // Each row lists values in props order. The latitude values carry the f suffix so they box
        // as float, because reflection's SetValue does not convert a boxed double to a float
        // property.
        object[,] instances =
        {
            { 1, "ani", "zalmevan", 179.2f },
            { 2, "droid", "robot pvt ltd", -94.33f },
            { 3, "harry", "abc", -44.5f }
        };

        // GetLength(0) is the row count, 3 here; each row becomes one new instance inserted on its
        // own.
        for (int i = 0; i < instances.GetLength(0); i++)
        {
            var instance = Activator.CreateInstance(type);
            for (int j = 0; j < props.Length; j++)
            {
                var prop = type.GetProperty(props[j]);
                prop.SetValue(instance, instances[i, j]);
            }

            DBService.Insert(instance);
        }

        // Reads the stored rows back, passing 1000 as the last argument, and logs their count and
        // JSON.
        var result = DBService.FetchDatabaseItemsForType(type, null, null, 1000);
        Log.Info("after insert in CRUD test there are  {0} objects".FormatWith(result.Count()));
        Log.Info("result is "+result.ToJsonString());

        // Two fresh instances carry whole rows. deleteInstance repeats the second inserted row
        // exactly. updateInstance repeats the third row except that companyname becomes "abc real
        // company".
        var deleteInstance = Activator.CreateInstance(type);

        var updateInstance = Activator.CreateInstance(type);

        object[] values = { 2, "droid", "robot pvt ltd", -94.33f };
        object[] values1 = { 3, "harry", "abc real company", -44.5f };


        for (int j = 0; j < props.Length; j++)
        {
            type.GetProperty(props[j]).SetValue(updateInstance, values1[j]);
            type.GetProperty(props[j]).SetValue(deleteInstance, values[j]);
        }

        // Delete runs before Update, and the final fetch logs the rows after both changes.
        DBService.Delete(deleteInstance);
        DBService.Update(updateInstance);
        Log.Info("all ok");

        result = DBService.FetchDatabaseItemsForType(type, null, null, 1000);
        Log.Info("After update delete :  {0} objects".FormatWith(result.Count()));
        Log.Info("result is "+result.ToJsonString());
    }

    [HttpPost]
    [Route("dynamicTableInfoTesting")]
    public void dynamInfoTesting(int filterId, int reportId, string primaryPersistentModel,
        Dictionary<string, Dictionary<string, string>> constraints)
    {
        // DynamicTableInfo builds the view description from the primary model name and the
        // per-model constraints; everything below works from its viewInfo.
        var dynamicTableInfo = new DynamicTableInfo(primaryPersistentModel, constraints);

        Log.Info("after preprocessing " + dynamicTableInfo.ToJsonString());

        // One generator produces the C# source of the model class, the other the SQL that creates
        // its database view; both read the same viewInfo.
        var g = new PersistentModelSourceGenerator(dynamicTableInfo.viewInfo);
        var v = new ViewQueryGenerator(dynamicTableInfo.viewInfo);
        if (Constants.LogSourceCreatedByADC)
        {
            Log.Info("current source " + g.GenerateCurrentSourceCode());
            Log.Info("current view query " + v.ConstructSQLQuery());
        }

        // A failure creating the view is logged but not rethrown, so compilation and the report
        // update still run.
        try
        {
            DBService.GetSession(false).CreateSQLQuery(v.ConstructSQLQuery()).ExecuteUpdate();
        }
        catch (Exception e)
        {
            Log.Exception(e, "error while executing view creation query");
        }

        var compilerHelper = new CompilerHelper();
        try
        {
            // Compiles the generated source into an assembly named by GetLatestAssemblyName; a
            // compile failure is logged and the method continues.
            compilerHelper.Compile(dynamicTableInfo.viewInfo.GetLatestAssemblyName(), g.GenerateCurrentSourceCode(),
                "");
        }
        catch (Exception e)
        {
            Log.Exception(e, "error while compiling in generatepersistenmodel source code");
        }

        // Describes moving the given report and filter to the new model, with the primary model
        // first in the parent list and each secondary model after it.
        var reportUpdationModel = new ReportUpdationModel
        {
            reportId = reportId,
            filterId = filterId,
            newPersitentModel = dynamicTableInfo.viewInfo.persistentModelName,
            parentPersitentModels = new List<string> { dynamicTableInfo.primaryTableInfo.persistentModelName }
        };
        foreach (var item in dynamicTableInfo.secondaryTableInfos)
        {
            reportUpdationModel.parentPersitentModels.Add(item.persistentModelName);
        }

        // Keeps the original request (new model name, primary parent and constraints) with the
        // model, so it can be rebuilt later as PatchForDynamicPersistentModel does from inputInfo.
        var inputInfo = new DynamicTableInputInfo
        {
            persistentModel = reportUpdationModel.newPersitentModel,

            primaryParent = primaryPersistentModel,

            constraints = constraints
        };
        DynamicPersistentModelManager.UpdateInReports(reportUpdationModel, dynamicTableInfo.viewInfo, inputInfo);
    }


    [HttpGet]
    [Route("IntelligentConstraintPredict")]
    public Dictionary<string, string> PredictIntelligentComparissionConstraint(string primaryPersistentModel,
        string secondaryPersistentModel)
    {
        // Returns the predicted constraint map for the two model names as the helper computes it.
        return LocalUtil.PredictIntelligentComparissionConstraint(primaryPersistentModel, secondaryPersistentModel);
    }

    [HttpGet]
    [Route("PatchForDynamicPersistentModel")]
    public void PatchForDynamicPersistentModel()
    {
        // Only relations whose parentPersistentModel is one of these two names are patched.
        string[] persistentModel = { "MsolUserView", "SpoWeb" };
        string columnName = "parentPersistentModel";
        var relationship = DBService.FetchDatabaseItems<PersistentModelRelation>(
            Restrictions.In(columnName, persistentModel));

        foreach (var i in relationship)
        {
            Log.Info("patch should done for :" + i.persistentModel);

            // Looks for the merged-view metadata row of the child model; a child without such a
            // row is skipped.
            var table = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(
                new Conjunction()
                    .Add(Restrictions.Eq("persistentModel", i.persistentModel))
                    .Add(Restrictions.Eq("dynamicPersistentModelCategory",
                        DynamicPersistentModelCategory.MergedView)));

            if (table is null)
            {
                continue;
            }

            // Rebuilds the view description from the stored input, passing the stored primary
            // parent, constraints and model name.
            var dynamicTableInfo =
                new DynamicTableInfo(table.inputInfo.primaryParent, table.inputInfo.constraints,
                    table.inputInfo.persistentModel);

            Log.Info("after preprocessing in patch" + dynamicTableInfo.ToJsonString());


            // Only viewInfo is replaced; the stored input and the other columns are saved as they
            // were.
            table.viewInfo = dynamicTableInfo.viewInfo;
            DBService.TryInsertOrUpdate(table);
        }
    }

    [HttpGet]
    [Route("testing")]
    public void Testing(int reportId)
    {
        // Resolves the report's model name and then its CLR type, which receives the copied
        // references.
        var persistentModel = ReportConfigCache.GetPersistentModel(reportId);
        var classType = ReportConfigCache.persistentModelTypes[persistentModel];


        var parentPersistentModels = PersistentModelRelationCache.GetParentPersistentModels(persistentModel);

        // uniqueCheck holds the attribute keys already copied. When two parents share a key only
        // the first parent's value is added, so parents A and B both holding key k copy A's k.
        var uniqueCheck = new List<string>();

        foreach (var parentPersistentModel in parentPersistentModels)
        {
            var tempGlobalMap = GlobalAttributeReference.persistentModelToGlobalId[parentPersistentModel];

            foreach (var ii in tempGlobalMap)
            {
                if (!uniqueCheck.Contains(ii.Key))
                {
                    uniqueCheck.Add(ii.Key);
                    GlobalAttributeReference.Add(classType, ii.Key, ii.Value);
                }
            }
        }
    }

    [HttpGet]
    [Route("mergeAllReports")]
    [CancelableQuery]
    public string mergeAllReports()
    {
        // Summary counters. A report is counted as grouped (skipped), single-model (skipped),
        // failed, or added to successMergedReports.
        int GroupByReportCount = 0;
        int singleReportCount = 0;
        int errorReportCount = 0;
        string persitentModel = null;
        string result = null;

        var errorReportId = new List<int>();

        var persistentModels = new List<string>();
        var mismatchRowCountReportes = new Dictionary<int, String[]>();
        var successMergedReports = new Dictionary<int, string>();
        // GetAllReports(0) supplies the report id and config pairs to inspect.
        var reportConfigItems = ReportConfigCache.GetAllReports(0);
        foreach (var (reportId, reportConfigInfo) in reportConfigItems)
        {
            try
            {
                // Reports with groupBy are never merged here, only counted.
                if (reportConfigInfo.groupBy != null)
                {
                    GroupByReportCount++;
                    continue;
                }

                // Index 0 of the candidate list is the report's own model, so fewer than two
                // entries means there is nothing to merge it with.
                persistentModels = GetMergeablePersistentModels(reportId);

                if (persistentModels == null || !(persistentModels.Count > 1))
                {
                    singleReportCount++;
                    continue;
                }

                Log.Error($"Report id: {reportId}, Persitent Models {persistentModels.ToJsonString()}");
                // MergePersistentModel returns the new model's name, or null when the merge fails,
                // which is counted as an error.
                persitentModel =
                    DynamicPersistentModelHelper.MergePersistentModel(allParentPersistentModels: persistentModels,
                        reportId: reportId);
                if (persitentModel == null)
                {
                    errorReportId.Add(reportId);
                    errorReportCount++;
                }
                else
                    successMergedReports.Add(reportId, persitentModel);
            }
            catch (Exception e)
            {
                errorReportId.Add(reportId);
                errorReportCount++;
                Log.Exception(e);
            }
        }

        // NHibernate is re-initialised with the loaded plugin assemblies once, between the merge
        // loop and the verification loop that queries the merged models.
        PersistentManager.NHibernatePersistentManager.Initialize(PluginManager.LoadedAssemblies);

        foreach (var (reportId, persitentName) in successMergedReports)
        {
            try
            {
                // Page one, size 100, of the report against its own model. TotalCount is read by
                // reflection because pagedList is not typed here.
                var result1 = reports(reportId, 1, 100, null);
                var res1 = (ReportsResult)result1;
                var totalCount1 = (long)res1.pagedList.GetType().GetProperty("TotalCount").GetValue(res1.pagedList);

                var reportDetails = new ReportDetails();
                reportDetails.tempPeristentModel = persitentName;
                // The same request with tempPeristentModel set to the merged model. Different
                // counts, for example 120 and 118, are recorded as a mismatch.
                var result2 = reports(reportId, 1, 100, reportDetails);
                var res2 = (ReportsResult)result2;
                var totalCount2 = (long)res2.pagedList.GetType().GetProperty("TotalCount").GetValue(res2.pagedList);

                Log.Info($"Total Count of Report {reportId}: {totalCount1}");
                Log.Info($"Total Count of Dynamic Class {persitentName}: {totalCount2}");
                // A view filter for the merged model is created whatever the comparison shows;
                // createView does nothing if the name already exists.
                createView(reportId: reportId, dynamicModel: persitentName);
                if (totalCount1 != totalCount2)
                {
                    var s = new String[] { "Report Count:" + totalCount1, "Merged Report Count:" + totalCount2 };
                    mismatchRowCountReportes.Add(reportId, s);
                }
            }
            catch (Exception e)
            {
                // Failures in this loop are only logged and do not change the error count.
                Log.Exception(e);
            }
        }

        // Mergeable means total minus grouped minus single, and merged means mergeable minus
        // errors. With 10 reports, 3 grouped, 4 single and 1 error, that gives 3 mergeable and 2
        // merged.
        Log.Info(
            $"Total Reports {reportConfigItems.Count}, Reports with GroupBy {GroupByReportCount} and Mergeable Reports {reportConfigItems.Count - GroupByReportCount - singleReportCount} ");
        Log.Info(
            $"Merged Report Count {reportConfigItems.Count - GroupByReportCount - singleReportCount - errorReportCount}");
        Log.Info("Error Report Ids " + errorReportId.ToJsonString() + " and Mismatch Row Count Report Ids " +
                 mismatchRowCountReportes.ToJsonString());

        // result starts as null, and += on a null string yields just the appended text.
        result += "Recorded time : " + DateTime.UtcNow.ToLocalTime() +
                  "\nTotal Reports " + reportConfigItems.Count +
                  ", Reports with GroupBy " + GroupByReportCount + " and Mergeable Reports " +
                  (reportConfigItems.Count - GroupByReportCount - singleReportCount) +
                  "\nMerged Report Count " +
                  (reportConfigItems.Count - GroupByReportCount - singleReportCount - errorReportCount) +
                  "\nError Report Ids " +
                  errorReportId.ToJsonString() + "and Mismatch Row Count Report Ids " +
                  mismatchRowCountReportes.ToJsonString();
        // The summary goes to testingReport.txt only when dev logging is enabled; the response is
        // always "done".
        if (Log.IsDevEnabled)
            FileUtil.WriteText(Constants.ADC_GeneratedFolderPath + "\\testingReport.txt", result, true);

        return "done";
    }

    /// <summary>
    /// Lists the models that can be merged with a report's model: the report's own model first,
    /// then every other model in PersistentModelInfo.Items for which the constraint predictor finds
    /// more than one key.
    /// </summary>
    public List<string> GetMergeablePersistentModels(int reportId)
    {
        var persistentModels = new List<string>();

        persistentModels.Add(ReportConfigCache.Get(reportId).persistentModel);

        foreach (var (item, _) in PersistentModelInfo.Items)
        {
            if (persistentModels[0] == item)
            {
                continue;
            }

            // A model qualifies only with at least two predicted keys; a null map or a single key
            // rejects it.
            var inputConstraints = LocalUtil.PredictIntelligentComparissionConstraint(persistentModels[0], item,
                currentContextPersistentModel: null);

            if (inputConstraints != null && inputConstraints.Keys.Count > 1)
                persistentModels.Add(item);
        }

        return persistentModels;
    }

    /// <summary>
    /// Fetches one page of a report for the current user and returns the helper's result object, or
    /// null if anything throws, in which case the error is logged with the request details.
    /// </summary>
    public object reports(int reportId, int pageIndex, long pageSize, ReportDetails reportDetails,
        bool getCount = false,
        bool sendCountInResponse = false, string reportDetailsId = "", bool transform = true)
    {
        // A null reportDetails is replaced first, so the fetch and the error log can read its
        // members.
        reportDetails ??= new ReportDetails();

        long profileId;
        try
        {
            profileId = AppAuthenticator.GetLoggedInUserId();

            // When no user is logged in (id 0), the profile id is taken from the browser-tab cache
            // entry keyed by reportDetailsId.
            if (profileId == 0)
            {
                profileId = BrowserTabCache.Get<long>(reportDetailsId, "ProfileId");
            }

            // getCount follows the parameter, while sendCountInResponse is set to true here.
            var count = new ResultCountSettings
            {
                getCount = getCount,
                sendCountInResponse = true
            };

            // returnPagedListAlone is false, so a full result object comes back; the callers here
            // cast it to ReportsResult.
            var format = new ResultFormatSettings { transform = transform, returnPagedListAlone = false };
            // Callers pass a 1-based page number, which becomes 0-based here, so page 1 is sent as
            // 0. pageSize is passed by ref, so the helper can change it.
            var result = ReportHelper.GetReport(pageIndex - 1, ref pageSize, reportId,
                profileId: profileId, reportDetails: reportDetails, resultFormatSettings: format,
                resultCountSettings: count);
            return result;
        }
        catch (Exception e)
        {
            Log.Exception(e,
                $"{reportId}, {pageIndex}, {pageSize}, {reportDetails.easyFilterForServer?.ToJsonString()}, {reportDetails.searchStr}, {reportDetails.sortOptions}");
        }

        // When null is returned, the callers' member access on the cast result throws, and their
        // own catch blocks handle it.
        return null;
    }

    [HttpGet]
    [Route("mergeReport/{id}")]
    [CancelableQuery]
    public string mergeReport(int id)
    {
        // Runs one iteration of the mergeAllReports flow for a single report, without view
        // creation or a mismatch record. It logs the report's count, merges if there are at least
        // two candidate models and logs the merged model's count.
        try
        {
            var persistentModels = new List<string>();
            string persitentModel;
            var reportId = id;
            var result1 = reports(reportId, 1, 100, null);
            var res1 = (ReportsResult)result1;
            Log.Info($"Total Count of Report {reportId}: {res1.pagedList.GetType().GetProperty("TotalCount").GetValue(res1.pagedList)}");
            persistentModels = GetMergeablePersistentModels(reportId);
            if (persistentModels != null && persistentModels.Count > 1)
            {
                Log.Info("persistenModels " + persistentModels.ToJsonString());
                persitentModel =
                    DynamicPersistentModelHelper.MergePersistentModel(persistentModels,
                        reportId);
                var reportDetails = new ReportDetails();
                reportDetails.tempPeristentModel = persitentModel;
                var result2 = reports(reportId, 1, 100, reportDetails);
                var res2 = (ReportsResult)result2;
                Log.Error($"Total Count of Dynamic Class {persitentModel}: {res2.pagedList.GetType().GetProperty("TotalCount").GetValue(res2.pagedList)}");
            }
        }
        catch (Exception e)
        {
            // Errors are serialised to JSON and logged; the endpoint still answers "done".
            Log.Error(e.ToJsonString());
        }
        return "done";
    }

    [HttpGet]
    [Route("checkDataMatchOnAggregateReports")]
    public string CheckDataMatchOnAggregateReports(bool defaultResponse = true)
    {
        // persistentModels here collects log lines such as "DPM: name - count" and "Report: id -
        // count", not bare model names.
        var persistentModels = new List<string>();
        var mismatchRowCountDynamicClassList = new Dictionary<int, string>();
        // Only reports of the current context's product are checked, and among them only those
        // with groupBy.
        var allReports = ReportConfigCache.GetAllReports(MicroserviceContext.GetCurrentContext().GetCurrentProductId());
        foreach (var (reportId, reportConfigInfo) in allReports)
        {
            try
            {
                if (reportConfigInfo.groupBy == null)
                {
                    continue;
                }

                // With defaultResponse true and query params present, the report's default easy
                // filters become its rules, so both counts are filtered the same way; otherwise no
                // easy filter is set.
                var reportDetails = new ReportDetails
                {
                    reportId = reportId,
                    easyFilterForServer = defaultResponse && reportConfigInfo.queryParams != null
                        ? IntermediateViewGenerator.GetReportRulesFromDefaultEasyFilters(reportConfigInfo)
                        : null
                };

                // The model name logged for the first count is read back from the returned
                // reportDetails.tempPeristentModel.
                var result1 = reports(reportId, 1, 100, reportDetails);
                var res1 = (ReportsResult)result1;

                var totalCount1 = (long)res1.pagedList.GetType().GetProperty("TotalCount").GetValue(res1.pagedList);
                persistentModels.Add("DPM: " + res1.reportDetails.tempPeristentModel + " - " + totalCount1);

                // Closes GetTotalCount over the report's class type and invokes it with a null
                // target, since it is static; the second count uses the criteria with grouping and
                // sorting removed.
                var pagedListMethod = GetPagedListMethodInfo.MakeGenericMethod(reportConfigInfo.classType);
                var parameters = new object[] { reportConfigInfo, reportDetails };
                var totalCount2 = (long)pagedListMethod.Invoke(null, parameters);
                persistentModels.Add("Report: " + reportId + " - " + totalCount2);

                Log.Info($"Total Count of dpm row count {res1.reportDetails.tempPeristentModel}: {totalCount1}");
                Log.Info(
                    $"Total Count of Report row count {reportId}: {totalCount2}");

                // A difference, or an exception recorded with a null model name, puts the report
                // id into the mismatch map.
                if (totalCount2 != totalCount1)
                    mismatchRowCountDynamicClassList.Add(reportId, res1.reportDetails.tempPeristentModel);
            }
            catch (Exception e)
            {
                mismatchRowCountDynamicClassList.Add(reportId, null);
                Log.Error(e.ToJsonString());
            }
        }

        Log.Info("Whole Result: " + persistentModels.ToJsonString() +
                 " \nErrorList: " + mismatchRowCountDynamicClassList.ToJsonString());
        return "done";
    }

    /// <summary>
    /// Reflection handle to the open generic GetTotalCount&lt;T&gt;, found by name among public
    /// static methods; if that method were renamed this field would be null and every
    /// MakeGenericMethod call on it would fail.
    /// </summary>
    public static readonly MethodInfo GetPagedListMethodInfo = typeof(ReportManagerController).GetMethod("GetTotalCount",
        BindingFlags.Public | BindingFlags.Static);

    /// <summary>
    /// Counts the rows of type T that match the report's filters, with no grouping or sorting. It
    /// loads every matching row and takes the list size, so the cost grows with the result, and a
    /// null list counts as 0.
    /// </summary>
    public static long GetTotalCount<T>(ReportConfig reportInfo, ReportDetails reportDetails) where T : class
    {
        long totalCount = 0;
        using (var session = DBService.GetSession())
        {
            var criteria = session.CreateCriteria<T>();


            // Rules are computed from the caller's reportDetails before the copies below are made.
            var computedrulesnew = reportDetails.GetComputedReportRules();

            ProjectionList projectionList = null;

            // When the report defines a projection, rows are shaped into reportInfo.classType by
            // alias.
            projectionList = ReportHelper.GetProjectionList(reportInfo, null);

            if (projectionList != null)
                criteria.SetProjection(projectionList)
                    .SetResultTransformer(Transformers.AliasToBean(reportInfo.classType));


            // Deep copies let groupBy and sortOptions be cleared without changing the cached
            // report config or the caller's details.
            var reportInfoCopy = reportInfo.DeepCopy();
            reportInfoCopy.groupBy = null;

            var reportDetailsCopy = reportDetails.DeepCopy();
            reportDetailsCopy.sortOptions = null;
            ReportHelper.UpdateCriteria<T>(criteria, reportInfoCopy, reportDetailsCopy, computedrulesnew);

            // Delegation rules are applied to the criteria after the report's own rules.
            DelegationRuleManager.UpdateDelegationRules(criteria);

            var records = criteria.List<T>();

            totalCount = records?.Count ?? 0;
        }

        return totalCount;
    }

    /// <summary>
    /// Registers a saved view (a report filter) named after the dynamic model plus "View", so
    /// MergedUsers becomes MergedUsersView, pointing at that model for the given report. It returns
    /// at once if a filter of that name exists.
    /// </summary>
    public void createView(int reportId, string dynamicModel)
    {
        var filterName = dynamicModel + "View";
        if (ReportHelper.isFilterNameExist(filterName))
        {
            return;
        }

        var filterInfo = new ReportFilterInfo();
        var columnsInfo = new ViewsColumnsInfo();

        filterInfo.filterName = filterName;
        filterInfo.persistentModel = dynamicModel;
        filterInfo.saveToOtherReports = true;
        filterInfo.addedBy = 1;
        filterInfo.filters = new List<ReportRule>();
        filterInfo.objectClass = "";
        filterInfo.description = "";
        columnsInfo.configType = 20;
        columnsInfo.columnConfig = new List<Dictionary<string, object>>();

        // The empty rule list serialises to "[]", which is stored as the filter's rules.
        var filterRules = JsonConvert.SerializeObject(filterInfo.filters);
        long profileId = AppAuthenticator.GetLoggedInUserId();
        // The filter is created under the current user's id. Its empty column settings are stored
        // under the filter's addedBy and filterId, and its usage is recorded under the key
        // "filterId:" plus the new id.
        var newFilter = ReportHelper.createReportFilter(filterInfo.filterName, filterInfo.description,
            filterRules, profileId, reportId, filterInfo.objectClass, filterInfo.saveToOtherReports,
            filterInfo.visibility, 0, filterInfo.persistentModel);

        ProfiledReportAttributesCache.Put(profileId: newFilter.addedBy, moduleId: 1,
            configType: columnsInfo.configType,
            filterId: newFilter.filterId,
            compactData: columnsInfo.columnConfig,
            reportId: reportId,
            configTypeId: newFilter.filterId,
            scheduledReportId: columnsInfo.scheduledReportId);

        DynamicPersistentModelUsageTracker.updateUsageInfo("filterId:" + newFilter.filterId, null,
            newFilter.persistentModel);
    }

    /// <summary>
    /// Snapshot of view descriptions keyed by model name, filled by LoadViewInfo and read by
    /// patchCheck. Dictionary.Add throws on a repeated key, so loading twice into the same map
    /// fails.
    /// </summary>
    public static Dictionary<string, ViewInfo> dpmViewInfo = new Dictionary<string, ViewInfo>();

    public static void LoadViewInfo()
    {
        Log.Info("Loading ViewInfo");
        // Current metadata is read first but is used only when the snapshot table does not yet
        // exist.
        var db = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(null, null).ToList();


        string query;

        // If test_for_patch exists, it holds the saved snapshot and is read back. Otherwise it is
        // created from the metadata table and the map is filled from the current rows, so the
        // first run records the baseline that later runs read.
        if (DBService.CheckTableExists("test_for_patch"))
        {
            query = "select this.view_info from test_for_patch this";

            IList<ViewInfo> viewInfoList;
            using (var session = DBService.GetSession())
            {
                viewInfoList = session.CreateSQLQuery(query).List<ViewInfo>();
            }

            foreach (var dpm in viewInfoList)
            {
                // Snapshot entries are keyed by the persistentModelName stored inside each view
                // description.
                dpmViewInfo.Add(dpm.persistentModelName, dpm);
            }
        }
        else
        {
            query =
                @"create table test_for_patch as select this.persistentmodel, this.view_info from productcore_dynamic_table_meta_data_info this";
            using (var session = DBService.GetSession())
            {
                session.CreateSQLQuery(query).ExecuteUpdate();
            }

            foreach (var dpm in db)
            {
                // Fresh entries are keyed by the model name from each row's input info.
                dpmViewInfo.Add(dpm.inputInfo.persistentModel, dpm.viewInfo);
            }
        }
    }

    [HttpGet]
    [Route("patchCheck")]
    public string patchCheck()
    {
        try
        {
            // Compares each snapshot entry from dpmViewInfo with the model's current metadata and
            // logs every difference, along with the list of models that have any.
            var errorDynamicClassList = new List<string>();
            string result = null;
            bool allSame;
            var vInfo = new Dictionary<string, ViewInfo>();


            var db = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(null, null).ToList();
            foreach (var dpm in db)
            {
                vInfo.Add(dpm.inputInfo.persistentModel, dpm.viewInfo);
            }

            foreach (var dpm in dpmViewInfo)
            {
                // allSame starts false for each model and becomes true when any difference is
                // found.
                allSame = false;
                // vInfo[dpm.Key] throws when a snapshot model has no current row, and the outer
                // catch then ends the whole check.
                foreach (var iddATT in vInfo[dpm.Key].selectedAttributeIds)
                {
                    if (!dpm.Value.selectedAttributeIds.Contains(iddATT))
                    {
                        result += $"{dpm.Key}:{iddATT}" + " newly added\n";
                        allSame = true;
                    }
                }

                foreach (var iddATT in dpm.Value.selectedAttributeIds)
                {
                    if (!vInfo[dpm.Key].selectedAttributeIds.Contains(iddATT))
                    {
                        result += $"{dpm.Key}:{iddATT}" + " not found\n";
                        allSame = true;
                    }
                }

                // Normal and id properties are checked one way only: names in the snapshot that
                // are missing now.
                foreach (var normal in dpm.Value.normalPropertiesDetails.Keys)
                {
                    if (!vInfo[dpm.Key].normalPropertiesDetails.ContainsKey(normal))
                    {
                        result += $"{dpm.Key}:{normal}" + " not found\n";
                        allSame = true;
                    }
                }

                foreach (var idd in dpm.Value.idPropertiesDetails.Keys)
                {
                    // Id property names containing partitionId are not reported when missing.
                    if (!vInfo[dpm.Key].idPropertiesDetails.ContainsKey(idd) && !idd.Contains("partitionId"))
                    {
                        result += $"{dpm.Key}:{idd}" + " not found\n";
                        allSame = true;
                    }
                }

                if (allSame) errorDynamicClassList.Add(dpm.Key);
            }

            Log.Info("ErrorDynamicClassList:" + errorDynamicClassList.ToJsonString() + " Patch test result: " +
                     result);
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return "done";
    }

    [HttpGet]
    [Route("checkDataMismatch")]
    public string checkDataMismatch()
    {
        // Keys are model names; a null value marks a model that could not be compared.
        var mismatchRowCountReport = new Dictionary<string, String[]>();
        var db = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(null, null).ToList();

        foreach (var dpm in db)
        {
            try
            {
                // The counts are compared on the main report of the model's primary parent; a main
                // report id of 0 means none is set, and the model is recorded with null.
                int mainReportId = PersistentModelInfo.Items[dpm.inputInfo.primaryParent].mainReport;

                if (mainReportId == 0)
                {
                    mismatchRowCountReport.Add(dpm.persistentModel, null);
                    Log.Info("Main ReportId: 0 -> PrimaryParent:" + dpm.inputInfo.primaryParent);
                    continue;
                }

                // The first count uses the report as configured; the second uses the same report
                // pointed at the dynamic model.
                var result1 = reports(mainReportId, 1, 100, null);
                var res1 = (ReportsResult)result1;
                var totalCount1 = (long)res1.pagedList.GetType().GetProperty("TotalCount").GetValue(res1.pagedList);

                var reportDetails = new ReportDetails();
                reportDetails.tempPeristentModel = dpm.persistentModel;
                var result2 = reports(mainReportId, 1, 100, reportDetails);
                var res2 = (ReportsResult)result2;
                var totalCount2 = (long)res2.pagedList.GetType().GetProperty("TotalCount").GetValue(res2.pagedList);

                Log.Info($"Total Count of Report {mainReportId}: {totalCount1}");
                Log.Info($"Total Count of Dynamic Class {dpm.persistentModel}: {totalCount2}");
                if (totalCount1 != totalCount2)
                {
                    var s = new String[] { "Report Count:" + totalCount1, "Merged Report Count:" + totalCount2 };
                    mismatchRowCountReport.Add(dpm.persistentModel, s);
                }
            }
            catch (Exception e)
            {
                mismatchRowCountReport.Add(dpm.persistentModel, null);
                Log.Info("PrimaryParent:" + dpm.inputInfo.primaryParent);
                Log.Exception(e);
            }
        }

        Log.Info("Mismatch Row Count reports: " + mismatchRowCountReport.ToJsonString());
        return "done";
    }

    [HttpGet]
    [Route("PatchForIntermediatePersistentModel")]
    public string PatchForIntermediatePersistentModel()
    {
        try
        {
            // The one-time intermediate-view setup runs before any intermediate model is
            // generated.
            IntermediateViewGenerator.IntermediateViewFirstTimeSetup();
            // Only filters with defaultFilterUniqueId 0 are considered, and among them only those
            // not shared with other reports.
            var filters = DBService.FetchDatabaseItems<ReportsFilter>(Restrictions.Eq("defaultFilterUniqueId", 0));
            foreach (var filter in filters)
            {
                if (!filter.saveToOtherReports)
                {
                    var reportsTofilters = DBService.FetchDatabaseItems<ReportsToFilter>(
                        Restrictions.Eq("filterId", filter.filterId));
                    foreach (var reportsTofilter in reportsTofilters)
                    {
                        // For each linked report with groupBy, the filter gets an intermediate
                        // model built from that report and the filter's stored rules. The filter
                        // is saved and its usage is recorded in both trackers. If several grouped
                        // reports link to one filter, the last one's model remains.
                        if (ReportConfigCache.Get(reportsTofilter.reportId).groupBy != null)
                        {
                            filter.persistentModel =
                                IntermediateViewGenerator.GenerateIntermediatePersistentModel(
                                    new List<int> { reportsTofilter.reportId },
                                    filter.filters.DeserializeFromJson<List<ReportRule>>(), "view");
                            DBService.TryInsertOrUpdate(filter);
                            DynamicPersistentModelUsageTracker.updateUsageInfo("filterId:" + filter.filterId, null,
                                filter.persistentModel);
                            IntermediateViewTrackerCache.InsertUsageInfo(filter.persistentModel,
                                "filterId:" + filter.filterId);
                        }
                    }
                }
            }

            // z becomes true once any schedule entry is rewritten, and it gates the save below.
            bool z = false;
            var schedules = DBService.FetchDatabaseItems<ScheduledReportInfo>();
            foreach (var schedule in schedules)
            {
                var xy = new Dictionary<int, ReportDetails>();
                // reportsDetailsString is JSON mapping report id to its details; xy rebuilds that
                // map, holding updated values where entries change.
                foreach (var report in schedule.reportsDetailsString
                             .DeserializeFromJson<Dictionary<int, ReportDetails>>())
                {
                    xy.Add(report.Key, report.Value);
                    if (ReportConfigCache.Get(report.Key).groupBy != null)
                    {
                        // Only grouped reports with filterId 0 are rewritten. Each gets an
                        // intermediate model from its computed rules, and column settings for the
                        // current user are filled in when absent.
                        if (report.Value.filterId == 0)
                        {
                            z = true;
                            report.Value.tempPeristentModel =
                                IntermediateViewGenerator.GenerateIntermediatePersistentModel(
                                    (new List<int> { report.Key }), report.Value.GetComputedReportRules(), "schedule");
                            if (report.Value.viewColumns == null)
                            {
                                long profileId = AppAuthenticator.GetLoggedInUserId();
                                report.Value.viewColumns = ProfiledReportAttributesCache.GetRawProfiledAttributes(
                                    profileId,
                                    1,
                                    ProfiledAttributesConfigTypes.Report, report.Key, 0);
                            }

                            xy[report.Key] = report.Value;
                        }
                    }
                }

                if (z)
                {
                    // The updated map is serialised back and saved, and usage is recorded in both
                    // trackers from the saved JSON.
                    schedule.reportsDetailsString = xy.ToJsonString();
                    DBService.TryInsertOrUpdate(schedule);
                    DynamicPersistentModelUsageTracker.updateUsageInfo("scheduleId:" + schedule.id,
                        new List<ReportDetails>(), (schedule.reportsDetailsString
                            .DeserializeFromJson<Dictionary<int, ReportDetails>>()).Values.ToList());
                    IntermediateViewTrackerCache.InsertUsageInfo(
                        (schedule.reportsDetailsString.DeserializeFromJson<Dictionary<int, ReportDetails>>()).Values
                        .ToList(), "scheduleId:" + schedule.id);
                }
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return "done";
    }

    [HttpGet]
    [Route("Cleanup")]
    public void Cleanup()
    {
        // Drops three fixed views by name.
        DBService.DropView("tester_a");
        DBService.DropView("tester_b");
        DBService.DropView("tester_c");
    }


    [HttpGet]
    [Route("DacCleanup")]
    public bool DacCleanup()
    {
        // Everything below runs only with dev logging on; the endpoint returns true either way.
        if (Log.IsDevEnabled)
        {
            // Clears report configs, model relations and dynamic table metadata completely, and
            // profiled attributes only where profileId is not 0.
            DBService.DeleteTableData(typeof(ReportConfig));
            DBService.DeleteTableData(typeof(PersistentModelRelation));
            DBService.DeleteTableData(typeof(DynamicTableMetaDataInfo));

            DBService.DeleteTableData(typeof(ProfiledReportAttributes), "profileId!=0");

            int i = 0;
            foreach (var assemblyItem in PluginManager.LoadedAssemblies)
            {
                // for first 3 mapping files dynamic drop view would not be created
                if (i++ < 3)
                {
                    continue;
                }

                foreach (Type t in assemblyItem.GetTypes())
                {
                    if (!t.IsInterface && (t.BaseType.Name == "ClassMapping`1" ||
                                           t.BaseType.Name == "JoinedSubclassMapping`1") && t.BaseType.IsGenericType)
                    {
                        // Each mapped entity's table name is first dropped as a view; when
                        // DropView returns false, the name is dropped as a table instead.
                        if (!DBService.DropView(
                                PersistentManager.NHibernatePersistentManager.GetTableName(t.BaseType.GenericTypeArguments[0])))
                            DBService.DropTable(
                                PersistentManager.NHibernatePersistentManager.GetTableName(t.BaseType.GenericTypeArguments[0]));
                    }
                }
            }

            // Views created for joined subclasses are listed in the cache entry
            // JoinedSubClassPersistentNameToViewName; each is dropped and then the entry itself is
            // removed.
            var jointToView = CacheManager.Get<Dictionary<string, string>>("JoinedSubClassPersistentNameToViewName");
            foreach (var i1 in jointToView.Values)
                DBService.DropView(i1);

            CacheManager.Delete("JoinedSubClassPersistentNameToViewName");

            // The generated folder is deleted last, with retries.
            DirectoryUtil.DeleteDirectoryWithRetry(Constants.ADC_GeneratedFolderPath);
        }

        return true;
    }

    [HttpGet]
    [Route("CheckAndRecreateView")]
    public void CheckAndRecreateView(bool dropOldView = false, String? reportIds = null)
    {
        var reportIdSet = new List<int>();
        var persistentModels = new List<string>();
        var parentPersistentModel = new List<string>();
        // With reportIds, given comma separated such as "12,15", work is limited to models derived
        // from those reports' models; int.Parse throws on a non-numeric part. Without reportIds,
        // every metadata row is processed.
        if (reportIds != null)
        {
            foreach (var id in reportIds.Split(','))
                reportIdSet.Add(int.Parse(id));
            
            foreach (var reportId in reportIdSet)
            {
                string parentPersistentModels = ReportConfigCache.GetPersistentModel(reportId);
                // Reports that share one model are handled once.
                if(parentPersistentModel.Contains(parentPersistentModels))
                    continue;
                parentPersistentModel.Add(parentPersistentModels);
                // Adds intermediate models whose parent matches the report's model, ignoring case.
                persistentModels.AddRange(IntermediateViewTrackerCache.intermediatePersistentModelToRelation.Values
                    .Where(obj => obj != null && obj.parentPersistentModel.Equals(parentPersistentModels, StringComparison.OrdinalIgnoreCase))
                    .Select(dict => dict.persistentModel)
                    .ToList());
            }

            // Then adds every model whose parent entry in persistentModelToParentPersistentModels
            // matches any model gathered so far, as judged by EqualsAnyOf.
            persistentModels.AddRange(PersistentModelRelationCache.persistentModelToParentPersistentModels
                .Where(obj => obj.Value.EqualsAnyOf(persistentModels))
                .Select(dict => dict.Key)
                .ToList());
        }
        
      
        // An empty list gives no where clause, so if reportIds is given but nothing is gathered,
        // every metadata row is still fetched.
        ICriterion? whereClause =
            persistentModels is { Count: > 0 } ? Restrictions.In("persistentModel", persistentModels) : null;
        // Rows are ordered by dynamicPersistentModelCategory ascending, which is the recreation
        // order.
        var query = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(whereClause,
            new List<Order>()
                { Order.Asc(Projections.Property("dynamicPersistentModelCategory")) });
        if (dropOldView)
        {
            // Drops run in the reverse of the recreation order.
            foreach (var tableInfo in query.Reverse())
            {
                DBService.DropView(tableInfo.viewInfo.tableName);
            }
        }

        foreach (var tableInfo in query)
        {
            try
            {
                string persistentModel = tableInfo.persistentModel;
                // Dynamic models get their view SQL executed again. Intermediate models are
                // recreated only when their view is missing, from the first tracked report and its
                // stored rules. Other models are left alone.
                if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(persistentModel))
                {
                    Log.Info("creating dynamic class: " + persistentModel);
                    var g = new PersistentModelSourceGenerator(tableInfo.viewInfo);
                    var v = new ViewQueryGenerator(tableInfo.viewInfo);

                    using (var session = DBService.GetSession())
                    {
                        session.CreateSQLQuery(v.ConstructSQLQuery()).ExecuteUpdate();
                    }
                }
                else
                {
                    if (IntermediateViewTrackerCache.IsIntermediatePersistentModel(persistentModel))
                    {
                        Log.Info("creating intermediate view: " + persistentModel);

                        IntermediateViewTracker result = DBService.FetchDatabaseFirstItem<IntermediateViewTracker>(
                            criteria: Restrictions.Eq("persistentModel", persistentModel));
                        try
                        {
                            if (!DBService.CheckViewExists(tableInfo.viewInfo.tableName))
                            {
                                // First() throws when the tracker lists no reports, and result is
                                // null when no tracker row exists; both cases end in the inner
                                // catch and are logged.
                                var reports = new List<int> { result.reports.First() };
                                IntermediateViewGenerator.CreateIntermediateView(reports,
                                    result.allReportRule
                                        ?.DeserializeFromJson<List<ReportRule>>(),
                                    null, persistentModel, false, null);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error("Failed to recreate intermediate view " + persistentModel);
                            Log.Exception(e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }


    [HttpGet]
    [Route("xlChangesAPI")]
    public void xlChangesAPI(string xlsFile, string directory, int columnNumber, int sheetNumber  = -1, string dataType = null)
    {
        try
        {
            HSSFWorkbook hssfwb;

            List<string> missingMappings = new List<string>();

            // Resolves and checks the path, then loads the whole workbook into memory. The read
            // stream is closed before any cell changes, and the file is reopened for writing at
            // the end.
            string filePath = GetConfigFilePath(directory, xlsFile);
            using (FileStream file = new FileStream(filePath,
                       FileMode.Open, FileAccess.Read))
            {
                hssfwb = new HSSFWorkbook(file);
            }

            for (int sheetCounter = 0; sheetCounter < hssfwb.NumberOfSheets; sheetCounter++)
            {
                ISheet sheet = hssfwb.GetSheetAt(sheetCounter);
                // && binds tighter than ||. With sheetNumber -1, every sheet except one named Meta
                // is processed; otherwise only the sheet at index sheetNumber is, so 2 means the
                // third sheet, even if it is named Meta.
                if(sheet.SheetName.Equals("Meta") && sheetNumber == -1 || (sheetNumber!=-1 && sheetNumber!=sheetCounter)){
                    continue;
                }

                int rowCounter = 0;
                // LastRowNum is the index of the last row, so <= includes it.
                while (rowCounter <= sheet.LastRowNum)
                {
                    try
                    {
                        IRow row = sheet.GetRow(rowCounter);
                        // A missing row, an empty row or a row with a blank first cell is skipped;
                        // continue inside try still runs finally, so rowCounter advances and the
                        // loop cannot stall.
                        if ((row == null || row.Cells.Count == 0 ||
                             row.Cells[0].CellType == CellType.Blank))
                        { 
                            continue;

                        }
                        ICell cell = row.GetCell(columnNumber);
                        if (cell == null) continue;

                        // StringCellValue is read for every branch, so a cell whose value is not
                        // text throws, and that row is logged and left unchanged.
                        string cellValue = cell.StringCellValue.Trim();
                        // The pattern accepts a JSON array of quoted strings such as ["A", "B"];
                        // only cells of that shape are parsed in the ListString branch.
                        string unsafeJsonPattern = @"^\[\""(.*?\""(,\s*\"".*?\"")*)\]$";
                        
                        // Each name is replaced by its type's full name; a name with no known type
                        // is kept as it is and listed in missingMappings.
                        if(dataType!=null && dataType == "ListString"  && Regex.IsMatch(cellValue, unsafeJsonPattern))
                        {
                            var list = new List<string>();
                            foreach (var item in cellValue.DeserializeFromJson<List<string>>())
                            {
                                var actualClass = ReportConfigCache.GetPersistentModelType(item);
                                if (actualClass == null)
                                {
                                    list.Add(item);
                                    missingMappings.Add(
                                        $"Check the persistent model : {item}, sheet: {sheet.SheetName}, row: {rowCounter} and update the full name manualy");
                                    continue;
                                }
                                else
                                    list.Add(actualClass.FullName);
                            }

                            cell.SetCellValue(list.ToJsonString());
                        }
                        else if (dataType!=null && dataType == "PrimaryKeyCombinationTableConfig")
                        {
                            // Each tableName is replaced with the full type name when it resolves;
                            // unresolved names are left and reported.
                            var temp = cellValue.DeserializeFromJson<List<PrimaryKeyCombinationTableConfig>>();
                            foreach (var kee in temp)
                            {
                                var actualClass = ReportConfigCache.GetPersistentModelType(kee.tableName);
                                if (actualClass == null)
                                {
                                    missingMappings.Add(
                                        $"Check the persistent model : {kee.tableName}, sheet: {sheet.SheetName}, row: {rowCounter} and update the full name manualy");
                                    continue;
                                }
                                else
                                    kee.tableName = actualClass.FullName;
                            }

                            cell.SetCellValue(temp.ToJsonString());
                        }
                        else if (dataType!=null && dataType == "QueryRule")
                        {
                            var temp = cellValue.DeserializeFromJson<List<QueryRule>>();
                            foreach (var queryRule in temp)
                            {
                                // Each rule's expression is read as a JSON array whose items hold
                                // an expression object. A propertyName such as "User.mail" becomes
                                // the full type name of User plus ".mail", and the short name
                                // stays when no type is found. Only the first two dot-separated
                                // parts are kept, so "a.b.c" becomes the type of a plus ".b".
                                foreach (JToken item in ((JArray)queryRule.expression))
                                {
                                    JToken expression = item["expression"];
                                    if (expression["propertyName"] != null
                                        && !string.IsNullOrWhiteSpace((expression["propertyName"]).ToString()))
                                    {
                                        string[] array = (expression["propertyName"]).ToString()
                                            .Split(new char[1] { '.' });
                                        expression["propertyName"] =
                                            ((ReportConfigCache.GetPersistentModelType(array[0])
                                                ?.ToString() ?? array[0]) + "." + array[1]);
                                    }
                                }
                            }

                            cell.SetCellValue(temp.ToJsonString());
                        }
                        else if (dataType == "functionName")
                        {
                            string[] list = cellValue.Split('.');
                            cellValue = (ReportConfigCache.GetPersistentModelType(list[0])?.ToString() ?? list[0]) +
                                        "." + list[1];
                            cell.SetCellValue(cellValue);
                        }
                        else if (dataType!=null && dataType == "StringArray")
                        {
                            // Comma-separated names are rebuilt one by one, using full names where
                            // known and the original text otherwise, so "A,B" with only A known
                            // gives A's full name followed by ",B".
                            var temp = cellValue.Split(',');
                            cellValue = "";
                            foreach (var kk in temp)
                            {
                                var actualClass = ReportConfigCache.GetPersistentModelType(kk);

                                if (actualClass == null)
                                    missingMappings.Add(
                                        $"Check the persistent model : {cellValue}, sheet: {sheet.SheetName}, row: {rowCounter} and update the full name manualy");

                                if (cellValue.IsNullOrEmpty())
                                    cellValue = actualClass != null ? actualClass.FullName : kk;
                                else
                                    cellValue = cellValue + "," + (actualClass != null ? actualClass.FullName : kk);
                            }

                            cell.SetCellValue(cellValue);
                        }
                        else
                        {
                            
                            // Default case: the whole cell is one model name, replaced with its
                            // full name when known and left unchanged otherwise.
                            var actualClass = ReportConfigCache.GetPersistentModelType(cellValue);
                            if (actualClass == null)
                            {
                                missingMappings.Add(
                                        $"Check the persistent model : {cellValue}, sheet: {sheet.SheetName}, row: {rowCounter} and update the full name manualy");
                            }
                            else
                                cellValue = actualClass.FullName;
                            
                            cell.SetCellValue(cellValue);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e,
                            "sheet :" + sheet.SheetName + "row no." + rowCounter);
                    }
                    finally
                    {
                        rowCounter++;
                    }
                }
            }

            // Unresolved names are only logged; the workbook is saved either way.
            Log.Info("inside nnn list: " + missingMappings.ToJsonString());
            using (FileStream file = new FileStream(filePath,
                       FileMode.Open, FileAccess.Write))
            {
                hssfwb.Write(file);
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
    }

    [HttpGet]
    [Route("xlChanges")]
    public void xlChanges()
    {
        try
        {
            // Each directory maps workbook names to pairs of column number and sheet number. Each
            // pair is passed to xlChangesAPI as file, directory, column, sheet, and a sheet of -1
            // means all sheets except Meta.
            var data = new Dictionary<String, Dictionary<String, Dictionary<int, int>>>
            {
                {
                    "ActiveDirectory", new Dictionary<String, Dictionary<int, int>>
                    {
                        { "reportConfig", new Dictionary<int, int> { { 7, -1 }, { 8, -1 } } },
                        {
                            "dynamicPersistentModelConfigs",
                            new Dictionary<int, int> { { 0, -1 }, { 1, -1 }, { 2, -1 } }
                        },
                        {
                            "delegationTemplates",
                            new Dictionary<int, int> { { 8, 2 }, { 5, 3 } }
                        }
                    }
                },
                {
                    "Essentials", new Dictionary<string, Dictionary<int, int>>
                    {
                        { "reportConfig", new Dictionary<int, int> { { 7, -1 } } },
                        {
                            "PuRules",
                            new Dictionary<int, int> { { 6, -1 }, { 7, -1 }, { 11, -1 }, { 15, -1 } }
                        },
                        {
                            "dynamicPersistentModelConfigs",
                            new Dictionary<int, int> { { 0, -1 }, { 1, -1 }, { 2, -1 } }
                        },
                        {
                            "ObjectUsageMonitoring", new Dictionary<int, int>
                            {
                                {
                                    0, -1
                                }
                            }
                        },
                        {
                            "entityTrackingTemplates",
                            new Dictionary<int, int> { { 8, 2 }, { 5, 3 } }
                        }
                    }
                },
                {
                    "licenseanalytics", new Dictionary<string, Dictionary<int, int>>
                    {
                        {
                            "dynamicPersistentModelConfigs",
                            new Dictionary<int, int> { { 0, -1 }, { 1, -1 }, { 2, -1 } }
                        },
                        {
                            "LicenseAnalyticsPuRuleTableAttributes",
                            new Dictionary<int, int>
                            {
                                { 0, 0 },
                                { 2, -1 },
                                { 4, -1 }
                            }
                        }
                    }
                },
                {
                    "Office365", new Dictionary<string, Dictionary<int, int>>
                    {
                        { "reportConfig", new Dictionary<int, int> { { 7, -1 }, { 8, -1 } } },
                        {
                            "dynamicPersistentModelConfigs",
                            new Dictionary<int, int> { { 0, -1 }, { 1, -1 }, { 2, -1 } }
                        },
                        {
                            "PuRules",
                            new Dictionary<int, int> { { 6, -1 }, { 7, -1 }, { 11, -1 }, { 15, -1 } }
                        },
                        {
                            "ExchangePuRuleTableAttributes", new Dictionary<int, int>
                            {
                                { 0, 0 },
                                { 9, 1 },
                                { 2, -1 },
                                { 3, -1 },
                                { 4, -1 }
                            }
                        },
                        {
                            "SharePointPuRuleTableAttributes", new Dictionary<int, int>
                            {
                                { 0, 0 },
                                { 9, 1 },
                                { 2, -1 },
                                { 3, -1 },
                                { 4, -1 }
                            }
                        },
                        {
                            "AppAnalyticsPuRuleTableAttributes",
                            new Dictionary<int, int> { { 0, 0 }, { 5, 1 }, { 4, -1 } }
                        },
                        {
                            "AzureADPuRuleAttributes",
                            new Dictionary<int, int> { { 0, 0 }, { 2, -1 } }
                        },
                        {
                            "syncSource",
                            new Dictionary<int, int> { { 0, -1 } }
                        },
                        {
                            "reportsFilter",
                            new Dictionary<int, int> { { 3, -1 } }
                        },
                        {
                            "BaseToAggregationConfig", new Dictionary<int, int>
                            {
                                { 0, -1 },
                                { 1, -1 },
                                { 2, -1 },
                                { 3, -1 },
                                { 7, 3 }
                            }
                        },
                        {
                            "statObjects",
                            new Dictionary<int, int> { { 0, 0 } }
                        },
                        {
                            "delegationTemplates",
                            new Dictionary<int, int> { { 8, 2 }, { 5, 3 } }
                        },
                        {
                            "delegationProfiles",
                            new Dictionary<int, int> { { 6, 1 } }
                        },
                        {
                            "entityTrackingTemplates",
                            new Dictionary<int, int> { { 8, 2 }, { 5, 3 } }
                        }
                    }
                },
                {
                    "Office365\\ChangeMangement", new Dictionary<string, Dictionary<int, int>>
                    {
                        {
                            "MetaInfoTable", new Dictionary<int, int>
                            {
                                {
                                    0, -1
                                }
                            }
                        }
                    }
                }
            };

            foreach (var Office365 in data)
            {
                foreach (var report in Office365.Value)
                {
                    foreach (var item in report.Value)
                    {
                        // In PuRules, columns 7 and 15 use the QueryRule conversion, and every
                        // other column is treated as plain model names.
                        if (report.Key == "PuRules" && (item.Key == 7 || item.Key == 15))
                            xlChangesAPI(report.Key, Office365.Key, item.Key, item.Value, "QueryRule");
                        else
                            xlChangesAPI(report.Key, Office365.Key, item.Key, item.Value);
                    }
                }
            }

            // These calls then revisit specific columns with their own data types, such as column
            // 4 of the two rule-attribute workbooks as key-combination configs and column 11 of
            // dashboardConfig as string lists. xlChangesAPI catches its own errors, so one failing
            // file does not stop the rest.
            xlChangesAPI("LicenseAnalyticsPuRuleTableAttributes", "licenseanalytics", 0, 1);
            xlChangesAPI("AppAnalyticsPuRuleTableAttributes", "Office365", 0, 1);
            xlChangesAPI("AzureADPuRuleAttributes", "Office365", 0, 1);

            xlChangesAPI("ExchangePuRuleTableAttributes", "Office365", 0, 1);
            xlChangesAPI("ExchangePuRuleTableAttributes", "Office365", 4, 1, "PrimaryKeyCombinationTableConfig");
            xlChangesAPI("SharePointPuRuleTableAttributes", "Office365", 0, 1);
            xlChangesAPI("SharePointPuRuleTableAttributes", "Office365", 4, 1, "PrimaryKeyCombinationTableConfig");
            xlChangesAPI("dashboardConfig", "Office365", 11, 1, "ListString");
            xlChangesAPI("ObjectUsageMonitoring", "Essentials", 1, -1, "StringArray");
        }
        catch (Exception e)
        {
            Log.Exception(e,
                "Error occurred while setting up the intermediate and dpm for aggregate report");
        }
    }

    [HttpGet]
    [Route("createObjectNameInConfigForQueryRule")]
    public void createObjectNameInConfigForQueryRule(string xlsFile, string directory, int sheetNumber,
        int columnNumber, string dataType = null)
    {
        try
        {
            HSSFWorkbook hssfwb;
            List<string> missingMappings = new List<string>();
            // Uses the same load, sheet filter, row loop and save as xlChangesAPI. Each cell in
            // the column is parsed as a list of query rules or as a single rule, passed to
            // QueryGenerator.SplittingObjectNameForConfig and written back as JSON.
            string filePath = GetConfigFilePath(directory, xlsFile);
            using (FileStream file = new FileStream(filePath,
                       FileMode.Open, FileAccess.Read))
            {
                hssfwb = new HSSFWorkbook(file);
            }

            for (int sheetCounter = 0; sheetCounter < hssfwb.NumberOfSheets; sheetCounter++)
            {
                ISheet sheet = hssfwb.GetSheetAt(sheetCounter);
                if(sheet.SheetName.Equals("Meta") && sheetNumber == -1 || (sheetNumber!=-1 && sheetNumber!=sheetCounter)){
                    continue;
                }
                int rowCounter = 0;
                while (rowCounter <= sheet.LastRowNum)
                {
                    try
                    {
                        IRow row = sheet.GetRow(rowCounter);
                        if ((row == null || row.Cells.Count == 0 ||
                             row.Cells[0].CellType == CellType.Blank))
                        {
                            continue;
                        }
                        ICell cell = row.GetCell(columnNumber);
                        if (cell == null) continue;

                        string cellValue = cell.StringCellValue.Trim();
                        string unsafeJsonPattern = @"^\[\""(.*?\""(,\s*\"".*?\"")*)\]$";

                        // With any other dataType the cell is read but left unchanged.
                        if (dataType!=null && dataType == "List<QueryRule>")
                        {
                            var temp = cellValue.DeserializeFromJson<List<QueryRule>>();
                            // A cell that deserialises to null is skipped, and finally still
                            // advances the row.
                            if (temp == null)
                                continue;

                            foreach (var i in temp)
                            {
                                QueryGenerator.SplittingObjectNameForConfig(i);
                            }

                            cell.SetCellValue(temp.ToJsonString());
                        }
                        else if (dataType!=null && dataType == "QueryRule")
                        {
                            var list = cellValue.DeserializeFromJson<QueryRule>();
                            if (list == null)
                                continue;
                            
                            // The rule is changed in place, so the re-serialised object holds the
                            // split names.
                            QueryGenerator.SplittingObjectNameForConfig(list);
                            cell.SetCellValue(list.ToJsonString());
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e,
                            "sheet :" + sheet.SheetName + "row no." + rowCounter);
                    }
                    finally
                    {
                        rowCounter++;
                    }
                }
            }

            Log.Info("inside nnn list: " + missingMappings.ToJsonString());
            using (FileStream file = new FileStream(filePath,
                       FileMode.Open, FileAccess.Write))
            {
                hssfwb.Write(file);
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
    }

    private static string GetConfigFilePath(string directory, string xlsFile)
    {
        // The root is resolved and given a trailing separator, so a sibling folder whose name
        // merely starts with the root's name cannot pass the prefix check.
        string root = Path.GetFullPath(ProductFolder.configRoot + @"\");
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;
        // Builds configRoot\directory\xlsFile.xls and resolves it. A directory such as "..\other"
        // resolves outside the root and is refused with ArgumentException.
        string path = Path.GetFullPath(ProductFolder.configRoot + @"\" + directory + @"\" + xlsFile + ".xls");
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Configuration file must be located inside the configuration folder.");
        return path;
    }

    [HttpGet]
    [Route("queryRuleObjectNameSplit")]
    public bool queryRuleObjectNameSplit()
    {
        try
        {
            // Argument order here is sheet then column, so this call edits sheet 2, column 25,
            // which is the reverse of xlChangesAPI. Each call catches and logs its own errors, so
            // a failing file is logged and the next call still runs.
            createObjectNameInConfigForQueryRule("reportConfig", "activedirectory", 2, 25,"QueryRule");
            createObjectNameInConfigForQueryRule("reportConfig", "activedirectory", 1, 7,"QueryRule");
            createObjectNameInConfigForQueryRule("explorer", "office365", 6, 5,"QueryRule");
            createObjectNameInConfigForQueryRule("explorer", "office365", 7, 5,"QueryRule");
            createObjectNameInConfigForQueryRule("explorer", "office365", 8, 7,"QueryRule");
            createObjectNameInConfigForQueryRule("DefaultTemplates", "essentials\\MailTemplates\\Management", 3, 2,"QueryRule");

            // List<QueryRule> columns hold arrays of rules, while the QueryRule calls above and
            // below hold one rule per cell.
            createObjectNameInConfigForQueryRule("PuRules", "office365", 0, 15, "List<QueryRule>");
            createObjectNameInConfigForQueryRule("PuRules", "office365", 1, 7, "List<QueryRule>");
            createObjectNameInConfigForQueryRule("PuRules", "office365", 4, 13, "List<QueryRule>");
            createObjectNameInConfigForQueryRule("PuRules", "office365", 5, 7, "List<QueryRule>");

            createObjectNameInConfigForQueryRule("PuRules", "essentials", 0, 15, "List<QueryRule>");
            createObjectNameInConfigForQueryRule("PuRules", "essentials", 1, 7, "List<QueryRule>");
            createObjectNameInConfigForQueryRule("PuRules", "essentials", 4, 15, "List<QueryRule>");
            createObjectNameInConfigForQueryRule("PuRules", "essentials", 5, 7, "List<QueryRule>");

            createObjectNameInConfigForQueryRule("DynamicColumns", "office365", 0, 8, "QueryRule");
            // true is returned once every call has run, whether or not individual files were
            // logged as failing.
            return true;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }
    }
}
