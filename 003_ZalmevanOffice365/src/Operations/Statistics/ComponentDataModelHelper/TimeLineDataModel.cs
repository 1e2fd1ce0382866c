/*
 * Builds time-line statistics keyed by date through reflection. TimeLineDataModel is one scoped
 * record whose stats map nests other records by type name, and its static Compute runs each
 * delegate in ComputeFunctions in list order. TimeLineDataModelStaticOperation indexes, in its
 * static constructor, the classes InterfaceUtil returns for TimeLineDataModel by simple type name.
 * Its Compute and GetLiveData look up a method of that name on the chosen type and invoke it
 * statically with the stored scope, profile and time window. Update then merges each record into a
 * per-date container.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Constants;
using Zalmevan.Office365.Mgmt;
using Zalmevan.Office365.Operations.Statistics.AzureAD;
using Zalmevan.Office365.Mgmt.ManagementEnums;
using System.Linq.Expressions;
using System.Reflection;

namespace Zalmevan.Office365.Operations.Statistics.ComponentDataModelHelper
{
    public class TimeLineDataModel
    {
        public virtual int scopeType { get; set; }
        public virtual int scopeId { get; set; }
        public virtual string scopeName { get; set; }
        public virtual long profileId { get; set; }
        public virtual DateTime date { get; set; }
        public virtual Dictionary<string, TimeLineDataModel> stats { get; set; }
        public virtual ParentLevel level { get; set; }

        public TimeLineDataModel(int scopeType, int scopeId, long profileId)
        {
            // Every constructor creates stats, so it is never null right after construction.
            stats = new Dictionary<string, TimeLineDataModel>();
            this.scopeType = scopeType;
            this.scopeId = scopeId;
            this.profileId = profileId;
        }

        /// <summary>
        /// Chains to the three-argument constructor, so stats is created before date and level are
        /// set.
        /// </summary>
        public TimeLineDataModel(int scopeType, int scopeId, long profileId, DateTime date, ParentLevel level) : this(scopeType, scopeId, profileId)
        {
            this.date = date;
            this.level = level;
        }

        public TimeLineDataModel()
        {
            stats = new Dictionary<string, TimeLineDataModel>();
        }

        public static void Compute(int scopeType, int scopeId, long profileId)
        {
            foreach (Action<int, int, long> computeFunction in ComputeFunctions)
            {
                computeFunction(scopeType, scopeId, profileId);
            }
        }

        /// <summary>
        /// Starts with one delegate that does nothing; delegates added to this shared static list
        /// run on every later Compute call.
        /// </summary>
        public static List<Action<int, int, long>> ComputeFunctions = new List<Action<int, int, long>>
        {
            (scopeType, scopeId, profileId) =>
            {
            }
        };
    }


    public class TimeLineDataModelStaticOperation
    {
        private int scopeType;
        private int scopeId;
        private long profileId;
        private DateTime startTime;
        private DateTime endTime;

        /// <summary>
        /// Filled once by the static constructor and keyed by Type.Name, so two classes with the
        /// same simple name in different namespaces collide, and the indexer keeps the last one.
        /// </summary>
        public static Dictionary<string, Type> statTypes;

        /// <summary>
        /// Passed to the reflected methods through this instance, so it can carry results back from
        /// them.
        /// </summary>
        public object CustomResponseBag = null;

        public Dictionary<DateTime, TimeLineDataModel> stat = new Dictionary<DateTime, TimeLineDataModel>();

        private TimeLineDataModelStaticOperation(int scopeType, int scopeId, long profileId, DateTime startTime, DateTime endTime)
        {
            this.scopeId = scopeId;
            this.profileId = profileId;
            this.scopeType = scopeType;
            this.startTime = startTime;
            this.endTime = endTime;
        }

        static TimeLineDataModelStaticOperation()
        {
            statTypes = new Dictionary<string, Type>();
            Initialize();
        }

        static void Initialize()
        {
            var classes =
                InterfaceUtil.GetImplementedClasses(typeof(TimeLineDataModel), null, null);

            foreach (var type in classes)
            {
                statTypes[type.Name] = type;
            }
        }

        public static TimeLineDataModelStaticOperation GetTimeLineOperationObject(int scopeType, int scopeId, long profileId, DateTime startTime, DateTime endTime)
        {
            return new TimeLineDataModelStaticOperation(scopeType, scopeId, profileId, startTime, endTime);
        }

        public void Compute(string typeNameString, object additionalParams)
        {
            Type type = null;
            // An unknown name leaves type null, and the null-conditional check then returns
            // without doing anything.
            statTypes.TryGetValue(typeNameString, out type);

            if (type?.GetMethod("Compute") == null) return;

            // The invoke uses a null target, so Compute must be static, and its parameters must
            // accept these eight arguments in this order. If Compute is overloaded, GetMethod by
            // name alone throws AmbiguousMatchException.
            type.GetMethod("Compute")?.Invoke(null, new object[] { scopeType, scopeId, profileId, startTime, endTime, PeriodType.Raw, this, additionalParams });
        }

        internal Dictionary<DateTime, TimeLineDataModel> GetLiveData(string typeNameString)
        {
            Type type = null;
            statTypes.TryGetValue(typeNameString, out type);

            // A missing type or a missing GetLiveData method falls through to the final return of
            // null.
            if (type?.GetMethod("GetLiveData") == null)
            {
              
            }
            else
                return (Dictionary<DateTime, TimeLineDataModel>)type.GetMethod("GetLiveData")
                    ?.Invoke(null, new object[] { scopeType, scopeId, profileId, PeriodType.Raw });

            return null;
        }

        public bool Update(TimeLineDataModel data)
        {
            // The first record for a date creates a Date-level container holding it and returns
            // false. Later records for that date add or replace their entry and return true.
            if (stat.NotContainsKey(data.date))
            {
                stat[data.date] = new TimeLineDataModel(scopeType, scopeId, profileId, data.date, ParentLevel.Date);

                stat[data.date].stats.Add(data.GetType().Name, data);

                return false;
            }

            var typeName = data.GetType().Name;

            // Each runtime type keeps one slot per date. For example, a second update with the
            // same type for the same date replaces the first record.
            if (stat[data.date].stats.NotContainsKey(typeName))
                stat[data.date].stats.Add(typeName, data);
            else
                stat[data.date].stats[typeName] = data;

            return true;
        }
    }
}
