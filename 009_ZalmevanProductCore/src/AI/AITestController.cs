/*
 * Exposes GET endpoints under api/aiTest that run maintenance steps on AI reporting data: reading
 * usage limits, seeding OperationInfo rows from audit operations, merging value mappings per table
 * configuration, and rewriting table configurations from a CSV. Every endpoint catches and logs
 * its exceptions instead of failing the request. prepareValueMapping only handles configurations
 * that have a module, and RewriteTableConf is what assigns modules, so the rewrite has to run
 * first for the mappings to reflect the CSV.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Persistence;
using CsvHelper;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Zalmevan.ProductCore.AI
{
    [Microsoft.AspNetCore.Mvc.Route("api/aiTest")]
    [Microsoft.AspNetCore.Mvc.ApiController]
    public class AITestController : Microsoft.AspNetCore.Mvc.ControllerBase
    {
        [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET")]
        [Microsoft.AspNetCore.Mvc.Route("getAiSearchLimits")]
        public object GetAiSearchLimits()
        {
            try
            {
                // Any exception is logged and turns into a null response rather than an error
                // status.
                return IntelligentSqlComposer.GetLimitInfo();
            }
            catch
            {
                Log.Error($"Unable to get usage limit for ai reports");
            }
            return null;
        }
        [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET")]
        [Microsoft.AspNetCore.Mvc.Route("prepareOperationInfo")]
        public object PrepareOperationInfo()
        {
            try
            {
                var currentProductId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
                // Each audit operation of the current installation product becomes one
                // OperationInfo row, and a null description is stored as an empty string. Nothing
                // here checks for rows that already exist. A failure partway leaves the earlier
                // rows inserted and returns false.
                foreach (var operation in AuditOperation.itemsById[currentProductId])
                {
                    var operationInfo = new OperationInfo
                    {
                        name = operation.Value.friendlyName,
                        description = operation.Value.description ?? string.Empty
                    };
                    DBService.Insert(operationInfo);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET")]
        [Microsoft.AspNetCore.Mvc.Route("test")]
        public object prepareValueMapping()
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    // Only configurations that already have a module are processed.
                    var tableConfigurations = session.CreateCriteria<TableConfiguration>()
                                .Add(NHibernate.Criterion.Restrictions.IsNotNull("module"))
                                .List<TableConfiguration>();

                    // Declared outside the table loop, so a table with no mappings would keep the
                    // previous table's property id; such a table is never inserted, because its
                    // value set stays empty.
                    int lastPropertyId = 0;

                    foreach (var tableConfiguration in tableConfigurations)
                    {
                        var uniqueValues = new HashSet<string>();
                        // Collects the ids of reports whose persistentModel equals this table's
                        // fullname.
                        IList<int> mapperIds = session.CreateCriteria<ReportConfiguration>()
                                    .Add(NHibernate.Criterion.Restrictions.Eq("persistentModel", tableConfiguration.fullname))
                                    .SetProjection(NHibernate.Criterion.Projections.ProjectionList()
                                        .Add(NHibernate.Criterion.Projections.Property("reportId")))
                                    .List<int>();

                        if (tableConfiguration.excludedReports != null)
                        {
                            mapperIds = mapperIds.Except(tableConfiguration.excludedReports).ToList();
                        }

                        // includedReports replaces the list outright, overriding both the query
                        // result and any exclusions.
                        if (tableConfiguration.includedReports != null)
                        {
                            mapperIds = tableConfiguration.includedReports;
                        }

                        IList<ValueMapping> valueMappings = session.CreateCriteria<ValueMapping>()
                                .Add(NHibernate.Criterion.Restrictions.In("mapperId", mapperIds.ToArray()))
                                .List<ValueMapping>();


                        foreach (var valueMapping in valueMappings)
                        {
                            lastPropertyId = valueMapping.propertyId;
                            // values holds a bracketed list separated by ", ". For example "[Open,
                            // Closed]" trims to "Open, Closed" and splits into "Open" and
                            // "Closed". The HashSet drops values repeated across mappings.
                            var valuesArray = valueMapping.values.Trim(new char[] { '[', ']' }).Split(new string[] { ", " }, StringSplitOptions.None);
                            uniqueValues.UnionWith(valuesArray);
                        }

                        // The merged row uses the table configuration id as mapperId and the
                        // property id of the last mapping read. It rejoins the values in the same
                        // bracketed format, although HashSet enumeration order is not guaranteed.
                        var valueMap = new ValueMapping
                        {
                            mapperId = tableConfiguration.id,
                            propertyId = lastPropertyId,
                            module = tableConfiguration.module,
                            subModule = tableConfiguration.subModule,
                            values = "[" + string.Join(", ", uniqueValues) + "]"
                        };

                        if (uniqueValues.Count > 0)
                            DBService.Insert(valueMap);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // The same text is returned even when an exception was logged.
            return "Process completed";
        }

        [Microsoft.AspNetCore.Mvc.AcceptVerbs("GET")]
        [Microsoft.AspNetCore.Mvc.Route("rewriteTableConf")]
        public object RewriteTableConf()
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    var tableConfigurations = session.CreateCriteria<TableConfiguration>().List<TableConfiguration>();
                    // Indexes the configurations by fullname, keeping the first one when fullnames
                    // repeat.
                    var indexedConfigurations = tableConfigurations.GroupBy(config => config.fullname).ToDictionary(group => group.Key, group => group.First());

                    var newTableConfigurations = new Dictionary<string, TableConfiguration>();

                    var configFilePath = Path.Combine(ProductFolder.configRoot, "GlobalConfigCategorization.csv");
                    using (var reader = new StreamReader(configFilePath))
                    using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
                    {
                        // Reading the header first lets GetRecords expose each column as a dynamic
                        // property named after its header.
                        csv.Read();
                        csv.ReadHeader();
                        int tableConfId = 1;
                        string module = null, subModule = null;
                        foreach (var tableConf in csv.GetRecords<dynamic>())
                        {
                            // A blank module or subModule cell carries the previous row's value
                            // forward, so the CSV can name a module once above a group of rows.
                            if (tableConf.module != string.Empty)
                                module = (string)tableConf.module;
                            if (tableConf.subModule != string.Empty)
                                subModule = (string)tableConf.subModule;

                            // A fullname that is missing from the database throws here. That stops
                            // the remaining rows, but writes already made are kept.
                            TableConfiguration tableConfiguration = indexedConfigurations[tableConf.fullname];
                            tableConfiguration.module = module;
                            tableConfiguration.subModule = subModule;

                            string includedReports = tableConf.includedReports;
                            // Parses a list such as "3, 7" into 3 and 7. A non-numeric entry
                            // throws FormatException, and an empty cell stores null.
                            tableConfiguration.includedReports = !string.IsNullOrEmpty(includedReports)
                                ? includedReports.Split(',').Select(x => int.Parse(x.Trim())).ToList()
                                : null;

                            string excludedReports = tableConf.excludedReports;
                            tableConfiguration.excludedReports = !string.IsNullOrEmpty(excludedReports)
                                ? excludedReports.Split(',').Select(x => int.Parse(x.Trim())).ToList()
                                : null;

                            // The first row for a fullname updates the existing record. A later
                            // row for the same fullname reuses that same object, gives it the next
                            // id from a counter shared by all fullnames, and inserts it as a new
                            // record. For example, if X appears three times, the first row updates
                            // X, then rows with ids 1 and 2 are inserted.
                            if (newTableConfigurations.ContainsKey(tableConf.fullname))
                            {
                                tableConfiguration.id = tableConfId++;
                                newTableConfigurations[tableConf.fullname] = tableConfiguration;
                                DBService.Insert(tableConfiguration);
                            }
                            else
                            {
                                newTableConfigurations.Add(tableConf.fullname, tableConfiguration);
                                DBService.Update(tableConfiguration, true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // Returns the same text whether or not the rewrite finished.
            return "Process completed";
        }
    }
}
