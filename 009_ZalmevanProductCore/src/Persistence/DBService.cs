/*
 * Wraps NHibernate sessions and direct PostgreSQL SQL into static helpers that write entities
 * singly or in bulk, read them page by page, and manage tables, views, materialized views and
 * indexes. Write helpers open their own session and transaction and call PostSuccessfulDbOperation
 * after a successful commit to clear the shared isOnError flag. Failures go through
 * VerifyException, which classifies PostgreSQL errors and decides whether to log in detail, and
 * most write helpers pass the written objects to ComputeForCommonService in a finally block. Read
 * helpers take sessions from GetSession, which registers a cancellable wrapper when a query
 * context id is active, and FetchDatabaseItems chooses between primary-key keyset paging, a server
 * cursor and offset paging. View maintenance drops dependent views children first, runs a change,
 * then rebuilds them parents first, while materialized view refreshes are queued through the
 * shared _pendingRefresh and _refreshCts maps.
 */
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.JoinedSubClassMapping;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.DataBase.Pgsql.Debugger;
using Zalmevan.ProductCore.Persistence.Extensions;
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Persistence.Utils;
using Zalmevan.Common.CustomDataStructures;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Cursor.Impl;
using Zalmevan.ProductCore.Cursor.Interface;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.CommonSettings;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine;
using Npgsql;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect;
using NHibernate.Engine;
using NHibernate.Event;
using NHibernate.Event.Default;
using NHibernate.Impl;
using NHibernate.Loader.Criteria;
using NHibernate.Mapping;
using NHibernate.Persister.Entity;
using NHibernate.SqlCommand;
using NHibernate.Transaction;
using NHibernate.Tuple;
using NHibernate.Type;
using NHibernate.Util;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Zalmevan.Common.Utils;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace Zalmevan.ProductCore.Persistence
{
#pragma warning disable CS0168 // Variable is declared but never used
    /// <summary>
    /// Every member is static apart from getConnection, so each field below is process-wide state
    /// shared by all threads and callers.
    /// </summary>
    public class DBService
    {
        /// <summary>
        /// Set to true by VerifyException when it receives a SocketException and reset to false by
        /// PostSuccessfulDbOperation after a successful write, so it reflects the last classified
        /// outcome across the whole process rather than per caller.
        /// </summary>
        public static bool isOnError = false;
        private static int count = 0;
        /// <summary>
        /// Cached MethodInfo objects let the ForType wrappers call the generic methods with a
        /// runtime Type through MakeGenericMethod. GetMethod looks them up by name alone, so adding
        /// a second public static overload with the same name would make it throw
        /// AmbiguousMatchException when the type initializes.
        /// </summary>
        static readonly MethodInfo FetchDatabaseItemsMethodInfo = typeof(DBService).GetMethod(nameof(FetchDatabaseItems), BindingFlags.Static | BindingFlags.Public);
        static readonly MethodInfo FetchDatabaseItemsBySqlQueryMethodInfo = typeof(DBService).GetMethod(nameof(FetchDatabaseItemsBySqlQuery), BindingFlags.Static | BindingFlags.Public);
        static readonly MethodInfo DeleteDatabaseItemsByCriteriaMethodInfo = typeof(DBService).GetMethod(nameof(DeleteDatabaseItemsByCriteria), BindingFlags.Static | BindingFlags.Public);
        /// <summary>
        /// PostgreSQL's default limit on identifier length; GetGeneratedIndexName keeps generated
        /// names within it and GetIndexState truncates its lookup name to it.
        /// </summary>
        private const int MaxPostgresIdentifierLength = 63;
        /// <summary>
        /// Maps a mapped table name to whether the database reports it as a view or materialized
        /// view; filled lazily by checkIsView and not cleared here, so a relation that changes kind
        /// keeps its first answer for the life of the process.
        /// </summary>
        private static ConcurrentDictionary<string, bool> isViewClass = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Hands written entities to CommonService: a generic collection whose element type
        /// implements ICommonTable goes to the bulk computation on a deep copy, a single
        /// ICommonTable object goes to the single computation on a deep copy, and other objects
        /// cause no computation. The JustTry wrapper and the inner catch keep it from throwing,
        /// which matters because the write helpers call it from finally blocks.
        /// </summary>
        public static void ComputeForCommonService(object obj)
        {
            ExceptionUtil.JustTry(() =>
            {
                try
                {
                    // IEnumerable
                    var enumerableObj = obj as IEnumerable;
                    // A null argument passes neither this check nor the single-object check below,
                    // so nothing happens for it.
                    if (enumerableObj != null && obj != null)
                    {
                        // Single() requires exactly one generic argument; for an array, a string
                        // or a two-argument type such as a dictionary it throws, the catch below
                        // logs it, and the single-object check further down is then skipped as
                        // well.
                        Type? eachTypeOfList = obj.GetType().GetGenericArguments().Single();
                        if (typeof(ICommonTable).IsAssignableFrom(eachTypeOfList))
                        {
                            // deep copy, bcz NH second-level cache might mutate the object
                            var objCopy = obj.DeepCopy();
                            // DeepCopy returns object, so the copy is type-checked again before
                            // its elements are cast to ICommonTable.
                            if (objCopy is IEnumerable deepCopiedList)
                                CommonService.ComputeIfItsCommonTableBulk(deepCopiedList.Cast<ICommonTable>());
                        }
                    }


                    // A list does not normally implement ICommonTable itself, so for a given
                    // argument usually only one of the two branches runs.
                    if (obj != null && typeof(ICommonTable).IsAssignableFrom(obj.GetType()))
                    {
                        // deep copy, bcz NH second-level cache might mutate the object
                        var objCopy = obj.DeepCopy();
                        CommonService.ComputeIfItsCommonTable(objCopy);
                    }

                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            });
        }
        /// <summary>
        /// Opens a new session from the shared factory on every call; the caller owns it and must
        /// dispose it. When isForceUncancellable is false, checkCache is true and the current query
        /// context id is a non-empty Guid, the session is wrapped in CustomISessionImpl and stored
        /// in CancelQueryDictionary under that Guid so it can be found by context id; otherwise the
        /// plain session is returned.
        /// </summary>
        public static ISession GetSession(bool isForceUncancellable = false, bool checkCache = true)
        {
            ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession();
            //only allow NHibernate to run queries and avoid put operation in memory cache.
            session.CacheMode = CacheMode.Ignore;


            if (isForceUncancellable is false && checkCache)
            {
                var contextId = DatabaseQueryIdContext.getCurrentContextId();
                // contextId.ToString() must parse as a Guid or Guid.Parse throws FormatException
                // out of GetSession; Guid.Empty is treated the same as having no context.
                if (contextId != null && Guid.Parse(contextId.ToString()) != Guid.Empty)
                {
                    // The unboxing cast succeeds only if the context id is held as a boxed Guid,
                    // not as a string.
                    Guid contextGuid = (Guid)contextId;
                    var cancellableSession = new CustomISessionImpl((SessionImpl)session);
                    CancelQueryDictionary.Put(contextGuid, cancellableSession);
                    return cancellableSession;
                }
            }

            return session;
        }


        /// <summary>
        /// Opens a session over a caller-supplied ADO.NET connection instead of one from
        /// NHibernate's provider; the argument must be a DbConnection or the cast throws
        /// InvalidCastException.
        /// </summary>
        public ISession getConnection(IDbConnection dbConnection)
        {
            return PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession((DbConnection)dbConnection);
        }
        /// <summary>
        /// PrepareRecord fills in the record before the ordinary Insert runs, so the return value
        /// and logging are those of Insert, with duplicate-key detail suppressed when the flag is
        /// set.
        /// </summary>
        public static bool InsertPartitionRecord<T>(T obj, bool dontLogDuplicateKeyExceptionInDetail = false) where T : IPartitionRecord
        {
            PartitionRecordManager.PrepareRecord(obj);
            return Insert(obj, dontLogDuplicateKeyExceptionInDetail);
        }

        /// <summary>
        /// Inserts only (doUpdate false); see BulkInsertOrUpdate for how tryWithSingleObjIfFailed
        /// turns every outcome into true.
        /// </summary>
        public static bool BulkInsert<T>(List<T> obj, bool tryWithSingleObjIfFailed = false)
        {
            return BulkInsertOrUpdate<T>(obj, false, tryWithSingleObjIfFailed);
        }

        // As this method is used so widly in the app, create a method BulkInsertIfUpdateFailsPartitionRecord same as this method instead inheriting IPartitionRecord
        // because inheriting IPartitionRecord will break other methods implementation in the future.
        public static bool BulkInsertIfUpdateFailsPartitionRecord<T>(List<T> obj, bool dontLogDuplicateKeyExceptionInDetail = false) where T : IPartitionRecord
        {
            // All records share one session and one transaction, and SaveOrUpdate lets NHibernate
            // choose insert or update per record from its identifier state. If any record fails,
            // the transaction is disposed uncommitted, which rolls back every record in the list,
            // and the method returns false.
            try
            {
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        foreach (var obj1 in obj)
                        {
                            // PrepareRecord must run before SaveOrUpdate so that whatever it sets
                            // on the record is part of the SQL NHibernate generates for it.
                            PartitionRecordManager.PrepareRecord(obj1);
                            // The basic idea here is that you don't mind about duplicates which could arise while the safeguard method calling this to insert huge amount
                            // of records, well in such case you could tweak a bit in the callers side to make dupliate check, but this method should be open for that
                            // kind of decisions..!
                            session.SaveOrUpdate(obj1);
                        }

                        trans.Commit();
                    }
                }

                // Reached only after a successful commit; clears the process-wide isOnError flag.
                PostSuccessfulDbOperation();
                return true;
            }
            catch (Exception ex)
            {
                // LogDataObject receives the whole list, so it logs the list's type name and, in
                // debug or dev mode, the serialized list.
                LogDataObject(obj);
                // isBulkObj is true so that, on a string-length error, VerifyException inspects
                // each element of the list; detailed logging happens only when VerifyException
                // returns true, which needs debug mode and an error other than a duplicate key.
                if (VerifyException(ex, dontLogDuplicateKeyExceptionInDetail, obj, true))
                    Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", false);
            }
            finally
            {
                // The finally block runs on success and failure alike, so CommonService also sees
                // records whose write was rolled back.
                ComputeForCommonService(obj);
            }
            return false;
        }

        /// <summary>
        /// Writes every record with Update when doUpdate is true and with Save otherwise, never
        /// mixing the two, inside one transaction that commits all records or none.
        /// </summary>
        public static bool BulkInsertOrUpdatePartitionRecord<T>(List<T> obj, bool doUpdate = false, bool dontLogDuplicateKeyExceptionInDetail = false) where T : IPartitionRecord
        {
            try
            {
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        foreach (var obj1 in obj)
                        {
                            PartitionRecordManager.PrepareRecord(obj1);
                            if (doUpdate)
                                session.Update(obj1);
                            else
                                session.Save(obj1);
                        }

                        trans.Commit();
                    }
                }

                PostSuccessfulDbOperation();
                return true;
            }
            catch (Exception ex)
            {
                LogDataObject(obj);
                if (VerifyException(ex, dontLogDuplicateKeyExceptionInDetail, obj, true))
                    Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", false);
            }
            finally
            {
                ComputeForCommonService(obj);
            }
            return false;
        }

        /// <summary>
        /// Runs CheckAndConvertSinglePartitionToSubPartition first, then stamps each record's
        /// PartitionId with TenantId, saves all records in one transaction, and only after the
        /// commit calls PartitionConvertionForScopebasedRecord for the tenant and scope. An empty
        /// list commits nothing, skips the conversion and still returns true.
        /// </summary>
        public static bool BulkInsertOrUpdateScopeBasedPartitionRecord<T>(List<T> obj, int TenantId, object ScopeValue) where T : IPartitionRecord
        {
            try
            {
                PartitionRecordManager.CheckAndConvertSinglePartitionToSubPartition<T>();
                bool ChangeInPartition = false;
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        // Looked up once and case-insensitively, so a property spelled partitionId
                        // or PARTITIONID also matches.
                        PropertyInfo prop = typeof(T).GetProperty("PartitionId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                        foreach (var obj1 in obj)
                        {
                            // A missing or read-only property throws on the first record, before
                            // anything is saved, and the catch turns that into false; SetValue
                            // receives TenantId as a boxed int.
                            if (prop != null && prop.CanWrite)
                                prop.SetValue(obj1, TenantId);
                            else
                                throw new InvalidOperationException("The PartitionId property is missing or not writable.");
                            session.Save(obj1);
                            // Set inside the loop, so it is true exactly when at least one record
                            // was saved.
                            ChangeInPartition = true;
                        }
                        trans.Commit();
                    }
                    // The conversion runs after trans.Commit, so the rows it works on are already
                    // stored; an exception here still makes the method return false although the
                    // records stay committed.
                    if (ChangeInPartition)
                        PartitionRecordManager.PartitionConvertionForScopebasedRecord<T>(TenantId, ScopeValue);
                }
                PostSuccessfulDbOperation();
                return true;
            }
            catch (Exception ex)
            {
                LogDataObject(obj);
                if (VerifyException(ex, false, obj, true))
                    Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", false);
            }
            finally
            {
                ComputeForCommonService(obj);
            }
            return false;
        }

        /// <summary>
        /// Writes the list in independent batches, each in its own session and transaction, so a
        /// failed batch is rolled back and logged while earlier and later batches still commit. It
        /// returns true even when some batches failed; false comes only from exceptions raised
        /// outside the per-batch try.
        /// </summary>
        public static bool BulkForceInsertOrUpdate<T>(List<T> obj, int batchSize = 0)
        {
            try
            {

                // A batchSize of 0 means one batch holding the whole list. Example: 2,500 items
                // with batchSize 1,000 give batches starting at 0, 1,000 and 2,000 holding 1,000,
                // 1,000 and 500 items; an empty list runs no batch at all.
                batchSize = (batchSize == 0 ? obj.Count : batchSize);
                for (int i = 0; i < obj.Count; i += batchSize)
                {
                    using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                    {
                        using (ITransaction trans = session.BeginTransaction())
                        {
                            try
                            {
                                var items = obj.Skip(i).Take(batchSize);
                                foreach (var item in items)
                                {
                                    session.SaveOrUpdate(item);
                                }
                                trans.Commit();
                            }
                            catch (Exception exception)
                            {
                                // Rolling back explicitly and swallowing the exception is what
                                // lets the loop go on with the next batch.
                                trans.Rollback();
                                Log.Exception(exception);
                            }
                        }
                    }
                }
                // Called whether or not individual batches failed, so isOnError is cleared after
                // any run that gets through the loop.
                PostSuccessfulDbOperation();

                return true;
            }
            catch (Exception ex)
            {
                if (VerifyException(ex, false, obj, true))
                {
                    LogDataObject(obj);
                    Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                }
                return false;
            }
            finally
            {
                ComputeForCommonService(obj);
            }
        }

        /// <summary>
        /// Returns true when every item reported success, and also whenever
        /// tryWithSingleObjIfFailed is true, whatever the per-item results. Example: three items
        /// where the bulk transaction fails and the second item's individual insert also fails give
        /// statuses [true, false, true]; the result is false without the flag and true with it.
        /// </summary>
        public static bool BulkInsertOrUpdate<T>(List<T> obj, bool doUpdate = false, bool tryWithSingleObjIfFailed = false)
        {
            try
            {
                List<(object, bool)> bulkIOUresult = BulkInsertOrUpdateWithStatus(obj, doUpdate, tryWithSingleObjIfFailed);

                //> consider tryWithSingleObjIfFailed too for success(true) result
                if (bulkIOUresult.All(entry => entry.Item2) || tryWithSingleObjIfFailed)
                    return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns one (item, success) pair per input item in input order. The first attempt writes
        /// every item in one transaction and marks all true on commit; if that fails and
        /// tryWithSingleObjIfFailed is set, every item is retried alone through Update or Insert so
        /// statuses can differ per item; otherwise every item is reported false.
        /// </summary>
        public static List<(object, bool)> BulkInsertOrUpdateWithStatus<T>(List<T> obj, bool doUpdate = false, bool tryWithSingleObjIfFailed = false)
        {
            try
            {
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        foreach (var obj1 in obj)
                        {
                            if (doUpdate)
                                session.Update(obj1);
                            else
                                session.Save(obj1);
                        }

                        trans.Commit();
                    }
                }

                PostSuccessfulDbOperation();

                return obj.Select(e => (((object)e), true)).ToList();
            }
            catch (Exception ex)
            {
                try
                {
                    // Each individual Update or Insert opens its own session and transaction, so
                    // an item that succeeds here stays committed even if later items fail.
                    if (tryWithSingleObjIfFailed)
                    {
                        var bulkIorUStatus = new List<(object, bool)>();
                        foreach (var obj1 in obj)
                        {
                            // Update is called with logError true so each failing item still goes
                            // through VerifyException; both Update and Insert also run
                            // ComputeForCommonService for the item, in addition to the call for
                            // the whole list in finally.
                            var success = doUpdate ? Update(obj1, logError: true) : Insert(obj1);
                            bulkIorUStatus.Add((obj1, success));
                        }
                        // Clears isOnError even when some individual retries failed.
                        PostSuccessfulDbOperation();
                        return bulkIorUStatus;
                    }

                    if (VerifyException(ex, false, obj, true))
                    {
                        LogDataObject(obj);
                        Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                    }
                }
                catch (Exception)
                {
                    // An exception raised inside the fallback is not itself logged; the original
                    // bulk exception is logged instead and execution falls through to the
                    // all-false result.
                    Log.Exception(ex);
                }
            }
            finally
            {
                ComputeForCommonService(obj);
            }

            // Reached when the bulk attempt failed without fallback or when the fallback itself
            // threw.
            return obj.Select(e => (((object)e), false)).ToList();
        }

        /// <summary>
        /// Uses SaveOrUpdate, so one list may mix new and existing entities. With
        /// tryWithSingleObjIfFailed a failed bulk write is retried item by item through
        /// TryInsertOrUpdate, whose results are ignored, and the method then returns true.
        /// </summary>
        public static bool BulkSaveOrUpdate<T>(List<T> obj, bool tryWithSingleObjIfFailed = false)
        {
            try
            {
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        foreach (var obj1 in obj)
                        {
                            session.SaveOrUpdate(obj1);
                        }

                        trans.Commit();
                    }
                }

                PostSuccessfulDbOperation();
                return true;
            }
            catch (Exception ex)
            {
                if (tryWithSingleObjIfFailed)
                {
                    foreach (var o in obj)
                    {
                        TryInsertOrUpdate(o);
                    }
                    PostSuccessfulDbOperation();
                    return true;
                }

                if (VerifyException(ex, false, obj, true))
                {
                    LogDataObject(obj);
                    Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                }
            }
            finally
            {
                ComputeForCommonService(obj);
            }

            return false;
        }

        /// <summary>
        /// Deletes every item in one transaction. With tryWithSingleObjIfFailed a failure leads to
        /// deleting the items one by one through Delete, ignoring each result and returning true.
        /// Unlike the insert and update helpers it does not call ComputeForCommonService.
        /// </summary>
        public static bool BulkDelete<T>(List<T> obj, bool tryWithSingleObjIfFailed = false)
        {
            try
            {
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        foreach (var obj1 in obj)
                        {
                            session.Delete(obj1);
                        }

                        trans.Commit();
                    }
                }

                PostSuccessfulDbOperation();
                return true;
            }
            catch (Exception ex)
            {
                if (tryWithSingleObjIfFailed)
                {
                    foreach (var obj1 in obj)
                    {
                        Delete(obj1);
                    }
                    PostSuccessfulDbOperation();
                    return true;
                }

                if (VerifyException(ex, false, null, false))
                {
                    LogDataObject(obj);
                    Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                }
            }

            return false;
        }

        /// <summary>
        /// Same SaveOrUpdate path as TryInsertOrUpdate, but duplicate-key messages are suppressed
        /// and PostSuccessfulDbOperation is not called, so a success here leaves isOnError
        /// unchanged.
        /// </summary>
        public static bool ForceInsertOrUpdate(object obj)
        {
            try
            {
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        session.SaveOrUpdate(obj);
                        trans.Commit();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (VerifyException(ex, true, obj))
                {
                    Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", false);
                    LogDataObject(obj);
                }
                return false;
            }
            finally
            {
                ComputeForCommonService(obj);
            }
        }

        /// <summary>
        /// Saves one entity in its own session and transaction and returns false on any failure
        /// instead of throwing; dontLogDuplicateKeyExceptionInDetail only silences the
        /// duplicate-key message inside VerifyException.
        /// </summary>
        public static bool Insert(object obj, bool dontLogDuplicateKeyExceptionInDetail = false)
        {
            try
            {
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        session.Save(obj);
                        trans.Commit();
                    }
                }
                PostSuccessfulDbOperation();
                return true;
            }
            catch (Exception ex)
            {
                // The object is logged only when VerifyException returns true, that is in debug
                // mode for errors other than a duplicate key.
                if (VerifyException(ex, dontLogDuplicateKeyExceptionInDetail, obj))
                {
                    Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", false);
                    LogDataObject(obj);
                }
            }
            finally
            {
                ComputeForCommonService(obj);
            }
            return false;
        }

        /// <summary>
        /// Load receives obj by reference and may replace it, so action, DynamicUpdate, UnLoad and
        /// the finally block all work on the instance Load left in obj. Any exception is logged and
        /// gives false; UnLoad is skipped in that case because it sits inside the try.
        /// </summary>
        public static bool DynamicUpdate<T>(T obj, Action<T> action) where T : class, IDynamicUpdatable
        {
            try
            {
                DynamicUpdateExtension.Load(ref obj);
                action(obj);
                obj.DynamicUpdate();
                obj.UnLoad();
                return true;
            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", false);
            }
            finally
            {
                ComputeForCommonService(obj);
            }
            return false;
        }

        /// <summary>
        /// Saves or updates one entity according to NHibernate's view of its identifier, in its own
        /// session and transaction, and returns false on failure.
        /// </summary>
        public static bool TryInsertOrUpdate(object obj)
        {
            try
            {
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        session.SaveOrUpdate(obj);
                        trans.Commit();
                    }
                }

                PostSuccessfulDbOperation();

                return true;
            }
            catch (Exception ex)
            {
                if (VerifyException(ex, false, obj))
                {
                    LogDataObject(obj);
                    Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                }
            }
            finally
            {
                ComputeForCommonService(obj);
            }

            return false;
        }

        /// <summary>
        /// Chooses insert or update itself through GetEntityState and reports which was attempted:
        /// Transient is saved as an insert, Detached or Persistent is updated, and Deleted is
        /// merged into the session and the merged copy updated. Any exception falls back to
        /// TryInsertOrUpdate, and the method still returns true with the operation chosen before
        /// the failure, whatever the fallback returned.
        /// </summary>
        public static Tuple<bool, DBOperation> TryInsertOrUpdateUsingEntityState(object obj)
        {
            // Stays Insert unless a branch below switches it, so an exception before the switch
            // reports Insert.
            var dbOperation = DBOperation.Insert;
            try
            {
                // GetSession is used here, unlike the other write helpers, so the session can be a
                // cancellable wrapper registered under the current query context.
                using (ISession session = GetSession())
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        var entityState = GetEntityState(obj, session);
                        switch (entityState)
                        {
                            case NHibernate.Event.Default.EntityState.Transient:
                                session.Save(obj);
                                break;
                            case NHibernate.Event.Default.EntityState.Detached:
                            case NHibernate.Event.Default.EntityState.Persistent:
                                dbOperation = DBOperation.Update;
                                session.Update(obj);
                                break;
                            case NHibernate.Event.Default.EntityState.Deleted:
                                dbOperation = DBOperation.Update;
                                // Merge copies the object's state onto a session-managed instance,
                                // and that managed instance is what gets updated.
                                object mergedEntity = session.Merge(obj);
                                session.Update(mergedEntity);
                                break;
                        }
                        trans.Commit();
                    }
                }

                return new(true, dbOperation);
            }
            catch (Exception ex1)
            {
                TryInsertOrUpdate(obj);
            }
            finally
            {
                ComputeForCommonService(obj);
            }

            // Reached only after the catch; the fallback's outcome does not change the returned
            // true.
            return new(true, dbOperation);
        }

        /// <summary>
        /// Dispatches to Update or Insert, which catch their own exceptions, so this catch sees
        /// only what they let through. ComputeForCommonService runs twice for the object: once in
        /// Update's or Insert's finally and once in this finally.
        /// </summary>
        public static bool InsertOrUpdate(object obj, bool toUpdate)
        {
            try
            {
                if (toUpdate)
                    return Update(obj);
                else
                    return Insert(obj);
            }
            catch (Exception ex)
            {
                if (VerifyException(ex, false, obj))
                {
                    LogDataObject(obj);
                    Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                }
                return false;
            }
            finally
            {
                ComputeForCommonService(obj);
            }
        }

        /// <summary>
        /// Tries an update first with error logging off, since updating a row that does not exist
        /// yet is an expected failure here, and only then inserts. Insert's return value is not
        /// passed on, so the caller is not told whether either step succeeded.
        /// </summary>
        public static void InsertIfUpdateFails(object obj)
        {
            if (!Update(obj, false))
            {
                Insert(obj);
            }
        }

        /// <summary>
        /// Returns true only if the commit succeeded. With logError false the exception bypasses
        /// VerifyException completely, so a socket failure does not set isOnError and a
        /// string-length error is not inspected.
        /// </summary>
        public static bool Update(object obj, bool logError = true)
        {
            try
            {
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        session.Update(obj);

                        trans.Commit();
                        var typ = obj.GetType();
                    }
                }
                PostSuccessfulDbOperation();
            }
            catch (Exception ex)
            {
                if (logError)
                {
                    if (VerifyException(ex, false, obj))
                    {
                        LogDataObject(obj);
                        Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                    }
                }
                return false;
            }
            finally
            {
                ComputeForCommonService(obj);
            }

            return true;
        }

        /// <summary>
        /// Builds a raw SQL DELETE by concatenation: dbTableName and whereCriteria are inserted
        /// exactly as given, and a null or empty whereCriteria deletes every row of the table. No
        /// transaction is opened and nothing is caught, so errors reach the caller; the result is
        /// the affected row count.
        /// </summary>
        public static int Delete(string dbTableName, string whereCriteria = null)
        {
            string query = "DELETE FROM " + dbTableName;
            if (!whereCriteria.IsNullOrEmpty())
            {
                query += " WHERE " + whereCriteria + " ";
            }

            using (ISession session = GetSession())
            {
                return session.CreateSQLQuery(query).ExecuteUpdate();
            }
        }

        /// <summary>
        /// Counts rows after applying the report rules and query rule through CustomFilterHelper,
        /// the partition restriction and the delegation rules, using a row-count projection so no
        /// entities are loaded. Any failure returns -1, so callers must tell -1 apart from a real
        /// count of 0.
        /// </summary>
        public static long GetCount(Type type, List<ReportRule> filter, QueryRule queryRuleFilter = null)
        {
            try
            {
                using (var session = GetSession())
                {
                    var criterias = session.CreateCriteria(type);
                    CustomFilterHelper.UpdateCriteria(criterias, filter, type, queryRuleFilter);
                    PartitionRecordManager.UpdatePartitionId(criterias);
                    DelegationRuleManager.UpdateDelegationRules(criterias);
                    criterias.SetProjection(Projections.RowCountInt64());
                    // A row-count projection yields exactly one row, so index 0 is present
                    // whenever the query succeeds.
                    return criterias.List<long>()[0];
                }
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e, "");
                return -1;
            }
        }

        /// <summary>
        /// Counts with a single criterion only; unlike the other overload it adds no partition or
        /// delegation restriction, so the two overloads can give different counts for the same
        /// data. Returns -1 on failure.
        /// </summary>
        public static long GetCount(Type type, ICriterion crtieria)
        {
            try
            {
                using (var session = GetSession())
                {
                    var criterias = session.CreateCriteria(type);
                    criterias.Add(crtieria);
                    criterias.SetProjection(Projections.RowCountInt64());
                    return criterias.List<long>()[0];
                }
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e, "");
                return -1;
            }
        }

        /// <summary>
        /// Returns a two-element list [max, min] for the given mapped property, so index 0 is the
        /// maximum and index 1 the minimum; a null aggregate, as on an empty table, becomes 0.
        /// Example: values 5 through 42 give [42, 5] and an empty table gives [0, 0]. Returns null
        /// on failure or when the result row has no columns.
        /// </summary>
        public static List<object> GetMaxMinValue(Type type, String columnName)
        {
            try
            {
                using (var session = GetSession())
                {
                    List<object> set = new List<object>() { 0, 0 };
                    var criterias = session.CreateCriteria(type);
                    var projList = Projections.ProjectionList();
                    projList.Add(Projections.Max(columnName));
                    projList.Add(Projections.Min(columnName));
                    criterias.SetProjection(projList);
                    // An aggregate query with two projections returns a single row holding both
                    // values as an object array.
                    var queryResult = criterias.List<object[]>();
                    Zalmevan.Common.Utils.Log.Info("queryResult: " + queryResult.ToJsonString());
                    if (queryResult[0].Length != 0)
                    {
                        set[0] = queryResult[0][0] == null ? 0 : queryResult[0][0];
                        set[1] = queryResult[0][1] == null ? 0 : queryResult[0][1];
                        Zalmevan.Common.Utils.Log.Info($"Min {set[1]} and Max {set[0]} is initialized for {columnName} in {type.FullName}");
                        return set;
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                Log.Error("Min and Max value for alert id is not returning default value 0. If this is not the first time product start up then consider this as issue. Since it will overwrite the previous alert.");
                Zalmevan.Common.Utils.Log.Exception(e, "");
                return null;
            }
        }


        /// <summary>
        /// Reports whether the entity's mapped table is a view, caching the answer per table name
        /// in isViewClass. On Azure SQL it looks the lowercased name up in
        /// information_schema.views; otherwise it checks pg_class for relkind 'v' (view) or 'm'
        /// (materialized view). There is no catch, so an unmapped type or a failing query throws to
        /// the caller.
        /// </summary>
        public static bool checkIsView(Type type)
        {
            var metadata = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(type) as AbstractEntityPersister;
            var tableName = metadata.TableName;
            if (isViewClass.ContainsKey(tableName))
            {
                return isViewClass[tableName];
            }
            using (var session = GetSession())
            {
                string sqlString = DbConfig.currentDbType == Zalmevan.ProductCore.DataBase.DbType.azureSql
                    ? "select table_name from information_schema.views  where lower(table_name) = :tableName"
                    : "SELECT c.relname AS table_name FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind IN ('v', 'm') and c.relname =  :tableName";
                // Both queries compare against the lowercased table name; the indexer stores the
                // answer so later calls for the same table skip the query.
                return isViewClass[tableName] = (session.CreateSQLQuery(sqlString).SetParameter("tableName", tableName.ToLower()).List()).Count > 0;
            }
        }

        /// <summary>
        /// To quickly recover from db integrity error scenario
        /// </summary>
        public static void DropAllViews()
        {
            // Collects the names of all regular views in the public schema first and closes that
            // session before dropping, because CascadeDropView opens its own session per view.
            // CASCADE can remove views further down the list, and the IF EXISTS in CascadeDropView
            // turns those later drops into no-ops. Materialized views are not listed in
            // information_schema.views, so they are dropped only when they depend on a dropped
            // view.
            List<string> dependentViews;
            using (ISession session = GetSession())
            {
                string sqlString = "select table_name from information_schema.views  where table_schema = 'public'";
                dependentViews = session.CreateSQLQuery(sqlString).List<string>().ToList();
            }
            foreach (string view in dependentViews)
                CascadeDropView(view);
        }

        /// <summary>
        /// To quickly recover from db integrity error scenario
        /// </summary>
        public static long GetViewsCount()
        {
            // Counts regular views in the public schema; the cast to long matches the bigint
            // PostgreSQL returns for count(*).
            long count;
            using (ISession session = GetSession())
            {
                string sqlString = "select count(*) from information_schema.views  where table_schema = 'public'";
                count = (long)session.CreateSQLQuery(sqlString).UniqueResult();
            }
            return count;
        }

        /// <summary>
        /// This method has been improved to take identifier key as multiple identifier for singularite persistent entity and multiple identifier 
        /// for combined identifier entity
        /// </summary>
        static void addIdPropertiesToWhereCondition<T>(ICriteria criteria, T value)
        {
            // Adds the keyset condition for the next page: it reads the identifier property or
            // properties of the given row and passes their names and values to
            // TupleGreaterThanCriterion. For a single identifier the metamodel gives its name; for
            // a composite one that name is null and the component's property names and types are
            // used. Example: a composite identifier (tenantId, seq) and a last row holding (3, 17)
            // give names [tenantId, seq] and values [3, 17].
            AbstractEntityPersister metadata = (AbstractEntityPersister)PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(typeof(T));
            List<string> idProperities = new List<string>();
            List<Type> idTypes = new List<Type>();
            IdentifierProperty idMetadata = metadata.EntityMetamodel.IdentifierProperty;
            if (idMetadata.Name != null)
            {
                //single Identifier model
                idProperities.Add(idMetadata.Name);
                idTypes.Add(metadata.IdentifierType.ReturnedClass);
            }
            else
            {
                //composite Identifier model
                ComponentType idCompositeMetaData = (ComponentType)idMetadata.Type;
                idProperities.AddRange(idCompositeMetaData.PropertyNames);
                idTypes.AddRange(idCompositeMetaData.Subtypes.Select(x => x.ReturnedClass));
            }

            object[] idArray = new object[idProperities.Count];
            for (int i = 0; i < idProperities.Count; i++)
            {
                // The lookup ignores case, accepts public or non-public properties and also
                // requires the property type to equal the mapped identifier type; if none matches,
                // GetProperty returns null and GetValue throws.
                idArray[i] = typeof(T)
                    .GetProperty(idProperities[i], BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, idTypes[i], Type.EmptyTypes, null)
                    .GetValue(value, null);
            }

            criteria.Add(new TupleGreaterThanCriterion(idProperities.ToArray(), idArray));
        }

        /// <summary>
        /// Appends an ascending order on every identifier property in mapping order; placed after
        /// any caller orders, it works as a tie-breaker so rows with equal sort values keep a fixed
        /// order from page to page.
        /// </summary>
        public static void addPrimaryKeyInSortAddOrder<T>(ICriteria criteira)
        {
            Type currentType = typeof(T);
            string[] idColumns = PersistentManager.NHibernatePersistentManager.GetIdProperties(currentType);

            foreach (string column in idColumns)
            {
                criteira.AddOrder(new Order(column, true));
            }
        }
        /// <summary>
        /// This alogorith has been given a serious rework to avoid all kind of errors that arises using @Zalmevan.ProductCore.Persistence.DBService.FetchDataBaseItems which includes
        /// but not limited to (throwing session close exception etc)
        /// </summary>
        public static IEnumerable<object> FetchDatabaseItemsForType(Type type, ICriterion criteria = null, List<Order> sortOption = null, int pageSize = 1000, int top = 0)
        {
            try
            {
                // Invoke wraps exceptions from FetchDatabaseItems in TargetInvocationException,
                // which is caught and turned into an empty sequence. The results are produced
                // lazily, so errors raised while the caller enumerates are not caught here, and if
                // FetchDatabaseItems returns null this returns null rather than an empty sequence.
                // The cast works because IEnumerable<T> is covariant for the class type T.
                var method = FetchDatabaseItemsMethodInfo.MakeGenericMethod(type);
                object[] param = { criteria, sortOption, pageSize, top };
                return (IEnumerable<object>)method.Invoke(null, param);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return Enumerable.Empty<object>();
            }
        }

        /// <summary>
        /// Keyset paging on the primary key: every page opens and closes its own session, orders by
        /// the identifier columns, adds the condition on the previous page's last key from the
        /// second page on, and stops when a page comes back shorter than pageSize. Rows are yielded
        /// only after the page's session is closed, so a slow consumer holds no connection.
        /// Example: 2,500 rows with pageSize 1,000 run three queries returning 1,000, 1,000 and 500
        /// rows; exactly 2,000 rows need a third query that returns 0.
        /// </summary>
        public static IEnumerable<T> FetchDataBaseItemsPrimaryKeyAsOffset<T>(ICriterion criterion = null, int pageSize = 1000) where T : class
        {
            Type persistantModelType = typeof(T);
            var idColumnNames = PersistentManager.NHibernatePersistentManager.GetIdProperties(persistantModelType);
            int offset = 0;

            T lastResult = default(T);
            int currentFetchCount = default;

            do
            {
                IList<T> results;
                using (var session = GetSession())
                {
                    var criteria = session.CreateCriteria<T>();
                    if (criterion != null) criteria.Add(criterion);
                    addPrimaryKeyInSortAddOrder<T>(criteria);
                    // Delegation rules are applied to every page query, so all pages see the same
                    // restriction.
                    DelegationRuleManager.UpdateDelegationRules(criteria);
                    if (currentFetchCount != 0 && lastResult == null)
                    {
                        Log.Error("lastResult can't be null for successive run");
                    }
                    // From the second page on, lastResult holds the last row of the previous full
                    // page.
                    if (currentFetchCount != 0 && lastResult != null)
                    {
                        addIdPropertiesToWhereCondition(criteria, lastResult);
                    }
                    // No caller ordering is possible here; order comes only from the primary key
                    // added above, which is what lets the keyset condition continue where the
                    // previous page ended.
                    results = criteria.SetMaxResults(pageSize).List<T>();
                    currentFetchCount = results.Count();
                    if (results.Count > 0)
                        lastResult = results[results.Count - 1];
                    offset += pageSize;
                }

                foreach (var result in results)
                {
                    yield return result;
                }
            } while (currentFetchCount == pageSize && lastResult != null);
        }
        #region previous generic implementation
        /// <summary>
        /// Keeps one session and one CriteriaCursor open for the whole enumeration and pulls pages
        /// of pageSize with FetchForward until a page comes back short. Because both sit in using
        /// blocks inside the iterator, they are closed when the enumeration finishes or when the
        /// caller disposes the enumerator early, for example by breaking out of a foreach. Caller
        /// orders come first and the primary key is appended as a tie-breaker.
        /// </summary>
        private static IEnumerable<T> FetchDataBaseItemUsingCursor<T>(ICriterion criterion = null, List<Order> sortOption = null, int pageSize = 1000, bool isUsePagedCursorFetching = true) where T : class
        {
            using (var session = GetSession())
            {
                var criteria = session.CreateCriteria<T>();
                if (criterion != null) criteria.Add(criterion);
                if (sortOption != null) sortOption.ForEach(x => criteria.AddOrder(x));

                // add primary keys by default in the end to guarantee there is no order by column dupliactes for methods that don't include sortOption
                addPrimaryKeyInSortAddOrder<T>(criteria);

                DelegationRuleManager.UpdateDelegationRules(criteria);


                using (var cursor = new CriteriaCursor(pageSize, criteria, session, 0, 0, false, isUsePagedCursorFetching))
                {
                    if (!cursor.IsClosed)
                    {
                        IList<T> data;
                        do
                        {
                            data = cursor.FetchForward<T>();
                            foreach (T item in data)
                            {
                                yield return item;
                            }

                        } while (data.Count == pageSize);
                    }
                }
            }

        }
        #endregion


        #region original implementation
        //only used as option for FetchDatabasItems method, originial implementation
        public static IEnumerable<T> FetchDatabaseItemsWithoutUsingCursor<T>(ICriterion criteria = null, List<Order> sortOption = null, int pageSize = 1000) where T : class
        {
            // Offset paging: each page opens a new session and asks for rows starting at pageIndex
            // * pageSize, so with pageSize 1,000 the third page starts at row 2,000. The loop
            // stops on the first page shorter than pageSize.
            int pageIndex = 0;
            IList<T> data;
            do
            {
                using (var session = GetSession())
                {
                    var query = session.CreateCriteria<T>();
                    if (criteria != null)
                        query = query.Add(criteria);
                    if (sortOption != null)
                    {
                        foreach (var order in sortOption){
                            query = query.AddOrder(order);
                        }
                    }

                    // The primary-key tie-breaker is added only on PostgreSQL, so on other
                    // databases the order across pages rests on the caller's orders alone.
                    if (DbConfig.currentDbType == Zalmevan.ProductCore.DataBase.DbType.pgSql) addPrimaryKeyInSortAddOrder<T>(query);
                    DelegationRuleManager.UpdateDelegationRules(query);
                    data = query.SetFirstResult(pageIndex * pageSize).SetMaxResults(pageSize).List<T>();
                }

                foreach (T item in data)
                {
                    yield return item;
                }

                pageIndex++;

            } while (data.Count == pageSize);
        }



        /// <summary>
        /// Keyset paging on caller-chosen columns: rows are ordered ascending by every name in
        /// orderBy, each page runs in its own session, and from the second page on the previous
        /// page's last values for those columns are passed with the names to
        /// TupleGreaterThanCriterion. The loop ends on the first page shorter than pageSize.
        /// </summary>
        public static IEnumerable<T> FetchDataBastItemsUsingUniqueColumnsAsOffset<T>(List<string> orderBy, ICriterion criterion = null,
            int pageSize = 1000, bool setTimeoutZero = false) where T : class
        {
            Type persistantModelType = typeof(T);
            int offset = 0;

            T lastResult = default(T);
            int currentFetchCount = default;
            do
            {
                IList<T> results;
                using (var session = GetSession())
                {
                    var criteria = session.CreateCriteria<T>();
                    if (criterion != null) criteria.Add(criterion);
                    // When requested, 0 is passed to SetTimeout for every page query, not just the
                    // first.
                    if (setTimeoutZero) criteria.SetTimeout(0);
                    addColumnInSortOrder<T>(criteria, orderBy);
                    DelegationRuleManager.UpdateDelegationRules(criteria);
                    // currentFetchCount is non-zero only after a full page, so lastResult has been
                    // set whenever this branch runs.
                    if (currentFetchCount != 0)
                    {
                        addUniqueColumnsValuesInWhereCondition<T>(criteria, lastResult, orderBy);
                    }
                    results = criteria.SetMaxResults(pageSize).List<T>();
                    currentFetchCount = results.Count();
                    if (results.Count > 0)
                        lastResult = results[results.Count - 1];
                    offset += pageSize;
                }

                foreach (var result in results)
                {
                    yield return result;
                }

            } while (currentFetchCount == pageSize);
        }
        /// <summary>
        /// Adds an ascending order for each name in list order; the names are property names
        /// understood by the criteria, not raw column names.
        /// </summary>
        public static void addColumnInSortOrder<T>(ICriteria criteira, List<string> idColumns)
        {
            Type currentType = typeof(T);
            foreach (string column in idColumns)
            {
                criteira.AddOrder(new Order(column, true));
            }
        }

        /// <summary>
        /// Reads each named value from the row's runtime type, matching names case-insensitively
        /// over public and non-public properties; an unknown name makes GetProperty return null and
        /// GetValue throw. Values keep the order of the names so the two arrays pair up one to one.
        /// </summary>
        public static void addUniqueColumnsValuesInWhereCondition<T>(ICriteria criteria, T value, List<string> columnNames)
        {
            object[] idArray = new object[columnNames.Count];
            for (int i = 0; i < columnNames.Count; i++)
            {
                idArray[i] = value.GetType().GetProperty(columnNames[i], BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(value, null);
            }
            criteria.Add(new TupleGreaterThanCriterion(columnNames.ToArray(), idArray));
        }
        /// <summary>
        /// Picks a paging strategy and returns a lazy sequence. Without sort options on a table
        /// that is not a view it uses primary-key keyset paging; otherwise it uses a server cursor
        /// while CursorContext reports spare cursor capacity and offset paging once the maximum is
        /// reached. Exceptions thrown while choosing, such as from checkIsView, are logged and give
        /// null, so callers must check for null; exceptions during enumeration reach the caller.
        /// </summary>
        public static IEnumerable<T> FetchDatabaseItems<T>(ICriterion criterion = null, List<Order> sortOption = null,
            int pageSize = 1000, int top = 0) where T : class
        {
            // Example for top: top 50 with pageSize 1,000 recurses with pageSize 50 and top 0, so
            // the first page holds 50 rows and Take(50) ends the enumeration before a second page
            // is requested.
            try
            {
                // top > 0 returns at most that many rows; no page is fetched larger than the limit.
                if (top > 0) return FetchDatabaseItems<T>(criterion, sortOption, Math.Min(pageSize, top))?.Take(top);
                // Switch to primary key offset fetch if sort option null and view not used
                if (sortOption == null && !checkIsView(typeof(T)))
                {
                    return FetchDataBaseItemsPrimaryKeyAsOffset<T>(criterion, pageSize);
                }
                else if (!CursorContext.isReachedMaximumActiveCursorCount())
                {
                    return FetchDataBaseItemUsingCursor<T>(criterion, sortOption, pageSize, true);
                }
                else
                {
                    return FetchDatabaseItemsWithoutUsingCursor<T>(criterion, sortOption, pageSize);
                }
            }
            catch (Exception e)
            {
                // The exception itself is then logged through Log.Exception in every mode.
                if (AppConfig.IsDevMode || AppConfig.IsDebugMode) Log.Preview(e); //> without sanitizing query result
                Log.Exception(e, "FetchDatabaseItemException");
            }

            return null;
        }


        #endregion

        #region Sql Based Query

        /// <summary>
        /// Nothing is caught here: a failure in MakeGenericMethod or in the invoked method reaches
        /// the caller, the latter wrapped in TargetInvocationException.
        /// </summary>
        public static IEnumerable<object> FetchDatabaseItemsForTypeBySqlQuery(Type type, string sqlQuery, string aliasName, int pageSize = 1000)
        {
                var method = FetchDatabaseItemsBySqlQueryMethodInfo.MakeGenericMethod(type);
                object[] param = { sqlQuery, aliasName, pageSize };
                return (IEnumerable<object>)method.Invoke(null, param);
        }

        /// <summary>
        /// Runs the raw SQL with its rows mapped to T under aliasName, using offset paging with a
        /// new session per page. The SQL must select T's columns in the form AddEntity expects for
        /// that alias, and pages follow a fixed order only if the SQL has its own ORDER BY, since
        /// none is added here.
        /// </summary>
        public static IEnumerable<T> FetchDatabaseItemsBySqlQuery<T>(string sqlQuery, string aliasName, int pageSize = 1000) where T : class
        {
            int pageIndex = 0;
            IList<T> data;
            do
            {
                using (var session = GetSession())
                {
                    var query = session.CreateSQLQuery(sqlQuery);
                    query.AddEntity(aliasName, typeof(T));
                    data = query.SetFirstResult(pageIndex * pageSize).SetMaxResults(pageSize).List<T>();
                }

                foreach (T item in data)
                {
                    yield return item;
                }

                pageIndex++;

            } while (data.Count == pageSize);
        }

        #endregion

        #region Projection

        static readonly MethodInfo FetchDatabaseItemsByProjectionMethodInfo = typeof(DBService).GetMethod(nameof(FetchDatabaseItemsByProjection), BindingFlags.Static | BindingFlags.Public);
        /// <summary>
        /// Forwards its arguments in declaration order to the generic
        /// FetchDatabaseItemsByProjection, with type as T.
        /// </summary>
        public static IEnumerable<object> FetchDatabaseItemsByProjectionForType(Type type, ICriterion criteria = null, ProjectionList projectionList = null, List<Order> orderby = null,
            int pageSize = 1000, int top = 0) => (IEnumerable<object>)GenericUtil.InvokeGenericMethod(FetchDatabaseItemsByProjectionMethodInfo, type, null, criteria, projectionList, orderby, pageSize, top);

        /// <summary>
        /// Returns projected rows rather than entities: a one-column projection yields a bare value
        /// per row and a wider one an object array. The top handling matches FetchDatabaseItems;
        /// the cursor path is used while cursor capacity remains and offset paging after that.
        /// Setup errors are logged and give null.
        /// </summary>
        public static IEnumerable<object> FetchDatabaseItemsByProjection<T>(ICriterion criteria = null, ProjectionList projectionList = null, List<Order> orderby = null,
            int pageSize = 1000, int top = 0) where T : class
        {
            try
            {
                // top > 0 returns at most that many rows; no page is fetched larger than the limit.
                if (top > 0) return FetchDatabaseItemsByProjection<T>(criteria, projectionList, orderby, Math.Min(pageSize, top))?.Take(top);
                if (!CursorContext.isReachedMaximumActiveCursorCount())
                {
                    return FetchDataBaseItemByProjecionUsingCursorProjection<T>(criteria, orderby, pageSize, true, projectionList);
                }
                else
                {
                    return FetchDatabaseItemsByProjectionWithoutUsingCursor<T>(criteria, projectionList, orderby, pageSize);
                }
            }
            catch (Exception e)
            {
                if (AppConfig.IsDebugMode || AppConfig.IsDevMode) Log.Preview(e);
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Same cursor loop as FetchDataBaseItemUsingCursor but over projection rows. The
        /// primary-key tie-breaker is added only for plain property projections, because with GROUP
        /// BY or aggregates SQL allows ordering only by grouped or aggregated expressions; in that
        /// case, when the caller gave no order, the grouped projections themselves become the
        /// order.
        /// </summary>
        private static IEnumerable<object> FetchDataBaseItemByProjecionUsingCursorProjection<T>(ICriterion criterion = null, List<Order> sortOption = null, int pageSize = 1000, bool isUsePagedCursorFetching = true, ProjectionList projectionList = null) where T : class
        {
            Log.Enabled("Cursor Based Fetch Executed");
            using (var session = GetSession())
            {
                var criteria = session.CreateCriteria<T>();
                if (criterion != null) criteria.Add(criterion);
                if (sortOption != null) sortOption.ForEach(x => criteria.AddOrder(x));
                if (projectionList != null) criteria.SetProjection(projectionList);
                Type? pers = criteria.GetRootEntityTypeIfAvailable();
                //> group By clause doesn't support sub queries
                // individual column with projection can be sortable, but `count` like aggregate projections don't support sub queries
                if (projectionList == null || !(projectionList.IsGrouped || projectionList.IsAggregate)) addPrimaryKeyInSortAddOrder<T>(criteria);
                else if (sortOption == null) GetGroupProjectionInOrderByClause(projectionList).ForEach(x => criteria.AddOrder(x));
                DelegationRuleManager.UpdateDelegationRules(criteria);

                using (var cursor = new CriteriaCursor(pageSize, criteria, session, 0, 0, false, isUsePagedCursorFetching))
                {
                    if (!cursor.IsClosed)
                    {
                        IList<object> data;
                        do
                        {
                            data = cursor.FetchForward<object>();
                            foreach (object item in data)
                            {
                                yield return item;
                            }

                        } while (data.Count == pageSize);
                    }
                }
            }
        }

        /// <summary>
        /// Offset-paging counterpart of the cursor projection fetch with the same ordering rules;
        /// each page opens a new session and starts at pageIndex * pageSize, and the loop stops on
        /// a short page.
        /// </summary>
        public static IEnumerable<object> FetchDatabaseItemsByProjectionWithoutUsingCursor<T>(ICriterion criteria = null, ProjectionList projectionList = null, List<Order> orderby = null, int pageSize = 1000) where T : class
        {
            int pageIndex = 0;
            IList data;
            do
            {
                using (var session = GetSession())
                {
                    var query = session.CreateCriteria<T>();
                    if (criteria != null)
                        query = query.Add(criteria);
                    if (projectionList != null)
                        query = query.SetProjection(projectionList);
                    if (orderby != null) orderby.ForEach(x => query.AddOrder(x));
                    if (projectionList == null || !(projectionList.IsGrouped || projectionList.IsAggregate))
                    {
                        addPrimaryKeyInSortAddOrder<T>(query);
                    }
                    else if (orderby == null)
                    {
                        //> group By clause doesn't support sub queries
                        // individual column with projection can be sortable, but `count` like aggregate projections don't support sub queries
                        GetGroupProjectionInOrderByClause(projectionList!).ForEach(x => query.AddOrder(x));
                    }

                    DelegationRuleManager.UpdateDelegationRules(query);
                    // for automated script to debug, shouldn't be used by other methods
                    Log.Enabled("FetchDataBaseItem Projection Sql is " + query.GetSql());

                    data = query.SetFirstResult(pageIndex * pageSize).SetMaxResults(pageSize).List();
                }

                foreach (var item in data)
                {
                    yield return item;
                }

                pageIndex++;
            } while (data.Count == pageSize);
        }

        /// <summary>
        /// Collects an ascending Order for every grouped projection, descending into nested
        /// projection lists and skipping ungrouped entries. Example: a list of [group by a,
        /// count(*), group by b] yields orders on a then b, both ascending.
        /// </summary>
        private static List<Order> GetGroupProjectionInOrderByClause(IProjection projection)
        {
            ProjectionList? projectionList = Projections.ProjectionList();
            List<Order> orders = new List<Order>();
            if (projection is ProjectionList)
            {
                ProjectionList prjList = projection as ProjectionList;
                for (int i = 0; i < prjList.Length; i++)
                {
                    if (prjList[i].IsGrouped)
                        orders.AddRange(GetGroupProjectionInOrderByClause(prjList[i]));
                }
            }
            else
            {
                if (projection.IsGrouped)
                    orders.Add(new Order(projection, true));
            }

            return orders;
        }
        #endregion
        #region JOIN based fetch
        /// <summary>
        /// Runtime-type wrapper over FetchDBItemsOnlyForProperties; the static field it uses is
        /// declared just below and is initialized with the type, before any call can run.
        /// </summary>
        public static IEnumerable<(object baseTableModel, Dictionary<Type, object> joinedTableModels)> FetchDBItemsOnlyForPropertiesForType(Type type, List<string> propertyNames, Dictionary<Type, (Dictionary<string, string>, List<ReportRule>)> joins = null, ICriterion criterion = null,
            List<Order>? orders = null, int pageSize = 1000) =>
            (IEnumerable<(object baseTableModel, Dictionary<Type, object> joinedTableModels)>)GenericUtil.InvokeGenericMethod(FetchDBItemsOnlyForPropertiesMethodInfo, type, null, propertyNames, joins, criterion, orders, pageSize);

        public static readonly MethodInfo FetchDBItemsOnlyForPropertiesMethodInfo = typeof(DBService).GetMethod(nameof(FetchDBItemsOnlyForProperties), BindingFlags.Static | BindingFlags.Public);

        /// <summary>
        /// It only fetched mentioned properties. If you mention the  same property returns from join and base table, second one will override the first one.
        /// </summary>
        /// <param name="orders">Ordered by property name for properties from base table and property order in config for join object properties.
        /// If orders empty, base class id column and then all rule column (at top level) will be ordered.</param>
        /// <param name="joins">{JoinedTable: ({[base table column: joined tabel column]}, [join filters])}</param>
        /// <param name="criterion">concanate with that using logical and (&&)</param>
        /// <typeparam name="T"></typeparam>
        /// <returns>
        /// Returns a tuple containing single base model object and a dictionary containing all joined table model objects.
        /// In case propertyNames is null, list will contain complete base model object.
        /// </returns>
        public static IEnumerable<(object baseTableModel, Dictionary<Type, object> joinedTableModels)> FetchDBItemsOnlyForProperties<T>(List<string>? propertyNames, Dictionary<Type, (Dictionary<string, string>, List<ReportRule>)>? joins = null, ICriterion? criterion = null,
           List<Order>? orders = null, int pageSize = 1000) where T : class, new()
        {
            // Builds one criteria query projecting the chosen base properties plus columns from
            // left-outer-joined entities, pages through it by offset, and rebuilds each row into a
            // new T and one new instance per joined type. Positions matter: base properties fill
            // the first propertyList.Count slots and joined properties follow, numbered by a
            // running index across all joins. Example: base [name, size], join A contributing p
            // and q and join B contributing r give rows [name, size, p, q, r], with A.p at 2 + 0,
            // A.q at 2 + 1 and B.r at 2 + 2.
            int pageIndex = 0;
            Type entityType = typeof(T);
            List<PropertyInfo> propertyList = new();
            ProjectionList propertyProjectionList = Projections.ProjectionList();
            Dictionary<Type, Dictionary<string, PropertyInfo>> joinedTableProperties = new(); //[joinedTType, [PropertyName, PropertyInfo]] 
            Dictionary<Type, Dictionary<int, string>> joinedTablePropsByIndex = new();
            Dictionary<string, (ICriterion onCondition, string entityName)> joinConfig = new(); // {TableAlias: onCondition}
            string baseTableAlias = "base";
            // Names without a public property on T are skipped in both lists, so propertyList and
            // the projection list stay aligned position by position.
            if (propertyNames != null)
            {
                foreach (var propertyName in propertyNames)
                {
                    var propertyInfo = entityType.GetProperty(propertyName);
                    if (propertyInfo != null)
                    {
                        propertyList.Add(propertyInfo);
                        propertyProjectionList.Add(Projections.Property(propertyName));
                    }
                }
            }
            if (joins != null)
            {
                int propIndex = 0;
                int joinedTableCount = 0;
                List<string> joinedTableColumns = new();
                foreach (var join in joins)
                {
                    // A join is used only if it has at least one column pair and at least one
                    // filter; otherwise it gets no alias, no ON condition and no columns.
                    if (join.Value.Item1.Count > 0 && join.Value.Item2.Count > 0)
                    {
                        // Aliases count only accepted joins: alias_1, alias_2 and so on.
                        string alias = $"alias_{++joinedTableCount}";
                        var onCondition = new Conjunction();
                        joinedTableProperties[join.Key] = new Dictionary<string, PropertyInfo>();
                        // Each pair becomes base.<key> = alias_N.<value>, all ANDed into the join
                        // condition.
                        foreach (KeyValuePair<string, string> kvp in join.Value.Item1)
                            onCondition.Add(Restrictions.EqProperty(baseTableAlias + "." + kvp.Key, alias + "." + kvp.Value));
                        // If configured both ways, only last one is getting processed.
                        // Add Property and projection in case not available already.
                        foreach (var filter in join.Value.Item2)
                        {
                            // Currently, BeforeId for dynamic join is not supported
                            string propName = filter.propertyName.IsNullOrEmpty() ?
                            AttributesCache.GetAttributeInfo(join.Key.FullName, filter.id).attributeName :
                            filter.propertyName;
                            // A property named by several filters of one join is projected once;
                            // propIndex keeps counting across joins, so it is the property's
                            // offset after the base columns.
                            if (!joinedTableProperties[join.Key].ContainsKey(propName))
                            {
                                joinedTableProperties[join.Key][propName] = join.Key.GetProperty(propName);
                                joinedTableColumns.Add($"{alias}.{propName}");
                                if (joinedTablePropsByIndex.ContainsKey(join.Key))
                                    joinedTablePropsByIndex[join.Key].Add(propIndex++, propName);
                                else
                                    joinedTablePropsByIndex[join.Key] = new Dictionary<int, string> { { propIndex++, propName } };
                            }
                        }
                        // The filters become a disjunction ANDed into the ON clause, not the WHERE
                        // clause, so with the left outer join they only decide which joined row
                        // matches; base rows without a match are still returned with null joined
                        // values.
                        Disjunction joinedColumnDisjunction = new Disjunction();
                        CustomFilterHelper.SetCustomFilterCriteria(join.Value.Item2, PropertyDescriptorCollectionCache.Get(join.Key), joinedColumnDisjunction);
                        onCondition.Add(joinedColumnDisjunction!);
                        joinConfig[alias] = (onCondition, join.Key.FullName);
                    }
                }
                // When no properties were requested but joins add columns, every mapped identifier
                // and property of T is projected so the base entity can still be rebuilt; a mapped
                // name with no CLR property of that name throws KeyNotFoundException. With no
                // properties and no joined columns, propertyList stays empty and whole entities
                // are returned.
                if (propertyNames == null && joinedTableColumns.Count > 0) //in case selected properties are null, all mapped properties would be selected for base and joined entity.
                {
                    Dictionary<string, PropertyInfo> propInfos = entityType.GetProperties().ToDictionary(p => p.Name);
                    foreach (string mappedProperty in PersistentManager.NHibernatePersistentManager.GetIdProperties(entityType)
                        .Concat(PersistentManager.NHibernatePersistentManager.GetProperties(entityType)))
                    {
                        propertyList.Add(propInfos[mappedProperty]);
                        propertyProjectionList.Add(Projections.Property(mappedProperty));
                    }
                }
                // Joined columns go after all base columns, which is what the index arithmetic
                // when rebuilding rows relies on.
                foreach (string joinedTableColumn in joinedTableColumns)
                    propertyProjectionList.Add(Projections.Property(joinedTableColumn));
            }

            IList data;
            do
            {
                using (var session = GetSession())
                {
                    // The base alias is the name the join conditions refer to.
                    var query = session.CreateCriteria<T>(baseTableAlias);
                    if (criterion != null)
                        query.Add(criterion);
                    if (propertyList.Count > 0)
                        query.SetProjection(propertyProjectionList);
                    if (orders != null && orders.Count > 0)
                    {
                        foreach (var order in orders)
                            query.AddOrder(order);
                    }

                    // Each joined entity is attached by entity name with its own ON condition, not
                    // through a mapped association.
                    foreach (var join in joinConfig)
                        query.CreateEntityAlias(join.Key, join.Value.onCondition, JoinType.LeftOuterJoin, join.Value.entityName);

                    DelegationRuleManager.UpdateDelegationRules(query);
                    // No ordering is added here beyond the caller's orders, so page boundaries
                    // follow only those.
                    data = query.SetFirstResult(pageIndex * pageSize).SetMaxResults(pageSize).List();
                }

                // In this mode the second tuple element is null, not an empty dictionary.
                if (propertyList.Count == 0)
                {
                    // Return full base table entity on client's request
                    foreach (T item in data)
                        yield return (item, null);
                }
                else
                {
                    foreach (object item in data)
                    {
                        Dictionary<Type, object> joinedTableItems = new();
                        var propValues = item as object[];
                        int baseTableColumnCount = propertyList.Count;
                        T entity = new T();
                        // A single projected column comes back as a bare value rather than an
                        // array, so it is assigned directly; every other shape is read from the
                        // object array by position.
                        if (propertyList.Count == 1 && joinedTablePropsByIndex.Count == 0)
                            propertyList[0].SetValue(entity, item);
                        else
                        {
                            int index = 0;
                            foreach (var propertyInfo in propertyList)
                                propertyInfo.SetValue(entity, propValues[index++]);
                        }
                        foreach (var propsByIndex in joinedTablePropsByIndex)
                        {
                            // A fresh instance of each joined type is created for every row, even
                            // when the join found no match; its properties then receive the null
                            // column values.
                            joinedTableItems[propsByIndex.Key] = Activator.CreateInstance(propsByIndex.Key);
                            foreach (var propByIndex in propsByIndex.Value)
                                joinedTableProperties[propsByIndex.Key][propByIndex.Value].SetValue(joinedTableItems[propsByIndex.Key], propValues[baseTableColumnCount + propByIndex.Key]);
                        }
                        // The yielded T holds only the projected properties; the rest keep what
                        // the parameterless constructor gave them.
                        yield return (entity, joinedTableItems);
                    }
                }

                // Pages are requested until one returns fewer than pageSize rows.
                pageIndex++;
            } while (data.Count == pageSize);
        }

        #endregion

        /// <summary>
        /// Returns the first row matching the criterion in the given order, or null when none
        /// matches or an error occurs. SetMaxResults(1) limits the result to one row, so
        /// UniqueResult cannot fail on multiple rows. Delegation rules are added to the criteria
        /// before the caller's criterion.
        /// </summary>
        public static T FetchDatabaseFirstItem<T>(ICriterion criteria, List<Order> sortOption = null) where T : class
        {
            try
            {
                using (var session = GetSession())
                {
                    var query = session.CreateCriteria<T>();
                    DelegationRuleManager.UpdateDelegationRules(query);
                    if (criteria != null)
                        query = query.Add(criteria);

                    if (sortOption != null)
                    {
                        foreach (var order in sortOption)
                        {
                            query = query.AddOrder(order);
                        }
                    }

                    query.SetMaxResults(1);
                    var returnValue = query.UniqueResult<T>();
                    return returnValue;
                }
            }
            catch (Exception e)
            {
                if (VerifyException(e)) Zalmevan.Common.Utils.Log.Exception(e, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
            }
            return default(T);
        }

        /// <summary>
        /// Copies the same objects into the table of each type in order and reports per object
        /// whether every attempted copy succeeded for it. If the first type does not fully succeed,
        /// the remaining types are skipped. The result is keyed by the objects themselves, so
        /// duplicate or equal objects make ToDictionary throw and the method returns an empty
        /// dictionary; an empty types list marks every object true.
        /// </summary>
        public static Dictionary<object, bool> BulkInsertStreamWriterForAudit(List<object> objects, List<Type> types)
        {
            Type? rootType;
            Dictionary<object, bool> listOfType;

            try
            {
                rootType = types.FirstOrDefault();
                listOfType = objects.ToDictionary((object obj) => obj, obj => true);

                foreach (Type type in types)
                {
                    IList bulkInsert = BulkInsertStreamWriterForType(objects, type);
                    foreach (var item in bulkInsert)
                    {
                        // Each element is a boxed ValueTuple<object, bool>, unpacked here.
                        var (data, hasKey) = ((object, bool))item;
                        if (!hasKey)
                        {
                            listOfType[data] = false;
                        }
                    }

                    var resultsCasted = bulkInsert.Cast<(object, bool)>();
                    var isAllSucceeded = resultsCasted.All(kvp => kvp.Item2 == true);
                    // Checked after marking failures, so objects that failed the first type are
                    // still reported false when the loop stops.
                    if (!isAllSucceeded && rootType == type)
                        break;
                }

                return listOfType;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return new Dictionary<object, bool>();
        }

        /// <summary>
        /// Resolves BulkInsertStreamWriter by name on every call, copies the objects into a List of
        /// the target type and invokes it. An object not assignable to type makes IList.Add throw
        /// ArgumentException, and failures in the invoked method arrive as
        /// TargetInvocationException.
        /// </summary>
        public static IList BulkInsertStreamWriterForType(List<object> objects, Type type)
        {
            var method = typeof(DBService).GetMethod("BulkInsertStreamWriter", BindingFlags.Static | BindingFlags.Public);
            MethodInfo generic = method.MakeGenericMethod(type);
            Type typeList = typeof(List<>).MakeGenericType(type);
            IList typedList = Activator.CreateInstance(typeList) as IList;
            objects.ForEach(data => typedList.Add(data));
            var tres = generic.Invoke(null, new object[] { typedList });
            return tres as IList;

        }

        /// <summary>
        /// Update MUST have a where conditions to avoid updating all the record.
        /// </summary>
        /// <param name="columnsToUpate">list of column names</param>
        /// <param name="customWhereConditionCriteria">additionally, if you want to add the where conditions based on primary key, pass NH Cirteria.
        /// override this value, if you want to override primary key present in bulk objects</param>
        /// <param name="paramterToken">token for BindParamter() method</param>
        /// <param name="batchCount">set greater than 1 for bulk update of multiple objects</param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static string GetDynamicUpdateString<T>(List<string> columnsToUpate, ICriteria customWhereConditionCriteria,  string paramterToken = ":p", int batchCount = 1, string tableName = "")
        {
            // Builds batchCount UPDATE statements, one per line and each ending in a semicolon,
            // for the caller to bind in one command. Each reads UPDATE table alias SET col = token
            // ... WHERE condition, with NHibernate's positional ? marks in the condition replaced
            // by numbered tokens; one counter runs through SET and WHERE and across statements.
            // Example: columns [a, b], a criteria on one id and batchCount 2 give tokens p0, p1,
            // p2 in the first statement and p3, p4, p5 in the second, so values are bound SET
            // first, then WHERE, object by object.
            StringBuilder stringBuilder = new StringBuilder();
            if (tableName.IsNullOrEmpty()) tableName = PersistentManager.NHibernatePersistentManager.GetTableName(typeof(T));
            int count = 0;
            for (int i = 0; i < batchCount; i++)
            {
                if (i != 0)
                    stringBuilder.AppendLine();
                // The criteria must come from a concrete NHibernate SessionImpl; any other
                // criteria or session implementation fails these casts with InvalidCastException.
                CriteriaImpl criteriaImpl = (CriteriaImpl)customWhereConditionCriteria;
                SessionImpl sessionImpl = (SessionImpl)criteriaImpl.Session;
                ISessionFactoryImplementor factory = (ISessionFactoryImplementor)sessionImpl.SessionFactory;
                string[] implementors = factory.GetImplementors(criteriaImpl.EntityOrClassName);
                // The CriteriaLoader is built only so its translator renders the WHERE clause and
                // root alias as SQL; nothing is executed.
                CriteriaLoader loader = new CriteriaLoader(
                        (IOuterJoinLoadable)factory.GetEntityPersister(implementors[0]),
                        factory,
                        criteriaImpl,
                        implementors[0],
                        sessionImpl.EnabledFilters
                );
                loader.Translator.GetWhereCondition();
                stringBuilder.Append("UPDATE ");
                // The table is followed by the translator's root alias because the rendered WHERE
                // clause refers to columns through that alias.
                stringBuilder.Append(tableName + " " + loader.Translator.RootSQLAlias);
                stringBuilder.Append(" SET ");
                for (int j = 0; j < columnsToUpate.Count; j++)
                {
                    if (j != 0)
                        stringBuilder.Append(" , ");
                    stringBuilder.Append($" {columnsToUpate[j]} = {paramterToken}{count++} ");
                }
                stringBuilder.Append(" WHERE ");
                //now modify wherecondition's bind parameters with sequential arrangement wherecondition
                Regex regex = new Regex(@"\?");
                string where = regex.Replace(loader.Translator.GetWhereCondition().ToString(), m => paramterToken + count++);
                stringBuilder.Append(where);
                stringBuilder.Append(" ; ");
            }
            return stringBuilder.ToString();
        }

        ///<summary> In rare conditions we might need fastest approach to update more than 2000 values, this will subpar if onFailInsert is true, as we need further io doing </summary>
        public static bool BulkDynamicUpdate<T>(List<T> objects, List<string> columnNames, out int affectedRowCount, bool onFailInsert = false) where T : class
        {
            // Updates the given columns of many rows with generated UPDATE statements bound from
            // each object's values, matching rows by identifier. A null or empty list returns true
            // with a count of 0. With onFailInsert each object is updated alone and inserted
            // through Insert when not exactly one row matched; otherwise up to 100 statements go
            // in each command. No transaction is opened, so on an exception the commands already
            // executed stay applied, affectedRowCount includes them and the method returns false.
            affectedRowCount = 0;
            if (objects == null || objects.Count == 0)
            {
                return true;
            }
            try
            {
                AbstractEntityPersister persister =
                        PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(typeof(T)) as AbstractEntityPersister;
                string tableName = persister.TableName;
                string[] idPropNames = PersistentManager.NHibernatePersistentManager.GetIdProperties(typeof(T));
                string[] propertieNames = PersistentManager.NHibernatePersistentManager.GetProperties(typeof(T));
                // Each lookup tries the exact property name first and then a case-insensitive
                // match.
                var whereColumnsMap = idPropNames.Select(x =>
                {
                    var ans = (columnPropName: x, propInfo: typeof(T).GetProperty(x, BindingFlags.Instance | BindingFlags.Public));
                    if (ans.propInfo == null)
                        ans.propInfo = typeof(T).GetProperty(x, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    return ans;
                }).ToDictionary(x => x.columnPropName);

                var updateColumnsMap = columnNames.Select(x =>
                {
                    var ans = (columnPropName: x, propInfo: typeof(T).GetProperty(x, BindingFlags.Instance | BindingFlags.Public));
                    if (ans.propInfo == null)
                        ans.propInfo = typeof(T).GetProperty(x, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    return ans;
                }).ToDictionary(x => x.columnPropName);

                // Converts each update property to its column name for the SET clause; the values
                // bound below also come from updateColumnsMap, so SET columns and values follow
                // the same order.
                var updatedColumns = updateColumnsMap.Select(x => LocalUtil.GetColumnName(typeof(T).Name, x.Value
                .propInfo.Name)).ToList();
                string singleParameterToken = ":p";
                string singleTokenWithIdentifier = "p";
                // Example: 250 objects run three commands of 100, 100 and 50 statements; the
                // 100-statement SQL is reused for the second command and regenerated for the last.
                int batchCount = Math.Min(objects.Count, 100);
                string? generatedQuery = null;
                using (var session = GetSession())
                {
                    var criteria = session.CreateCriteria<T>();
                    int parameterCount = 0;
                    // composce where condition on id, best we could do here is split idcolumns into batch of 10 or 15 or so
                    foreach (var iPropName in idPropNames)
                    {
                        // The criteria is only a template for the WHERE clause: it matches every
                        // identifier of the first object, but those values become tokens and each
                        // statement is bound with its own object's identifiers.
                        criteria.Add(Restrictions.Eq(iPropName, whereColumnsMap[iPropName].propInfo
                        .GetValue(objects.FirstOrDefault())));
                    }

                    for (int i = 0; i < objects.Count;)
                    {
                        // this approach might cause heavy NH L1 clearing, so we might face some whtime latency
                        if (onFailInsert)
                        {
                            // Single-statement SQL is generated once and reused for every object.
                            if (generatedQuery.IsNullOrEmpty()) generatedQuery = GetDynamicUpdateString<T>(updatedColumns, criteria, singleParameterToken, 1, tableName);
                            var obj = objects[i++];
                            var updateSqlQuery = session.CreateSQLQuery(generatedQuery);
                            // Tokens restart at p0 for every object because each command here
                            // holds one statement: SET values first, then identifier values.
                            parameterCount = 0;
                            updateColumnsMap.Values.ForEach(x => updateSqlQuery.SetParameter(singleTokenWithIdentifier + (parameterCount++), x.propInfo
                            .GetValue(obj), persister.GetPropertyType(x.propInfo.Name)));
                            whereColumnsMap.ForEach(x => updateSqlQuery.SetParameter(singleTokenWithIdentifier + (parameterCount++), whereColumnsMap[x.Key].propInfo
                            .GetValue(obj), persister.GetPropertyType(whereColumnsMap[x.Key].propInfo.Name)));
                            // 1 means exactly one row matched; any other count, such as 0 for a
                            // missing row, triggers an insert of the whole object.
                            if (updateSqlQuery.ExecuteUpdate() != 1)
                            {
                                // i has already advanced, so a failed insert moves on to the next
                                // object without counting it.
                                if (Insert(obj))
                                    affectedRowCount++;
                                else continue;
                            }
                            else affectedRowCount++;
                        }
                        else
                        {
                            int paramCount = 0;
                            // When fewer than batchCount objects remain, the SQL is regenerated
                            // with exactly that many statements so the number of tokens matches
                            // the values bound; when the list is shorter than 100 the first
                            // generation already fits.
                            if (generatedQuery.IsNullOrEmpty()) generatedQuery = GetDynamicUpdateString<T>(updatedColumns, criteria, singleParameterToken, batchCount, tableName);
                            else if (objects.Count - i < batchCount) generatedQuery = GetDynamicUpdateString<T>(updatedColumns, criteria, singleParameterToken, objects.Count - i, tableName);
                            var updateSqlQuery = session.CreateSQLQuery(generatedQuery);
                            var remainingObj = objects.Count - i;
                            // paramCount keeps counting across the objects of one command.
                            // Example: two update columns and one identifier use three tokens per
                            // object, so object k in the batch binds p(3k), p(3k+1) and p(3k+2).
                            for (int batch = 0; batch < Math.Min(remainingObj, batchCount); batch++)
                            {
                                var obj = objects[i++];
                                updateColumnsMap.Values.ForEach(x => updateSqlQuery.SetParameter(
                                singleTokenWithIdentifier + (paramCount++), x.propInfo.GetValue(obj), persister.GetPropertyType(x.propInfo.Name)));
                                whereColumnsMap.ForEach(x => updateSqlQuery.SetParameter(
                                    singleTokenWithIdentifier + (paramCount++), whereColumnsMap[x.Key].propInfo.GetValue(obj), persister.GetPropertyType(whereColumnsMap[x.Key].propInfo.Name)));
                            }
                            // Adds the affected-row count reported for the whole multi-statement
                            // command.
                            affectedRowCount += updateSqlQuery.ExecuteUpdate();
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Writes objects with PostgreSQL binary COPY: the columns are the identifier columns
        /// followed by the first column of each kept property, and values are read by reflection in
        /// the same order. For an inherited mapping only properties whose subclass name equals T
        /// are kept, so the copy targets T's own table. On failure a non-inherited type falls back
        /// to a transactional bulk insert with per-item retry, an inherited type to one raw INSERT
        /// per object; on success every object is reported true.
        /// </summary>
        public static List<(object, bool)> BulkInsertStreamWriter<T>(List<T> objects) where T : class
        {
            bool isInherit = false;
            try
            {
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    AbstractEntityPersister persister = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(typeof(T)) as AbstractEntityPersister;
                    isInherit = persister.IsInherited;
                    var tableName = persister.TableName;

                    using (ISession newSession = session)
                    {

                        var properities = new List<string>();

                        var allProperites = PersistentManager.NHibernatePersistentManager.GetProperties(typeof(T)).ToList();

                        if (isInherit)
                        {
                            // PropertySubclassNames is a non-public persister member read by
                            // reflection; its entries line up by index with the list from
                            // GetProperties, which the filter below relies on.
                            var propertySubclassNames = persister.GetType().GetProperty("PropertySubclassNames", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(persister) as string[];


                            properities = allProperites.Where((property, index) => propertySubclassNames[index] == typeof(T).FullName).ToList();
                        }
                        else
                            properities = allProperites;

                        var ids = PersistentManager.NHibernatePersistentManager.GetIdProperties(typeof(T));
                        // Example: identifier column id and property columns code and size give
                        // id,code,size; with no properties the trailing comma left by the join is
                        // removed by the Trim below.
                        string selectedColumnNames = String.Join(",",
                        String.Join(",", persister.IdentifierColumnNames),
                        String.Join(",", properities.Select(x => persister.GetPropertyColumnNames(x).First()))
                        );
                        selectedColumnNames = selectedColumnNames.Trim(',');
                        var copyCommand = $"COPY {tableName} ({selectedColumnNames}) FROM STDIN (FORMAT BINARY)";

                        // GetProperty here is case-sensitive and public-only, so every identifier
                        // and property name must exist on T with exactly that name.
                        var propertyNameColumnOder = ids.Concat(properities).Select(x => typeof(T).GetProperty(x));
                        // Lazy: values are read inside the writer loop, so a reflection failure
                        // happens mid-copy and lands in the catch.
                        var setLines = objects.Select(x =>
                            propertyNameColumnOder.Select(y => y.GetValue(x)));
                        using (DbCommand cmd = newSession.Connection.CreateCommand())
                        {
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = copyCommand;

                            // The cast requires an Npgsql connection; binary COPY is specific to
                            // PostgreSQL.
                            var pgsqlConnection = (NpgsqlConnection)newSession.Connection;
                            var writer = pgsqlConnection.BeginBinaryImport(cmd.CommandText);
                            foreach (var set in setLines)
                            {
                                writer.StartRow();
                                foreach (var item in set)
                                {
                                    var val = item;
                                    // writer.Write(object) maps each value's CLR type to a
                                    // PostgreSQL type; null carries no type, so it is written with
                                    // WriteNull.
                                    if (val is not null)
                                        writer.Write(val);
                                    else
                                        writer.WriteNull();
                                }
                            }
                            // Complete finishes the import; an Npgsql importer disposed without
                            // Complete is cancelled, so no row is stored if an exception is thrown
                            // before this line.
                            writer.Complete();
                            writer.Dispose();
                            cmd.Dispose();


                        }
                    }
                }
                return objects.Select(obj => ((object)obj, true)).ToList();
            }
            catch (Exception exc)
            {
                var bulkInsertOutput = new List<(object, bool)>();
                // Logged only when VerifyException allows it; the fallback runs either way.
                if (VerifyException(exc, false, null, false)) Zalmevan.Common.Utils.Log.Exception(exc, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                Log.Info("Trying BulkInsert..");
                if (!isInherit)
                    bulkInsertOutput = BulkInsertOrUpdateWithStatus(objects, false, true);
                else
                {

                    IEnumerable<PropertyInfo> propertyNameColumnOder = new List<PropertyInfo>();
                    // Builds the INSERT once and reuses it for every object;
                    // propertyNameColumnOder receives the property order matching its columns.
                    var insertQuery = PrepareInsertQuery<T>(out propertyNameColumnOder);
                    foreach (var obj in objects)
                    {
                        var result = InsertChildOnlyIndividually(obj!, insertQuery, propertyNameColumnOder);
                        bulkInsertOutput.Add((obj, result));
                    }
                }
                return bulkInsertOutput;
            }
        }



        ///<summary> Should fail only when passing wrong data </summary>
        public static string PrepareInsertQuery<T>(out IEnumerable<PropertyInfo> propertyNameColumnOder) where T : class
        {
            // Builds an INSERT for T's own table covering the identifier columns and the
            // properties declared for T's subclass, with one named parameter per column. Example:
            // columns id, code and size give INSERT INTO table (id,code,size) VALUES (:id, :code,
            // :size). propertyNameColumnOder returns the matching properties in the same order,
            // identifiers first.
            AbstractEntityPersister persister = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(typeof(T)) as AbstractEntityPersister;
            var tableName = persister.TableName;

            var properties = PersistentManager.NHibernatePersistentManager.GetProperties(typeof(T)).ToList();

            var propertySubclassNames = persister.GetType().GetProperty("PropertySubclassNames", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(persister) as string[];


            properties = properties.Where((property, index) => propertySubclassNames[index] == typeof(T).FullName).ToList();
            var ids = PersistentManager.NHibernatePersistentManager.GetIdProperties(typeof(T));
            string selectedColumnNames = String.Join(",",
                    String.Join(",", persister.IdentifierColumnNames),
                    String.Join(",", properties.Select(x => persister.GetPropertyColumnNames(x).First()))
                    );
            selectedColumnNames = selectedColumnNames.Trim(',');

            propertyNameColumnOder = ids.Concat(properties).Select(x => typeof(T).GetProperty(x));

            string[] columnNames = selectedColumnNames.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string paramsClause = string.Join(", ", columnNames.Select(c => ":" + c.Trim()));
            string insertSql = $"INSERT INTO {tableName} ({selectedColumnNames}) VALUES ({paramsClause})";
            return insertSql;
        }


        /// <summary>
        /// Runs the prepared INSERT for one object in its own transaction, binding each property's
        /// value to the parameter named after its first mapped column, which is how
        /// PrepareInsertQuery named the parameters. Returns false on failure, with duplicate-key
        /// messages suppressed.
        /// </summary>
        public static bool InsertChildOnlyIndividually<T>(T obj, string sql, IEnumerable<PropertyInfo> propertyNameColumnOder) where T : class
        {
            try
            {
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        AbstractEntityPersister persister = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(typeof(T)) as AbstractEntityPersister;


                        ISQLQuery isqlquery = session.CreateSQLQuery(sql);


                        foreach (var col in propertyNameColumnOder)
                        {
                            var val = col.GetValue(obj);
                            var columnName = persister.GetPropertyColumnNames(col.Name).First();
                            // A null value carries no type, so NHibernate gets one guessed from
                            // the property's CLR type; for non-null values NHibernate infers it.
                            if (val is null)
                            {
                                var tt = NHibernateUtil.GuessType(col.PropertyType);
                                isqlquery.SetParameter(columnName, val, tt);
                            }
                            else
                                isqlquery.SetParameter(columnName, val);
                        }
                        isqlquery.ExecuteUpdate();


                        trans.Commit();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                if (VerifyException(e, true, obj))
                {
                    Zalmevan.Common.Utils.Log.Exception(e, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", false);
                    LogDataObject(obj);
                }
            }
            return false;
        }

        /// <summary>
        /// The result is unboxed from object, so the invoked method must return int, as
        /// DeleteDatabaseItemsByCriteria does.
        /// </summary>
        public static int DeleteDatabaseItemsUsingType(Type type, ICriterion criteria = null)
        {
            var method = DeleteDatabaseItemsByCriteriaMethodInfo.MakeGenericMethod(type);
            object[] param = { criteria };
            return (int)method.Invoke(null, param);
        }

        /// <summary>
        /// Exists under its own name because DeleteDatabaseItems has two public static overloads,
        /// and looking that name up with GetMethod would be ambiguous.
        /// </summary>
        public static int DeleteDatabaseItemsByCriteria<T>(ICriterion criteria = null) where T : class
        {
            return DeleteDatabaseItems<T>(criteria);
        }


        /// <summary>
        /// Deletes rows matching the criterion and the delegation rules, returning the count from
        /// query.Delete or -1 on error. With a null criterion only the delegation rules restrict
        /// the rows deleted. It uses a plain session from the factory, not GetSession, so the
        /// session is not registered for cancellation.
        /// </summary>
        public static int DeleteDatabaseItems<T>(ICriterion criteria = null) where T : class
        {
            int modifiedItem = -1;
            try
            {
                using (var session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    var query = session.CreateCriteria<T>();
                    if (criteria != null) query = query.Add(criteria);
                    DelegationRuleManager.UpdateDelegationRules(query);
                    // note it's in-acorrate to directly run delete in NH
                    modifiedItem = query.Delete();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return modifiedItem;
        }
        /// <summary>
        /// Adds the conjunction and the disjunction as two separate restrictions, so both must
        /// hold; delegation rules apply only when IncludeDelegation is true. Returns -1 on error.
        /// </summary>
        public static int DeleteDatabaseItems<T>(Conjunction conjunction, Disjunction disjunction, bool IncludeDelegation) where T : class
        {
            int modifiedItem = -1;
            try
            {
                using (var session = GetSession())
                {
                    var query = session.CreateCriteria<T>();
                    if (conjunction != null) query = query.Add(conjunction);
                    if (disjunction != null) query = query.Add(disjunction);
                    if (IncludeDelegation) DelegationRuleManager.UpdateDelegationRules(query);
                    // note it's in-acorrate to directly run delete in NH
                    modifiedItem = query.Delete();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return modifiedItem;
        }
        /// <summary>
        /// Deletes one entity in its own transaction; unlike most write helpers it does not call
        /// ComputeForCommonService.
        /// </summary>
        public static bool Delete(object obj)
        {
            try
            {
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        session.Delete(obj);
                        trans.Commit();
                    }
                }
                PostSuccessfulDbOperation();
                return true;
            }
            catch (Exception ex)
            {
                if (VerifyException(ex))
                {
                    LogDataObject(obj);
                    Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                }
                return false;
            }
        }

        /// <summary>
        /// Runs an HQL bulk delete against the entity's full name, so whereConditions uses property
        /// names, not column names. An empty string deletes every row; a null string still gets "
        /// where " with nothing after it, which fails and returns -1. Otherwise the result is the
        /// affected row count.
        /// </summary>
        public static int DeleteTableData(Type classType, string whereConditions = "")
        {
            int rowCount = -1;
            if (whereConditions != "") whereConditions = " where " + whereConditions;
            try
            {
                Zalmevan.Common.Utils.Log.Enabled("Deleting " + classType.FullName);
                using (var session = GetSession())
                {
                    rowCount = session.CreateQuery("delete from " + classType.FullName + whereConditions).ExecuteUpdate();
                }
                PostSuccessfulDbOperation();
            }
            catch (Exception ex)
            {
                if (VerifyException(ex)) Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
            }

            return rowCount;
        }


        /// <summary>
        /// Removes the sequence PostgreSQL reports as owned by the column: the column default is
        /// dropped first because it still references the sequence and DROP SEQUENCE would otherwise
        /// fail, then the sequence itself. pg_get_serial_sequence returns null when the column owns
        /// no sequence, which is logged and returns false.
        /// </summary>
        public static bool DeleteSequence(string tableName, string columnName)
        {

            try
            {
                string query = "select pg_get_serial_sequence(:tableName, :columnName)";

                using (var session = GetSession())
                {
                    var result = session.CreateSQLQuery(query).SetParameter("tableName", tableName).SetParameter("columnName", columnName).List<string>().FirstOrDefault();
                    if (result != null)
                    {
                        Log.Info("SequenceName: " + result);
                        var previewqueru = $"ALTER TABLE {tableName} ALTER COLUMN {columnName} DROP DEFAULT;";
                        var output = session.CreateSQLQuery(previewqueru).ExecuteUpdate();
                        var queru = "DROP SEQUENCE " + result;
                        output = session.CreateSQLQuery(queru).ExecuteUpdate();
                        Log.Info("Altered Successfully");
                        return true;
                    }
                    Log.Error("Failed to Delete Sequence: " + tableName + "." + columnName);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, tableName + "." + columnName);
            }

            return false;
        }
        public static bool AlterIndex()
        {

            return true;
        }

        /// <summary>
        /// Builds idx_[type_][uq_][pt_]table_col1_col2..., leaving the type part out for BTree. A
        /// name longer than 63 characters is cut to 50 characters and followed by _ and 12 hex
        /// characters of its SHA-256 hash, 63 in total, so the same long input always yields the
        /// same name. Example: table events, sanitized columns code and kind, unique, type Hash
        /// give idx_hash_uq_events_code_kind. Returns null for a missing column list or table name,
        /// or on error.
        /// </summary>
        public static string GetGeneratedIndexName(string tableName, List<string> columnsWithSortOrder, string indexType = "BTree", bool isUnique = false, bool isPartial = false)
        {
            try
            {
                if (columnsWithSortOrder == null || !columnsWithSortOrder.Any())
                {
                    Log.Error($"columnsWithSortOrder is null or empty for tableName: {tableName}.");
                    return null;
                }

                if (string.IsNullOrWhiteSpace(tableName))
                {
                    Log.Error($"Resolved table name is null or empty for tableName: {tableName}.");
                    return null;
                }

                // Sanitize column names
                var sanitizedColumns = SanitizeColumnNames(columnsWithSortOrder, tableName);

                // The comparison is case-sensitive, so btree spelled in lowercase adds a btree_
                // part.
                string sortOrderAndType = indexType == "BTree" ? "" : indexType.ToLower() + "_";
                string uniqueAndPartial = (isUnique ? "uq_" : "") + (isPartial ? "pt_" : "");

                // Construct index name
                string sanitizedTableName = tableName.ToLowerInvariant();
                string proposedIndexName = $"idx_{sortOrderAndType}{uniqueAndPartial}{sanitizedTableName}_{string.Join("_", sanitizedColumns)}";

                if (proposedIndexName.Length <= MaxPostgresIdentifierLength)
                    return proposedIndexName;

                using var sha256 = SHA256.Create();
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(proposedIndexName));
                // The twelve hex characters come from the first six bytes of the hash.
                string hashSuffix = BitConverter.ToString(hashBytes).Replace("-", "").ToLower().Substring(0, 12); // 12-char hash
                return proposedIndexName.Substring(0, 50) + "_" + hashSuffix;
            }
            catch (Exception ex)
            {
                Log.Error($"Unexpected error in GenerateIndexName for tableName: {tableName}. Exception: {ex.Message}");
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Reduces each index expression to a name fragment: everything from the first space on,
        /// such as a sort direction, is dropped, the rest goes through CamelCaseToUnderscroreCase,
        /// ( becomes _, ) is removed, outer underscores are trimmed and a leading lower_ becomes
        /// lwr_. Example: for lower(name) DESC, if the case conversion leaves lower(name)
        /// unchanged, the result is lwr_name. A column that throws is logged and left out, so the
        /// name can have fewer parts than columns.
        /// </summary>
        private static List<string> SanitizeColumnNames(List<string> columnsWithSortOrder, string tableNameForLogging)
        {
            List<string> sanitizedColumns = new();

            foreach (var col in columnsWithSortOrder)
            {
                try
                {
                    string columnName = StringUtil.CamelCaseToUnderscroreCase(col.IndexOf(' ') < 0 ? col : col.Substring(0, col.IndexOf(' ')));
                    columnName = columnName.Replace("(", "_").Replace(")", "").Trim('_');

                    if (columnName.StartsWith("lower_"))
                    {
                        columnName = "lwr_" + columnName["lower_".Length..];
                    }

                    sanitizedColumns.Add(columnName);
                }
                catch (Exception ex)
                {
                    Log.Error($"Failed to sanitize column name '{col}' for table '{tableNameForLogging}'. Exception: {ex.Message}");
                    Log.Exception(ex);
                }
            }

            return sanitizedColumns;
        }

        /// <summary>
        /// The index name comes from GetGeneratedIndexName; its partial marker is set whenever
        /// whereCondition is non-null, while the WHERE clause is added only when it is non-empty.
        /// The statement runs through DbSafeExecutor.ExecuteIndexCreationWithRetry on a session
        /// with no transaction, which PostgreSQL requires for CONCURRENTLY.
        /// </summary>
        public static bool CreateIndex(string tableName, List<string> columnData, string? indexName = null, bool isUniqueIndex = false, string whereCondition = null, string indexType = "BTree", bool isConcurrent = false)
        {
            indexName = GetGeneratedIndexName(tableName, columnData, indexType, isUniqueIndex, whereCondition != null);

            return DbSafeExecutor.ExecuteIndexCreationWithRetry(indexName, () =>
            {
                using (var session = GetSession())
                {

                    Log.Info("Index Creation Starts - " + tableName + " - " + indexName);
                    string whereText = "";
                    if (!string.IsNullOrEmpty(whereCondition))
                        whereText = "where " + whereCondition;
                    // Example: unique, concurrent, BTree on code and kind with condition active =
                    // true produce CREATE UNIQUE INDEX CONCURRENTLY name ON table USING
                    // BTree(code,kind) where active = true.
                    string queryString =
                            $"CREATE {(isUniqueIndex ? "UNIQUE " : "")}INDEX {(isConcurrent ? "CONCURRENTLY " : "")} {indexName} ON {tableName} USING {indexType}({string.Join(",", columnData)}) {whereText}";
                    ISQLQuery createIndexQuery = session.CreateSQLQuery(queryString);
                    var output = createIndexQuery.ExecuteUpdate();
                    var columns = string.Join(",", columnData);
                    Log.Info($"Index created on {tableName} with columns: {columns} -- Result: {output}");
                    string indexAppEvent = "Index-Creation";
                    Tracker.UpdateAppEvent(indexAppEvent, $"Ends   - {tableName} - {indexName} - {DateTime.UtcNow.ToString()} -- columns: {columns} - Result: {output}");
                }

                return true;
            });
        }

        /// <summary>
        /// Lists index names on a regular table (relkind 'r') whose name equals the lowercased
        /// tableName. Unless includePKeyIndex is set, names matching '%_pkey%' are excluded; in
        /// LIKE the _ matches any single character, so any name with some character followed by
        /// pkey is dropped. indexNamePattern is a regular expression that may match anywhere in the
        /// name. Returns an empty list on error.
        /// </summary>
        public static List<string> GetIndexList(string tableName, string indexNamePattern = null, bool includePKeyIndex = false)
        {
            List<string> indexList = new();
            try
            {
                using (var session = GetSession())
                {
                    string excludeClause = includePKeyIndex ? "" : " and i.relname not like '%_pkey%'";
                    string query = $"select i.relname from pg_class t, pg_class i, pg_index ix where t.oid = ix.indrelid and i.oid = ix.indexrelid and t.relkind = 'r' and (t.relname = :tableName or t.relname = :tableName){excludeClause}";
                    var indexes = session.CreateSQLQuery(query).SetParameter("tableName", tableName.ToLower()).List<string>().ToList();
                    if (indexNamePattern != null)
                    {
                        foreach (var index in indexes)
                        {
                            if (Regex.IsMatch(index, indexNamePattern))
                            {
                                indexList.Add(index);
                            }
                        }
                    }
                    else
                        indexList = indexes;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return indexList;
        }

        /// <summary>
        /// Drops every matching index one at a time and continues after a failure; the result is
        /// true only if all drops succeed, and true when nothing matched.
        /// </summary>
        public static bool DropIndexes(string tableName, string indexNamePattern = null, bool includePKeyIndex = false)
        {
            try
            {
                var deleteIndexes = GetIndexList(tableName, indexNamePattern, includePKeyIndex);
                if (!(deleteIndexes?.Count > 0)) return true;
                Log.Info("Going to drop indexes in " + tableName + ". Indexes to delete: " + string.Join(",", deleteIndexes));
                bool success = true;
                foreach (var index in deleteIndexes)
                    success &= DropIndex(index); // must happens sync, cos if we call in another thread = deadlock :)
                return success;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        /// <summary>
        /// IF EXISTS makes a missing index count as success; the name is inserted into the SQL as
        /// given.
        /// </summary>
        public static bool DropIndex(string indexName)
        {
            try
            {
                using (var session = GetSession())
                {
                    string query = "DROP INDEX IF EXISTS " + indexName;
                    int count = session.CreateSQLQuery(query).ExecuteUpdate();
                    Log.Info($"{query} -- Result: {count}");
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        /// <summary>
        /// Reports whether an index exists in the current schema and whether it is usable, which
        /// PostgreSQL signals by indisvalid, indisready and indislive all being true; an
        /// interrupted CREATE INDEX CONCURRENTLY, for example, leaves an index that exists but is
        /// not valid. A missing index and an error both return (false, false, null).
        /// </summary>
        public static (bool isIndexExists, bool isIndexActive, string? diagnsoticInfo) GetIndexState(string indexName)
        {
            try
            {
                using (var session = GetSession())
                {
                    // Get current schema from the database
                    string schemaName = Convert.ToString(session.CreateSQLQuery("SELECT current_schema()").UniqueResult()) ?? "public";

                    // Query pg_index directly for detailed index state analysis
                    // This shows the actual state flags that determine if an index is functional
                    // Truncate index name to 63 chars to match how user specifies index names
                    string searchIndexName = indexName.Length > MaxPostgresIdentifierLength
                        ? indexName.Substring(0, MaxPostgresIdentifierLength)
                        : indexName;

                    string query =
                        @"SELECT i.indisvalid, i.indisready, i.indislive
                                          FROM pg_class c
                                          JOIN pg_index i ON i.indexrelid = c.oid
                                          JOIN pg_namespace n ON n.oid = c.relnamespace
                                          WHERE c.relname = :indexName AND n.nspname = :schemaName";

                    string sqlQuery = query;
                    // The name is truncated to 63 characters and lowercased, matching how
                    // PostgreSQL stores an unquoted name longer than its limit.
                    var result = session.CreateSQLQuery(sqlQuery)
                        .SetParameter("indexName", searchIndexName.ToLower())
                        .SetParameter("schemaName", schemaName)
                        .UniqueResult<object[]>();

                    if (result == null)
                        return (false, false, null);

                    bool indisvalid = Convert.ToBoolean(result[0]);
                    bool indisready = Convert.ToBoolean(result[1]);
                    bool indislive = Convert.ToBoolean(result[2]);
                    return (true, indisvalid && indisready && indislive, $"indisvalid: {indisvalid}, indisready: {indisready}, indislive: {indislive}");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return (false, false, null);
            }
        }
        /// <summary>
        /// Drops a table with IF EXISTS, so a missing table counts as success; the name goes into
        /// the SQL unquoted. In dev mode a failure is logged as a short warning instead of a full
        /// exception.
        /// </summary>
        public static bool DropTable(string tableName)
        {
            try
            {
                Log.Info("Dropping Table '" + tableName + "'...");
                using (var session = GetSession())
                {
                    session.CreateSQLQuery("drop table if exists " + tableName).ExecuteUpdate();
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (VerifyException(ex))
                {
                    if (AppConfig.IsDevMode) Log.Warn("src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ");
                    else Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                }
                return false;
            }
        }

        /// <summary>
        /// CASCADE also drops every view and constraint that depends on the table.
        /// </summary>
        public static bool CascadeDropTable(string tableName)
        {
            try
            {
                Log.Info("Dropping Table '" + tableName + "' and it's dependents...");
                using (var session = GetSession())
                {
                    session.CreateSQLQuery("drop table if exists " + tableName + " CASCADE;").ExecuteUpdate();
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (VerifyException(ex))
                {
                    if (AppConfig.IsDevMode) Log.Warn("src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ");
                    else Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                }
                return false;
            }
        }
        /// <summary>
        /// Without CASCADE the drop fails, returning false, while other views depend on this one.
        /// </summary>
        public static bool DropView(string viewName)
        {
            try
            {
                Log.Info("Dropping View '" + viewName + "'...");
                using (var session = GetSession())
                {
                    session.CreateSQLQuery("drop view if exists " + viewName).ExecuteUpdate();
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (VerifyException(ex))
                {
                    if (AppConfig.IsDevMode) Log.Warn("src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ");
                    else Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                }
                return false;
            }
        }

        /// <summary>
        /// CASCADE also drops the views built on this one; recreating them is up to the caller.
        /// </summary>
        public static bool CascadeDropView(string viewName)
        {
            try
            {
                Log.Info("Dropping View '" + viewName + "' and it's dependents...");
                using (var session = GetSession())
                {
                    var count = session.CreateSQLQuery("drop view if exists " + viewName + " CASCADE;").ExecuteUpdate();
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (VerifyException(ex))
                {
                    if (AppConfig.IsDevMode) Log.Warn("src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ");
                    else Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                }
                return false;
            }
        }

        /// <summary>
        /// Takes the first row from information_schema.tables for the lowercased name across all
        /// schemas and treats any type other than VIEW as a table. Materialized views are not
        /// listed there, so they give false.
        /// </summary>
        public static bool CheckTableExists(string tableName)
        {
            try
            {
                using (var session = GetSession())
                {
                    string query = "select table_type from information_schema.tables where table_name = :tableName";
                    List<object> results = (List<object>)session.CreateSQLQuery(query).SetParameter("tableName", tableName.ToLower()).List<object>();
                    if (results.Count != 0 && results[0].ToString() != "VIEW")
                    {
                        Log.Info("Table Exist: " + tableName);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (VerifyException(ex))
                {
                    if (AppConfig.IsDevMode) Log.Warn("src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ");
                    else Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                }
            }
            return false;
        }

        public static bool CheckViewExistsInAllTypesOfViews(string viewName)
        {
            return CheckViewExists(viewName) || CheckMaterializedViewExists(viewName);
        }
        /// <summary>
        /// Reads the same first row as CheckTableExists but accepts only the VIEW type, so it is
        /// true for regular views only.
        /// </summary>
        public static bool CheckViewExists(string tableName)
        {
            try
            {
                using (var session = GetSession())
                {
                    string query = "select table_type from information_schema.tables where table_name = :tableName";
                    List<object> results = (List<object>)session.CreateSQLQuery(query).SetParameter("tableName", tableName.ToLower()).List<object>();
                    if (results.Count != 0 && results[0].ToString() == "VIEW")
                    {
                        Log.Info("View Exist: " + tableName);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (VerifyException(ex)) Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
            }
            return false;
        }
        /// <summary>
        /// Succeeds only when exactly one materialized view has the lowercased name; the same name
        /// in two schemas gives a count of 2 and false.
        /// </summary>
        public static bool CheckMaterializedViewExists(string viewName)
        {
            try
            {
                Log.Info("Checking Materialised View Existence '" + viewName + "'...");
                using (var session = GetSession())
                {
                    string query = "select count(*) from pg_class where relname = :viewName and relkind = 'm'";
                    long results = (long)session.CreateSQLQuery(query).SetParameter("viewName", viewName.ToLower()).UniqueResult();
                    if (results == 1)
                    {
                        Log.Info("MaterializedView Exist: " + viewName);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (VerifyException(ex)) Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
            }
            return false;
        }

        /// <summary>
        /// Returns false, without error, when the materialized view does not exist; otherwise it
        /// drops it with CASCADE, taking dependent views along.
        /// </summary>
        public static bool CascadDropMaterilaizedView(string viewName)
        {
            try
            {
                if (CheckMaterializedViewExists(viewName))
                {
                    Log.Info("Dropping Materialized View '" + viewName + "'...");
                    using (var session = GetSession())
                    {
                        session.CreateSQLQuery("drop materialized view " + viewName + " CASCADE;").ExecuteUpdate();
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                if (VerifyException(ex))
                {
                    if (AppConfig.IsDevMode) Log.Warn("src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ");
                    else Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                }
                return false;
            }
        }

        /// <summary>
        /// Without CASCADE the drop fails while other views depend on the materialized view, and
        /// false is returned.
        /// </summary>
        public static bool DropMaterilaizedView(string viewName)
        {
            try
            {
                if (CheckMaterializedViewExists(viewName))
                {
                    Log.Info("Dropping Materialized View '" + viewName + "'...");
                    using (var session = GetSession())
                    {
                        session.CreateSQLQuery("drop materialized view " + viewName).ExecuteUpdate();
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                if (VerifyException(ex))
                {
                    if (AppConfig.IsDevMode) Log.Warn("src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ");
                    else Zalmevan.Common.Utils.Log.Exception(ex, "src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(1) + " ", true);
                }
                return false;
            }
        }

        /// <summary>
        /// Materialized views for which a refresh was requested while one was already running; each
        /// such request is rerun after the running refresh ends.
        /// </summary>
        private static readonly ConcurrentHashSet<string> _pendingRefresh = new ConcurrentHashSet<string>();
        /// <summary>
        /// Cancellation sources of delayed retries waiting after a timed-out refresh, one per view;
        /// a newly started refresh cancels the waiting retry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CancellationTokenSource> _refreshCts = new ConcurrentDictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Runs a refresh only when no REFRESH MATERIALIZED VIEW for the view is running in the
        /// database, and returns true only when this call ran it successfully. If one is running,
        /// the request is queued in _pendingRefresh and false is returned, unless this call is
        /// itself a retry after a timeout, in which case it gives up. Example: call A starts
        /// refreshing v; call B finds A's query running, queues v and returns false; when A
        /// finishes, its finally sees v queued and schedules a background rerun.
        /// </summary>
        public static bool RefreshMaterializedView(string viewName, bool isConcurrently = false,bool retryForTimeout = false,bool isPreviousRequestTimedOut=false)
        {
            bool isSocketTimedOut = false;
            if (!PgsqlStatsRetriever.IsQueryRunningByPattern($"REFRESH MATERIALIZED VIEW%{viewName}%"))
            {
                try
                {
                    // A retry still waiting from an earlier timeout is cancelled, since this
                    // refresh replaces it.
                    if (_refreshCts.TryRemove(viewName, out var _cts))
                    {
                        _cts.Cancel();
                        _cts.Dispose();
                    }
                    // Cleared before the refresh starts, so only requests arriving during this
                    // refresh trigger a rerun.
                    _pendingRefresh.Remove(viewName);
                    Log.Info($"Started {(isConcurrently ? "CONCURRENT" : "")} refresh for {viewName}");
                    using (var session = GetSession())
                    {
                        session.CreateSQLQuery("REFRESH MATERIALIZED VIEW " + (isConcurrently ? "CONCURRENTLY " : "") + viewName).ExecuteUpdate();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, $"{(isConcurrently ? "CONCURRENT" : "")} refresh failed for {viewName}.");
                    var teex = ex?.InnerException?.InnerException;
                    // A socket timeout is recognized from the message of the exception two levels
                    // down; the flag decides whether the rerun waits first.
                    if (teex != null && teex.Message?.Contains("A connection attempt failed because the connected party did not properly respond after a period of time") == true)
                        isSocketTimedOut = true;

                }
                finally
                {
                    // Runs after success and after failure, so a queued request is honored either
                    // way.
                    if (_pendingRefresh.Contains(viewName))
                        CheckAndExecutePendingRefresh(viewName, isConcurrently, isSocketTimedOut, retryForTimeout);
                }
            }
            else
            {
                if (isPreviousRequestTimedOut)
                {
                    Log.Error($"Exiting Refresh Request for {viewName}, Since previous query timed out and still running in DB");
                    _pendingRefresh.Remove(viewName);
                    return false;
                }
                else
                {
                    _pendingRefresh.Add(viewName);
                    Log.Info($"{viewName} Refresh query already in progress. Current request has been queued and will run after active refresh completes.");
                }
            }
            return false;
        }
        /// <summary>
        /// Schedules the queued refresh on a background task and returns at once. After a timeout
        /// the rerun is dropped unless retryForTimeout is set, in which case it first waits ten
        /// minutes on a cancellable delay registered in _refreshCts. It then calls
        /// RefreshMaterializedView with isPreviousRequestTimedOut set to the timeout flag, so a
        /// retry that still finds the old query running gives up instead of queuing again. The
        /// outer catch only covers starting the task; errors inside are handled within it.
        /// </summary>
        private static void CheckAndExecutePendingRefresh(string viewName, bool isConcurrently,bool isQueryTimedOut,bool retryForTimeout)
        {
            try
            {
                Task.Run(async () =>
                {
                    try
                    {
                        if (isQueryTimedOut)
                        {
                            if (!retryForTimeout)
                            {
                                _pendingRefresh.Remove(viewName);
                                Log.Info($"Skipping retry for {viewName}.");
                                return;
                            }
                            Log.Info($"Waiting to execute Refresh query for {viewName}. Since the previous query is timedout");
                            var cts = new CancellationTokenSource();
                            _refreshCts[viewName] = cts;
                            // Cancelling the token, as RefreshMaterializedView does when a new
                            // refresh starts, ends the wait with an OperationCanceledException.
                            await Task.Delay(TimeSpan.FromMinutes(10), cts.Token);
                            if (_refreshCts.TryRemove(viewName, out var _cts))
                                _cts.Dispose();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Info($"Pending refresh cancelled for {viewName}, new refresh already started.");
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        return;
                    }
                    RefreshMaterializedView(viewName, isConcurrently,retryForTimeout,isQueryTimedOut);
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Serializes CreateView across threads; Monitor locks are re-entrant, so a view rebuild
        /// that calls CreateView again on the same thread does not block itself.
        /// </summary>
        static object lockObj = new object();
        /// <summary>
        /// If you call this method with the class type name then it will create views based on the @Persistent(ViewName=__) and @Sqlview(__)
        /// </summary>
        /// <param name="persisitentClass"></param>
        /// <param name="sqlString"></param>
        /// <returns></returns>
        public static bool CreateView(Type persisitentClass, string sqlString)
        {
            // The first attempt runs the view SQL without dropping an existing view. If it fails,
            // the views depending on the class's table are dropped, the SQL is rerun after
            // dropping any view of the same name, and the dependent views are rebuilt. The method
            // returns true only when the first attempt succeeds; the rebuild path returns false
            // whatever its outcome.
            lock (lockObj)
            {
                string viewName = PersistentManager.NHibernatePersistentManager.GetTableName(persisitentClass);
                try
                {
                    ExecuteViewSql(viewName, sqlString, false);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    Zalmevan.Common.Utils.Log.Info("Create view mapping class : " + persisitentClass.Name + "; View Name :" + viewName);

                    RebuildViewsOnTable(new() { persisitentClass },
                        () =>
                        {
                            Zalmevan.Common.Utils.Log.Info("Entered creation phase :" + viewName);
                            ExecuteViewSql(viewName, sqlString, true);

                        });
                }
            }
            return false;
        }

        /// <summary>
        /// A plain table carrying the view's name is dropped first, since CheckTableExists treats
        /// anything but a VIEW as a table; an existing view is dropped only when
        /// deleteViewIfAlreadyExist is true. sqlString must be the complete statement. The checks
        /// and drops open their own sessions; this session runs only the final statement.
        /// </summary>
        internal static void ExecuteViewSql(string viewName, string sqlString, bool deleteViewIfAlreadyExist)
        {
            using (var session = GetSession())
            {
                if (CheckTableExists(viewName)) DropTable(viewName);
                if (deleteViewIfAlreadyExist && CheckViewExists(viewName)) DropView(viewName);
                int result = session.CreateSQLQuery(sqlString).ExecuteUpdate();
                Log.Info($"result :{result}");
            }
        }

        /// <summary>
        /// Resolves each type's mapped table name and hands off to the name-based overload.
        /// </summary>
        public static bool RebuildViewsOnTable(List<Type> types, Action func)
        {
            try
            {
                List<string> tableNames = new();
                foreach (Type type in types)
                {
                    tableNames.Add(PersistentManager.NHibernatePersistentManager.GetTableName(type));
                }
                return RebuildViewsOnTable(tableNames, func);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Recreates one dropped view by name, choosing the generator by where the view comes from:
        /// names starting with joinedsubclass regenerate all joined-subclass views; classes in
        /// DynamicPersistentModelConfigs.allExcelBasedDpmInputs recreate from that configuration;
        /// classes with a DynamicTableMetaDataInfo record rebuild merged or intermediate views,
        /// other categories doing nothing; anything else finds the NHibernate mapping whose table
        /// name matches, with a 63-character truncated match as fallback, and invokes CreateView on
        /// the class named after the entity plus Map. Returns false on any exception.
        /// </summary>
        public static bool RebuildView(string view, bool allowRebuild = false)
        {
            try
            {
                string actualClassName = PersistentManager.NHibernatePersistentManager.GetClassForTableName(view);
                if (view.StartsWith("joinedsubclass")) new JoinedSubClassMappingSqlGenerator().CreateViewsForAllJoinedSubClasses();
                else if (DynamicPersistentModelConfigs.allExcelBasedDpmInputs.ContainsKey(actualClassName)) DynamicPersistentModelConfigs.RecreateViewDefinedInexcel(actualClassName);
                else
                {
                    var result = FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", actualClassName));
                    if (result != null)
                    {
                        if (result.dynamicPersistentModelCategory == DynamicPersistentModelCategory.MergedView)
                        {
                            DynamicPersistentModelHelper.RecreateViewOfMergePersistentModel(actualClassName, SqlJoinsEnum.leftOuterJoin, allowRebuild);
                        }
                        else if (result.dynamicPersistentModelCategory == DynamicPersistentModelCategory.IntermediateView)
                        {
                            try
                            {
                                IntermediateViewGenerator.RecreateViewOfIntermediatePersistentModel(actualClassName, allowRebuild: allowRebuild);
                            }
                            catch (Exception eex)
                            {
                                Log.Error($"Failed to recreate intermediate view {view}");
                                Log.Exception(eex);
                            }
                        }
                    }
                    else
                    {
                        PersistentClass? classType = PersistentManager.NHibernatePersistentManager.GetConfiguration().ClassMappings.FirstOrDefault(x => x.Table.Name.Equals(view, StringComparison.OrdinalIgnoreCase));
                        if (classType == null)
                        {
                            classType = PersistentManager.NHibernatePersistentManager.GetConfiguration().ClassMappings.FirstOrDefault(x => x.Table.Name.Length > 63 && x.Table.Name.Substring(0, 63).Equals(view, StringComparison.OrdinalIgnoreCase));
                            if (classType != null)
                            {
                                Log.Error("Found mapping class for view when it is trimmed to 63 chars. View : " + view);
                                Log.Error("Need to trim view chars limit to 63");
                            }
                        }
                        // Example: entity name A.B.Foo becomes A.B.FooMap and then FooMap, the
                        // short name passed on to CreateViewInCode. If no mapping matched,
                        // classType is null and the exception raised here ends in the catch with
                        // false.
                        string mapperClassName = classType.EntityName + "Map";
                        mapperClassName = mapperClassName.Substring(mapperClassName.LastIndexOf('.') + 1);
                        CreateViewInCode(mapperClassName);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }


        /// <summary>
        /// Drops the views depending on each table, runs func while they are gone, then rebuilds
        /// them. Views of the table named last are rebuilt first, because iterating a Stack returns
        /// the last pushed list first, and within each list parents come before children.
        /// trackCompleted collects each successfully rebuilt view and can be passed in to
        /// accumulate across calls. If func throws, the dropped views are not rebuilt and false is
        /// returned.
        /// </summary>
        public static bool RebuildViewsOnTable(List<string> tableNames, Action func, HashSet<string> trackCompleted = null)
        {
            try
            {
                Stack<List<string>> tableDependentViews = new();
                if (trackCompleted == null)
                    trackCompleted = new HashSet<string>();
                foreach (string tableName in tableNames)
                {
                    tableDependentViews.Push(DropDependentViewsOnTable(tableName));
                }
                func();
                foreach (List<string> dependentViews in tableDependentViews)
                {
                    foreach (string view in dependentViews)
                    {
                        if (RebuildView(view)) trackCompleted.Add(view);
                    }
                }
                Log.Info("Recreation of Normal views Completed");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

        }
        /// <summary>
        /// Resolves the mapper type by name and invokes its public CreateView method with no
        /// instance, so that method must be static and return bool. For a method with parameters
        /// every argument is Type.Missing, which makes reflection use each parameter's default
        /// value, so all of them must be optional.
        /// </summary>
        public static bool CreateViewInCode(string mapperClassName)
        {
            //actual-implementational view creation, 
            // gets triggred when it's not present in any of the above mentioned category---

            Type mapperClassType = ReportConfigCache.GetPersistentModelType(mapperClassName, true);
            var viewCreationMethod = mapperClassType.GetMethod($"{nameof(CreateView)}");
            //handling HPM views which take arguments
            int viewCreationMethodArgsCount = viewCreationMethod!.GetParameters().Length;
            var argValues = new object[viewCreationMethodArgsCount];
            bool viewCreationStatus = false;
            if (viewCreationMethodArgsCount > 0)
            {
                for (int p = 0; p < viewCreationMethodArgsCount; p++)
                {
                    argValues[p] = Type.Missing;
                }
                viewCreationStatus =
                    (bool)viewCreationMethod!.Invoke(null, argValues);

            }
            else
            {
                viewCreationStatus =
                    (bool)viewCreationMethod!.Invoke(null, null);
            }
            Log.Info($"mapperClassName: {mapperClassName}, viewCreationStatus: {viewCreationStatus}");
            return viewCreationStatus;
        }
        /// <summary>
        /// Drops the nested dependents of a table in the children-first order
        /// GetNestedDependentViewsOnTable returns, using the materialized or plain drop according
        /// to pg_class.relkind. The drops do not cascade, so that order is what lets each drop
        /// succeed. The list is then reversed to parents first, the order RebuildViewsOnTable
        /// recreates them in.
        /// </summary>
        public static List<string> DropDependentViewsOnTable(string tName)
        {
            List<string> dependentViews = GetNestedDependentViewsOnTable(tName).ToList();
            foreach (string view in dependentViews)
            {
                using (var session = GetSession())
                {
                    if (session.CreateSQLQuery("SELECT relkind FROM pg_class WHERE relname = :viewName").SetParameter("viewName", view).UniqueResult<char>().Equals('m'))
                        DropMaterilaizedView(view);
                    else
                        DropView(view);
                }
            }
            dependentViews.Reverse();
            //dependentViews is in order of (t --> v1 --> v2 --> v3) so reversed is taken due to views needs to be dropped in the sequence of (v3 --> v2 --> v1 )
            return dependentViews;
        }
        /// <summary>
        /// Finds views and materialized views whose rewrite rule depends normally on the given
        /// relation, excluding the relation itself. tableName goes into the SQL inside a
        /// to_regclass literal, and to_regclass returns null for an unknown name, so an unknown
        /// table gives an empty list rather than an error.
        /// </summary>
        public static IList<string> GetDependentViewsOnTable(string tableName)
        {
            string sqlString = $"SELECT distinct (v.relname) AS view FROM pg_depend AS d JOIN pg_rewrite AS r "+
                " ON r.oid = d.objid  JOIN pg_class AS v ON v.oid = r.ev_class "+
                $"WHERE (v.relkind = 'v' or v.relkind = 'm')  "+ 
                $" AND d.classid =to_regclass( 'pg_rewrite') AND d.refclassid =to_regclass('pg_class') AND d.deptype = 'n' AND d.refobjid = to_regclass('{tableName}') and v.oid !=d.refobjid ";
            using (var session = GetSession())
            {
                IList<string> names = session.CreateSQLQuery(sqlString).List<string>();
                return names;

            }
        }

        /// <summary>
        /// Walks dependents level by level starting from the table, appending each newly found
        /// view; a view found again is moved to the end so it stays after every view it depends on,
        /// and i steps back when the moved entry sat before it. The table is then removed and the
        /// list reversed, so children come first. Example: if t yields [v2, v1] and v1 yields v2,
        /// the list goes [t, v2, v1], v2 moves to give [t, v1, v2], and the result is [v2, v1].
        /// </summary>
        public static IList<string> GetNestedDependentViewsOnTable(string tableName)
        {
            // fetch dependent views recursively of views  on a table

            List<string> dependents = new()
            {
                tableName
            };
            for (int i = 0; i < dependents.Count; i++)
            {
                IList<string> ndependents = GetDependentViewsOnTable(dependents[i]);
                if (ndependents.Count > 0)
                {
                    foreach (string dep in ndependents)
                    {
                        if (!dependents.Contains(dep))
                        {
                            dependents.Add(dep);
                        }
                        else
                        {
                            /*
                             * There are situation where multiple views depends on the same parent view,
                             * Solution is remove duplicate view and add again so that among multiple dependents list can have this dependent after it's direct parent
                             * And also it's index position shifted towards ending so view created sequence is matching with <parent-> child> order
                             */
                            int previousIndex = dependents.FindIndex(dep.Equals);
                            dependents.Remove(dep);
                            dependents.Add(dep);
                            if (previousIndex < i)
                            {
                                i--;// as an element is removed in list, index of i shifted back by one positon
                            }
                        }
                    }
                }
            }
            dependents.Remove(tableName);
            //actual dependents is in order of (t --> v1 --> v2 --> v3) so reversed is taken due to views needs to be created in the sequence of (v3 --> v2 --> v1 )
            dependents.Reverse();
            return dependents;

        }

        /// <summary>
        /// Counts views and materialized views whose rewrite rule references the given column of
        /// the table, returning true for at least one. Both names go into the SQL as given and
        /// attname is compared exactly, so the column name must be written as stored.
        /// </summary>
        public static bool IsViewsDependentOnColumns(string tName, string column)
        {
            string sqlString = $"SELECT count(v.oid) AS view FROM pg_attribute AS a " +
                $" JOIN pg_depend AS d ON d.refobjsubid = a.attnum AND d.refobjid = a.attrelid JOIN pg_rewrite AS r "+
                " ON r.oid = d.objid JOIN pg_class AS v " +
                $" ON v.oid = r.ev_class WHERE(v.relkind = 'v' or v.relkind = 'm')  AND d.classid = to_regclass('pg_rewrite') " +
                $" AND d.refclassid = to_regclass('pg_class') " +
                $"AND d.deptype = 'n'   AND a.attrelid = to_regclass('{tName}') AND a.attname = '{column}'";
            using (var session = GetSession())
            {
                long u = session.CreateSQLQuery(sqlString).UniqueResult<long>();
                bool isDependent = u > 0;
                return isDependent;
            }
        }

        /// <summary>
        /// condition is appended to the WHERE clause as raw SQL; tableName is bound as a parameter
        /// but, unlike most lookups here, is not lowercased.
        /// </summary>
        public static IList<string> GetColumnsMatchingCondition(string tableName, string condition)
        {
            string sqlString = "SELECT column_name from information_schema.columns where table_name = " +
                ":tableName AND  " + condition;
            using (var session = GetSession())
            {
                IList<string> columnNames = session.CreateSQLQuery(sqlString).SetParameter("tableName", tableName).List<string>();
                return columnNames;
            }
        }

        /// <summary>
        /// Opens its own Npgsql connection outside NHibernate and executes the query with
        /// CommandBehavior.SchemaOnly, so only column names and CLR types come back, no rows. A
        /// repeated column name makes Dictionary.Add throw, and the entries collected before it are
        /// returned.
        /// </summary>
        public static Dictionary<string, System.Type> GetQueryMetadata(string query)
        {
            var dictionary = new Dictionary<string, System.Type>();

            try
            {
                using (var connection = new NpgsqlConnection(PgsqlManager.GetConnectionString()))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = query;

                        using (var reader = command.ExecuteReader(System.Data.CommandBehavior.SchemaOnly))
                        {
                            DataTable schema = reader.GetSchemaTable();
                            foreach (DataRow row in schema.Rows)
                            {
                                string columnName = row["ColumnName"].ToString();
                                System.Type columnDataType = (System.Type)row["DataType"];
                                dictionary.Add(columnName, columnDataType);
                            }
                            return dictionary;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return dictionary;
        }

        /// <summary>
        /// Creates aliasName with tableName's structure, including defaults, constraints and
        /// indexes through LIKE ... INCLUDING ALL, then copies the rows, optionally filtered by
        /// conditionClause. No transaction is opened, so if the copy fails the new table stays in
        /// place and false is returned.
        /// </summary>
        public static bool CloneTable(string tableName, string aliasName, string conditionClause = null)
        {
            try
            {
                using (var session = GetSession())
                {
                    string cloneTableStructureQuery = $"CREATE TABLE {aliasName} (LIKE {tableName} INCLUDING ALL)";
                    string cloneTableWithDataQury = "INSERT INTO " + aliasName + " SELECT * FROM " + tableName;

                    if (!string.IsNullOrEmpty(conditionClause))
                        cloneTableWithDataQury = cloneTableWithDataQury + " WHERE " + conditionClause;
                    var out1 = session.CreateSQLQuery(cloneTableStructureQuery).ExecuteUpdate();

                    var out2 = session.CreateSQLQuery(cloneTableWithDataQury).ExecuteUpdate();

                    Log.Enabled("Successfully cloned table : " + tableName);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error occured while cloning table " + tableName);
            }
            return false;
        }

        /// <summary>
        /// Per view type, maps an attribute name to the class whose table supplies that column;
        /// filled lazily by GetSourceClassForAttributeInView.
        /// </summary>
        static Dictionary<Type, Dictionary<string, Type>> attributeSource = new Dictionary<Type, Dictionary<string, Type>>();
        /// <summary>
        /// On a cache miss for the view or the attribute it reads
        /// information_schema.view_column_usage for the view, maps each source table to its class
        /// through MetadataCollector and each column to the property whose underscore-case name
        /// equals it, and replaces the view's whole map. An attribute with no source is never
        /// stored, so asking for it again repeats the query. Returns null when no source is found.
        /// </summary>
        public static Type? GetSourceClassForAttributeInView(Type viewType, string attributeName)
        {
            if (!attributeSource.ContainsKey(viewType) || !(attributeSource[viewType].ContainsKey(attributeName)))
            {
                //fill this tableName Vs ClassType dictionary, whenver this method triggers
                string tableName = PersistentManager.NHibernatePersistentManager.GetTableName(viewType);//table name aas view name works for view tables

                using (var session = GetSession())
                {
                    string sqlString = " SELECT table_name ,column_name  FROM information_schema.view_column_usage " + "WHERE view_name = :viewName";
                    IList<object[]> tableDetails = session.CreateSQLQuery(sqlString).SetParameter("viewName", tableName).List<object[]>();
                    Dictionary<string, Type> attrSource = new Dictionary<string, Type>();
                    foreach (object[] row in tableDetails)
                    {
                        if (MetadataCollector.tableNameToClassType.ContainsKey(row[0].ToString()))
                        {
                            Type type = MetadataCollector.tableNameToClassType[row[0].ToString()];
                            string? attributeNameinSourceClass = type.GetProperties().
                                Where(col => (StringUtil.CamelCaseToUnderscroreCase(col.Name)).Equals(row[1].ToString()))?.FirstOrDefault()?.Name;
                            // When several source tables supply a column for the same attribute,
                            // the last row read wins.
                            if (attributeNameinSourceClass != null) attrSource[attributeNameinSourceClass] = type;
                        }
                    }
                    attributeSource[viewType] = attrSource;
                }

            }

            if (attributeSource.ContainsKey(viewType) && attributeSource[viewType].ContainsKey(attributeName))
                return attributeSource[viewType][attributeName];
            else
                return null;
        }

        /// <summary>
        /// Empties the table with TRUNCATE; the name is inserted as given.
        /// </summary>
        public static bool TruncateTable(string tableName)
        {
            try
            {
                using (var session = GetSession())
                {
                    string queryString = "TRUNCATE TABLE " + tableName;
                    var output = session.CreateSQLQuery(queryString).ExecuteUpdate();
                    Log.Info($"Query:{queryString}. Response:{output}");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// No transaction is opened, which PostgreSQL requires for REINDEX CONCURRENTLY; retries
        /// come from DbSafeExecutor.
        /// </summary>
        public static bool ReIndex(string indexName, bool concurrently = false)
        {
            return DbSafeExecutor.ExecuteIndexCreationWithRetry(indexName, () =>
            {
                using (var session = GetSession())
                {
                    string queryString = "REINDEX INDEX " + (concurrently ? "CONCURRENTLY " : "") + indexName;
                    var output = session.CreateSQLQuery(queryString).ExecuteUpdate();
                    Log.Info($"Query:{queryString}. Response:{output}");
                }
                return true;
            });
        }

        /// <summary>
        /// Removes all the duplicate rows using matching values of columns from given table.
        /// </summary>
        /// <returns>Return true or false based on whether duplicate removed or not</returns>
        public static bool RemoveDuplicates(string tName, List<string> columns)
        {
            // Self-join delete: among rows equal on all listed columns, every row whose ctid is
            // larger than another row's is deleted, leaving the one with the smallest ctid.
            // Example: three equal rows at ctids (0,1), (0,5) and (2,3) keep (0,1). NULLs never
            // compare equal, so such rows are not treated as duplicates, and an empty column list
            // deletes every row but the one with the smallest ctid. Returns true even when nothing
            // was deleted.
            try
            {
                string query = $"DELETE FROM {tName} T1 USING {tName} T2 WHERE T1.ctid > T2.ctid"; //ctid stands for current tuple identifier. Consider it as a unique id of tuple in table.
                foreach (string const_column in columns)
                {
                    query = query + " AND T1." + const_column + " = T2." + const_column;
                }
                //dynamically creates query
                using (var session = GetSession())
                {
                    int rows = session.CreateSQLQuery(query).ExecuteUpdate();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Removes foreign table rows that are not associated with any row in reference table for the specified column(s).
        /// </summary>
        /// <param name="targetTable">Table name from wherer rows should be removed</param>
        /// <param name="targetColumns"> column names from target table to chekc rows are foreign or not(can be multiple) </param>
        /// <param name="referenceTable"> table name where wherevr check should be done</param>
        /// <param name="referenceColumns">column name from reference table to check values are compatible (can be multiple)</param>
        public static bool RemoveOrphanedRows(string targetTable, string[] targetColumns, string referenceTable, string[] referenceColumns)
        {
            // Deletes target rows that have no matching reference row, pairing targetColumns[i]
            // with referenceColumns[i], so referenceColumns must be at least as long as
            // targetColumns. A target row with NULL in a paired column never finds a match and is
            // therefore deleted. Names go into the SQL as given.
            try
            {
                string joinCondition = string.Join(" AND ", targetColumns.Select((targetColumn, i) =>
                    $"T2.{referenceColumns[i]} = T1.{targetColumn}"));

                string query = $@"DELETE FROM {targetTable} T1 
                        WHERE NOT EXISTS (SELECT 1 FROM {referenceTable} T2 WHERE {joinCondition});";
                using (var session = GetSession())
                {
                    int rows = session.CreateSQLQuery(query).ExecuteUpdate();
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }

        }
        /// <summary>
        /// Logs the runtime type name and, only in debug or dev mode, the serialized object; for a
        /// list that is the list's type. Any failure, including a null obj, is logged as an error
        /// rather than thrown.
        /// </summary>
        static void LogDataObject<T>(T obj)
        {
            try
            {
                Log.Info(obj.GetType().Name);
                if (AppConfig.IsDebugMode || AppConfig.IsDevMode) Log.Enabled(obj?.ToJsonString());
            }
            catch (Exception e)
            {
                Log.Error(obj?.GetType() + " : " + e.Message);
            }
        }

        /// <summary>
        /// Classifies every inner exception of a flattened AggregateException, so each one gets its
        /// side effects, and returns true only if all of them would be logged; an aggregate with no
        /// inner exceptions gives true. Other exceptions go straight to VerifyException.
        /// </summary>
        public static bool VerifyExceptionSafe(Exception exception, bool dontLogDuplicateKeyException = false, object objects = null, bool isBulkObj = false)
        {
            if (exception is AggregateException aggregateException)
            {
                bool shouldLogEx = true;
                foreach (var ex in aggregateException.Flatten().InnerExceptions)
                {
                    bool currentVal = Zalmevan.ProductCore.Persistence.DBService.VerifyException(ex, dontLogDuplicateKeyException, objects, isBulkObj);
                    shouldLogEx &= currentVal;
                }
                return shouldLogEx;
            }
            return Zalmevan.ProductCore.Persistence.DBService.VerifyException(exception, dontLogDuplicateKeyException, objects, isBulkObj);
        }

        /// <summary>
        /// Classifies a failed database operation, triggers side effects and returns whether the
        /// caller should log it in detail, which happens only in debug mode and not for a duplicate
        /// key. Only a PostgresException that is the direct inner exception is classified: SQL
        /// state class XX goes to the corruption handler and 23505, a unique violation, is marked
        /// not to log. A SocketException on the exception itself sets isOnError, and an inner
        /// message containing 22001, a string too long for its column, starts a scan of the objects
        /// for oversized strings. Example: 23505 in debug mode gives false; 23503 gives true in
        /// debug mode and false otherwise.
        /// </summary>
        public static bool VerifyException(Exception exception, bool dontLogDuplicateKeyException = false, object objects = null, bool isBulkObj = false)
        {
            bool shouldLogEx = true;

            // Basic Exception Classification
            if (exception.InnerException is PostgresException)
            {
                PostgresException npgsqlEx = (PostgresException)exception.InnerException;
                if (npgsqlEx.SqlState.StartsWith("XX")) //'XX' indicates Database file Corruption scenario
                {
                    AutoDebugger.CorruptionHandler(exception);
                }
                // A unique violation's message is logged briefly unless
                // dontLogDuplicateKeyException is set; every other classified PostgreSQL error's
                // message is logged this way unconditionally.
                if (npgsqlEx.SqlState.EqualsAnyOf("23505"))
                {
                    shouldLogEx = false;
                    if (!dontLogDuplicateKeyException) Log.Enabled("src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(2) + " " + npgsqlEx.MessageText);
                }
                else
                {
                    Log.Enabled("src:" + Zalmevan.Common.Utils.Log.GetMethodInfo(2) + " " + npgsqlEx.MessageText);
                }
            }

            // global error - to invalidate bulk db op!
            if (exception is System.Net.Sockets.SocketException)
                isOnError = true;


            // Check if exception is caused for string matching the length set in database schema
            if (exception.InnerException != null && exception.InnerException.Message.Contains("22001"))
            {
                // Get the largest string property from model class and log 
                if (isBulkObj)
                {
                    // With isBulkObj true, objects must be a non-null IEnumerable or this foreach
                    // throws out of VerifyException.
                    foreach (var obj in (IEnumerable)objects)
                    {
                        GetLargerSizedStringProperty(obj);
                    }
                }
                else
                {
                    GetLargerSizedStringProperty(objects);
                }
            }
            return shouldLogEx && AppConfig.IsDebugMode;
        }

        /// <summary>
        /// For each mapped property and identifier, finds its SQL type, caching it in
        /// AttributesCache for attributes with a non-zero id, and for string columns with a
        /// declared length of 0 records and logs any value longer than 255 characters. Errors are
        /// logged, not thrown.
        /// </summary>
        private static void GetLargerSizedStringProperty(object obj)
        {
            try
            {
                Type objType = obj.GetType();
                List<string> propertyNames = PersistentManager.NHibernatePersistentManager.GetProperties(objType)
                .Concat(PersistentManager.NHibernatePersistentManager.GetIdProperties(objType)).ToList();

                foreach (string propertyName in propertyNames)
                {
                    Attributes attrributeData = AttributesCache.GetAttributeInfoByName(objType.FullName, propertyName);
                    if (attrributeData.sqlType == null)
                    {
                        attrributeData.sqlType = PersistentManager.NHibernatePersistentManager.GetSqlTypeForProperty(objType, propertyName);
                        if (attrributeData.attributeId != 0) //Not cache non data model attributes.
                            AttributesCache.SetAttributeInfoByName(objType.FullName, attrributeData.attributeName, attrributeData);
                    }

                    if (attrributeData.sqlType?.DbType == System.Data.DbType.String && attrributeData.sqlType.Length == 0)
                    {
                        object propertyValue = objType.GetProperty(propertyName).GetValue(obj);
                        // Example: a 300-character value in such a column is reported, a
                        // 255-character one is not.
                        if (propertyValue?.ToString().Length > 255)
                        {
                            DataDiscoveryHandler.SaveDiscoveredData(objType.ToString(), propertyName, Purpose.AddProductSupport, ProductName.ADMP.ToString(), FeatureName.ADMPStringLimitExceeded.ToString());
                            Log.Info($"String length greater than 255, property: {propertyName}, Type: {objType}, Value : {propertyValue}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Clears the shared error flag; the write helpers call it after a successful commit.
        /// </summary>
        public static void PostSuccessfulDbOperation()
        {
            isOnError = false;
        }
        /// <summary>
        /// Rewrites objectClass values in ObjectClassToFilter, one HQL update per dictionary entry,
        /// each run on its own without a transaction. Entries run in dictionary order, so chained
        /// renames such as a to b and b to c depend on that order.
        /// </summary>
        public static void UpdateCustomizedPersistence(Dictionary<string, string> entityCollection)
        {
            using (var newSession = GetSession())
            {
                foreach (var entity in entityCollection)
                {
                    newSession.CreateQuery("update ObjectClassToFilter set objectClass = :newObjectType where objectClass = :oldObjectType")
                    .SetParameter("newObjectType", entity.Value)
                    .SetParameter("oldObjectType", entity.Key)
                    .ExecuteUpdate();
                }
            }
        }

        /// <summary>
        /// Loads a CSV file with a server-side COPY into the table mapped for tableType; the
        /// tableName argument is replaced by that mapped name. The path is read by the database
        /// server process, not by this application, and single quotes in it are doubled for the SQL
        /// literal. No column list is given, so the file's fields must follow the table's column
        /// order.
        /// </summary>
        public static bool BulkStreamWriter(string filepath, string tableName, Type tableType)
        {
            tableName = PersistentManager.NHibernatePersistentManager.GetTableName(tableType);
            // The delimiter character itself is embedded in the E'...' literal of the COPY
            // statement.
            char delimiter = '\x07';
            try
            {
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
                {
                    var persister = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(tableType) as AbstractEntityPersister;

                    var session_conn = (NpgsqlConnection)session.Connection;

                    using (NpgsqlCommand cmd = new($"COPY {tableName} FROM '{filepath.Replace("'", "''")}' WITH (FORMAT CSV, DELIMITER E'{delimiter}')", session_conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    Log.Info("CSV to table dump success for" + tableName);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("CSV to table dump failed for " + tableName + " :  " + ex.ToJsonString());
            }
            return false;
        }

        /// <summary>
        /// Upserts a CSV file through a staging table: it creates an empty temporary table with the
        /// target's columns, COPYs the file with its header row into it, then inserts into the
        /// target with ON CONFLICT on the identifier columns, updating every other column from
        /// EXCLUDED. Property names are converted to underscore case and must equal the column
        /// names. Errors are logged, not thrown.
        /// </summary>
        public static void InsertAuditProcessTableUsingCSV(string filepath, Type tableType)
        {
            try
            {
                char delimiter = '\x07';
                var tableName = PersistentManager.NHibernatePersistentManager.GetTableName(tableType);

                // The N format gives 32 hex digits without dashes, so the name is a valid unquoted
                // identifier unique to this call.
                var tempTableName = $"staging_{Guid.NewGuid():N}";
                var idProps = PersistentManager.NHibernatePersistentManager.GetIdProperties(tableType).ToList();
                idProps = idProps.Select(x => StringUtil.CamelCaseToUnderscroreCase(x)).ToList();
                var properties = PersistentManager.NHibernatePersistentManager.GetProperties(tableType).ToList();
                properties = properties.Select(x => StringUtil.CamelCaseToUnderscroreCase(x)).ToList();
                // Non-identifier columns first, then identifier columns not already listed; the
                // same list is used in both the INSERT and the SELECT so the columns line up.
                var combinedKey = properties.Union(idProps).ToList();
                string onDuplicateKeyUpdate = string.Empty;

                // Example: properties name and size give name = EXCLUDED.name, size=EXCLUDED.size.
                foreach (var property in properties)
                {
                    if (onDuplicateKeyUpdate == string.Empty)
                    {
                        onDuplicateKeyUpdate = property + " = EXCLUDED." + property;
                    }
                    else
                    {
                        onDuplicateKeyUpdate = onDuplicateKeyUpdate + ", " + property + "=EXCLUDED." + property;
                    }
                };

                using (ISession session = GetSession())
                {
                    var persister = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(tableType) as AbstractEntityPersister;
                    var session_conn = (NpgsqlConnection)session.Connection;
                    // LIMIT 0 copies the column structure without any rows; the temporary table is
                    // not dropped here and lasts as long as the session's database connection.
                    var queryString = $@"
                                CREATE TEMP TABLE {tempTableName} AS
                                SELECT * FROM {tableName} LIMIT 0;";

                    using (NpgsqlCommand cmd = new NpgsqlCommand(queryString, session_conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    //COPY table
                    var queryString2 = $"COPY {tempTableName} FROM '{filepath.Replace("'", "''")}' WITH (FORMAT CSV, DELIMITER E'{delimiter}', HEADER true);";
                    using (NpgsqlCommand cmd = new NpgsqlCommand(queryString2, session_conn))
                    {
                        cmd.ExecuteNonQuery();
                    }


                    // ON CONFLICT needs a unique index or constraint on exactly the identifier
                    // columns, or PostgreSQL rejects the statement.
                    var queryString3 = $@" INSERT INTO {tableName} ({combinedKey.Join(",")})
                                SELECT {combinedKey.Join(",")} value FROM {tempTableName}
                                ON CONFLICT ({idProps.Join(",")}) DO UPDATE
                                SET {onDuplicateKeyUpdate}";
                    using (NpgsqlCommand cmd = new NpgsqlCommand(queryString3, session_conn))
                    {
                        cmd.ExecuteNonQuery();
                    }


                }
            }
            catch (Exception ex)
            {
                Log.Error("CSV to table dump failed " + tableType.Name + " Error : " + ex.ToJsonString());
            }

        }

        /// <summary>
        /// Counts the rows of one partition; partitionId is a long, so it enters the SQL as a
        /// number. Convert.ToInt32 throws OverflowException for a count beyond the int range, and
        /// nothing is caught here.
        /// </summary>
        public static int GetTotalRowsCount(string tableName, long partitionId)
        {
            using (ISession session = GetSession())
            {
                var query =
                    $@"SELECT COUNT(*)
                            FROM {tableName}
                            WHERE partition_id = {partitionId}";
                int totalRowCount = Convert.ToInt32(session.CreateSQLQuery(query).UniqueResult());

                return totalRowCount;
            }
        }

        /// <summary>
        /// Determines the state of a given entity based on NH's default save/update event listener.
        /// This aligns the entity state evaluation with NH's internal upsert logic.
        /// </summary>
        /// <param name="entity">The entity to evaluate.</param>
        /// <param name="session">The current Hibernate session.</param>
        /// <returns>An enum representing the entity state: Transient, Detached, Persistent, Deleted.</returns>
        public static NHibernate.Event.Default.EntityState GetEntityState(object entity, ISession session)
        {
            // Reproduces NHibernate's own save-or-update state decision: the entity is unproxied
            // and reassociated, then an entry in the session's persistence context means
            // Persistent, or Deleted when that entry is marked deleted. Without an entry,
            // ForeignKeys.IsTransientSlow decides between Transient and Detached. The session must
            // implement IEventSource for the cast to succeed.
            var @event = new SaveOrUpdateEvent(null, entity, (IEventSource)session);

            var requestEntity = @event.Entity = session.GetSessionImplementation().PersistenceContext.UnproxyAndReassociate(entity);

            var entry = session.GetSessionImplementation().PersistenceContext.GetEntry(requestEntity);
            if (entry != null)
            {
                if (entry.Status != NHibernate.Engine.Status.Deleted)
                {
                    return NHibernate.Event.Default.EntityState.Persistent;
                }
                else
                {
                    return NHibernate.Event.Default.EntityState.Deleted;
                }
            }

            bool? assumedTransient = null;
            bool isTransient = assumedTransient.HasValue
                ? ForeignKeys.IsTransientFast(@event.EntityName, entity, session.GetSessionImplementation()) ?? assumedTransient.Value
                : ForeignKeys.IsTransientSlow(@event.EntityName, entity, session.GetSessionImplementation());

            if (isTransient)
            {
                return NHibernate.Event.Default.EntityState.Transient;
            }

            return NHibernate.Event.Default.EntityState.Detached;
        }

        /// <summary>
        /// Lists the tables and views referenced by the given view's rewrite rule, excluding the
        /// view itself; the name is compared exactly, so it must be the stored name, which
        /// PostgreSQL keeps in lowercase for unquoted identifiers.
        /// </summary>
        public static List<string> GetParentTablesOrViews(string viewName)
        {
            List<string> parentTables;
            using (var session = GetSession())
            {
                string query = "SELECT distinct c2.relname AS parent_table_or_view FROM pg_depend d JOIN pg_rewrite r ON d.objid = r.oid JOIN pg_class c1 ON r.ev_class = c1.oid JOIN pg_class c2 ON d.refobjid = c2.oid WHERE c1.relname = :viewName and c2.relname != c1.relname;";
                parentTables = (List<string>)session.CreateSQLQuery(query).SetParameter("viewName", viewName).List<string>();
            }
            return parentTables;

        }
    }

}
