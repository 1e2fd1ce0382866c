/*
 * Carries per-run analytics state, such as tenant, entity model, audit source and trend key, along
 * the current asynchronous flow. Code deeper in the call chain can then read it without having it
 * passed along. SetTaskContext or setTaskContext store a context through the private AsyncLocal
 * wrapper, GetCurrent reads it back, and Dispose replaces it with an empty context. GetCurrent
 * never returns null: when nothing is stored or reading fails, it hands back a new blank context
 * that is not stored.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate.Util;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class DataAnalyticsContext : IDisposable
    {
        public DateTime startTime;
        public string runStatus;
        public object UniqueId;
        public int tenantId;
        public string entityPersistentModel;
        public bool syncLevelTrend = false;
        public string trendEntityKey;
        public AuditDataModule module;
        public Dictionary<string, object> trendEntityKeyProperties = new Dictionary<string, Object>();
        public AuditDataSource auditDataSource;

        public DateTime endTime;
        public bool resync = false;

        [System.Diagnostics.DebuggerDisplay("DataAnalyticsContext = {Context}")]
        private class DataAnalyticsContextTS
        {
            public DataAnalyticsContext Context
            {
                get { return _dataAnalyticsContextTS.Value?.Context; }
                // Stores a new holder rather than changing the existing one, so asynchronous flows
                // that already captured the earlier holder keep seeing their own context. Setting
                // null leaves no holder at all.
                set
                {
                    var copy = _dataAnalyticsContextTS.Value;
                    if (copy != null)
                        _dataAnalyticsContextTS.Value = null;
                    if (value != null)
                        _dataAnalyticsContextTS.Value = new DataAnalyticsContextHolder() { Context = value };
                }
            }

            private sealed class DataAnalyticsContextHolder
            {
                public DataAnalyticsContext Context;
            }


            private static readonly System.Threading.AsyncLocal<DataAnalyticsContextHolder> _dataAnalyticsContextTS =
                new System.Threading.AsyncLocal<DataAnalyticsContextHolder>(); // Access it via the .Value property

            public static DataAnalyticsContext LogicalGetData()
            {
                return _dataAnalyticsContextTS.Value?.Context;
            }

            public static void LogicalSetData(DataAnalyticsContext context)
            {
                new DataAnalyticsContextTS().Context = context;
            }
        }

        /// <summary>
        /// A null argument is replaced by a blank context. The trend key is built only when it is
        /// empty and key properties are present. Each property value is turned to text in the
        /// dictionary's enumeration order and joined with the U+0007 control character. For
        /// sync-level trends, a hyphen and the audit data source are then appended: values 7 and x
        /// give 7, U+0007, x, and with source S that text is followed by -S.
        /// </summary>
        public static DataAnalyticsContext SetTaskContext(DataAnalyticsContext dataAnalyticsContext)
        {
            dataAnalyticsContext = dataAnalyticsContext != null ? dataAnalyticsContext: new DataAnalyticsContext();

            try
            {
                if (dataAnalyticsContext.trendEntityKey.IsNullOrEmpty())
                {
                    if (dataAnalyticsContext.trendEntityKeyProperties != null && dataAnalyticsContext.trendEntityKeyProperties.Count > 0)
                    {
                        var separator = '\u0007';

                        List <string> primaryValues = new List<string>();
                        // A null property value contributes an empty string to the key.
                        dataAnalyticsContext.trendEntityKeyProperties.Values.ForEach(value => primaryValues.Add(value?.ToString() ?? string.Empty));
                        dataAnalyticsContext.trendEntityKey = primaryValues.Join(separator.ToString());
                        if (dataAnalyticsContext.syncLevelTrend)
                        {
                            dataAnalyticsContext.trendEntityKey = $"{dataAnalyticsContext.trendEntityKey}-{dataAnalyticsContext.auditDataSource}";
                        }
                    }
                }

                // Stored only after the key is complete, so readers of the current context see the
                // final key.
                DataAnalyticsContextTS.LogicalSetData(dataAnalyticsContext);

                return dataAnalyticsContext;
            }
            catch(Exception exception)
            {
                Log.Error("ERROR  while setting DataAnalyticsContext" + exception.ToJsonString());
            }

            // Reached only after an exception. This blank context is returned but not stored as
            // current.
            return new DataAnalyticsContext();
        }
        
        public static DataAnalyticsContext setTaskContext(object uniqueId, int tenantId)
        {
            return new DataAnalyticsContext(uniqueId, tenantId);
        }
        
        /// <summary>
        /// Registers itself as the current context as soon as it is built, which is how
        /// setTaskContext makes the new instance current.
        /// </summary>
        private DataAnalyticsContext(object uniqueId, int tenantId)
        {
            UniqueId = uniqueId;
            this.tenantId = tenantId;
            DataAnalyticsContextTS.LogicalSetData(this);
        }

        public DataAnalyticsContext()
        {
        }

        public static DataAnalyticsContext GetCurrent()
        {
            try
            {
                var dataAnalyticsContext = DataAnalyticsContextTS.LogicalGetData();
                if (dataAnalyticsContext != null)
                    return dataAnalyticsContext;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }

            return new DataAnalyticsContext();
        }

        /// <summary>
        /// Leaves an empty context, not null, as current. GetCurrent after disposal returns that
        /// same blank instance until another context is set.
        /// </summary>
        public void Dispose()
        {
            DataAnalyticsContextTS.LogicalSetData(new DataAnalyticsContext());
        }
    }
}
