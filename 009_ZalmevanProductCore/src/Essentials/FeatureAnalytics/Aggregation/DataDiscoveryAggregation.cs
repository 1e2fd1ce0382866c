/*
 * Compacts the DataDiscovery tracking table once a day. Rows added before a cutoff are aggregated,
 * then the raw rows before the same cutoff are deleted. Initialize starts a timer whose Elapsed
 * handler calls AggregateTrackerDataDiscovery, which runs the aggregation and then
 * DeleteAggregatedData.
 */
using Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Timers;

namespace Zalmevan.ProductCore.Essentials.FeatureAnalytics.Aggregation
{
    public class DataDiscoveryAggregation
    {
        public static void Initialize()
        {
            try
            {
                int intervalInDays = 1;

                Log.Info($"DataDiscovery aggregation initialized. Interval:{intervalInDays} day");
                System.Timers.Timer timer = new System.Timers.Timer();
                // One day is 86,400,000 ms. A System.Timers.Timer first fires one interval after
                // it starts and repeats while AutoReset keeps its default, so the first run comes
                // a day after Initialize, not at startup.
                timer.Interval = intervalInDays * 24 * 60 * 60 * 1000; // In milliseconds
                timer.Enabled = true;
                timer.Elapsed += CallAggregateTrackerDataDiscovery;
                timer.Start();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        private static void CallAggregateTrackerDataDiscovery(object sender, ElapsedEventArgs e)
        {
            AggregateTrackerDataDiscovery();
        }
        public static void AggregateTrackerDataDiscovery()
        {
            try
            {
                Log.Info("Datadiscovery aggregation started...");
                // Taken once and used both for the aggregation filter and for the delete, so rows
                // added while the job runs are neither aggregated nor deleted.
                DateTime maxAggregateDate = DateTime.UtcNow;
                ICriterion addedDateTimeConsideredForAggregation = Restrictions.Lt("AddedDateTime", maxAggregateDate);
                Dictionary<Type, List<ICriterion>> typeCriterionDictionary = new Dictionary<Type, List<ICriterion>>();
                List<ICriterion> typeCriteriaList = new List<ICriterion>();
                typeCriteriaList.Add(addedDateTimeConsideredForAggregation);
                typeCriterionDictionary.Add(typeof(DataDiscovery), typeCriteriaList);

                ProjectionDecorationMapping<DataDiscovery> aggregationMapping = new ProjectionDecorationMapping<DataDiscovery>();
                // The callback sets InstallationId to "-" and AddedDateTime to the minimum SQL
                // date; the delete step keeps rows because of that "-" value.
                aggregationMapping.AggregationOnly(typeCriterionDictionary, x => { x.InstallationId = "-"; x.AddedDateTime = SqlDateTime.MinValue.Value; });


                int aggregatedDataCount = DeleteAggregatedData(maxAggregateDate);

                Log.Info($"DataDiscovery aggreation completed, AggregatedDataCount:{aggregatedDataCount} ,Aggregate upto: {maxAggregateDate}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        
        private static int DeleteAggregatedData(DateTime deleteDataUpto)
        {

            try
            {
                Log.Info("Deleting aggregated data...");
                // Keeps rows whose InstallationId is "-" and deletes the others older than the
                // cutoff. Column names come from the property names, and the cutoff is formatted
                // with the invariant culture as a zone-less ISO timestamp.
                string q1 = $"{"InstallationId".CamelCaseToUnderscroreCase()} <> '-' and {"AddedDateTime".CamelCaseToUnderscroreCase()} < '{deleteDataUpto.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}'";
                int deletedCount = DBService.DeleteTableData(typeof(DataDiscovery), q1);
                return deletedCount;
            }
            catch (Exception e)
            {
                Log.Error("Error occur while deleting the datadiscovery aggregated data.");
                Log.Exception(e);
                // A failed delete is logged and reported as 0, so the caller's completion log
                // still runs.
                return 0;
            }
        }
     }
 }
