/*
 * Wraps an NHibernate SessionImpl behind ISession, forwarding nearly every member to it and adding
 * connection handling around some of them. Read-style entry points call CheckAndDisConnect, which
 * drops the connection unless flag is set or CancelQueryDictionary.checkAccess allows it. These
 * are the criteria and QueryOver builders, multi-queries, and query strings without a write
 * keyword. Write-style entry points call CheckAndConnect, which reconnects and sets flag. These
 * are Save, Update, Delete and Persist with their async forms, plus query strings with a write
 * keyword. Once flag is true, later CheckAndDisConnect and CheckAndCancel calls do nothing until
 * setFlag(false) clears it. Dispose nulls sessionImpl, so after it most forwarding members throw
 * NullReferenceException.
 */
using NHibernate;
using NHibernate.Type;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using NHibernate.Engine;
using NHibernate.Stat;
using System.Collections.Generic;
using System;
using NHibernate.Impl;
using System.Threading.Tasks;
using System.Threading;
using NHibernate.Linq;

namespace Zalmevan.ProductCore.Persistence
{
    public class CustomISessionImpl : ISession
    {

        /// <summary>
        /// Guards flag, isDisposed and isCancelTrigered inside the connect, disconnect, cancel,
        /// flag accessor and Dispose methods. Each instance has its own lock, so it only serializes
        /// calls made on the same wrapper.
        /// </summary>
        private readonly object lockObject;
        /// <summary>
        /// Set true by every successful CheckAndConnect and cleared in this class only through
        /// setFlag(false). While it is true, CheckAndDisConnect and CheckAndCancel leave the
        /// session alone, so a single write keeps the connection open for later reads.
        /// </summary>
        bool flag = false;
        /// <summary>
        /// Set by Dispose right after sessionImpl is nulled. CheckAndDisConnect and CheckAndCancel
        /// test it before touching sessionImpl.
        /// </summary>
        public bool isDisposed = false;
        /// <summary>
        /// Set only by the parameterless BeginTransaction, and this class never clears it.
        /// BeginTransaction(IsolationLevel) and TempCreateSqlQuert open transactions without
        /// setting it.
        /// </summary>
        public bool isActiveTransaction = false;


        /// <summary>
        /// The inner session that every forwarding member calls; it becomes null after a successful
        /// Dispose.
        /// </summary>
        public SessionImpl sessionImpl;
        /// <summary>
        /// Becomes true when CheckAndDisConnect disconnects or CheckAndCancel cancels, and false
        /// again after a successful CheckAndConnect. Dispose only reads it, to log a message.
        /// </summary>
        public virtual bool isCancelTrigered { get; private set; }

        /// <summary>
        /// There is no null check, so a null tempSessionImpl makes most members throw
        /// NullReferenceException on first use.
        /// </summary>
        public CustomISessionImpl(SessionImpl tempSessionImpl)
        {
            lockObject = new object();
            sessionImpl = tempSessionImpl;
        }

        /// <summary>
        /// Reports Poco regardless of the inner session's mode.
        /// </summary>
        public EntityMode ActiveEntityMode => EntityMode.Poco;

        public CacheMode CacheMode { get => sessionImpl.CacheMode; set => sessionImpl.CacheMode = value; }
        public IDbConnection Connection => sessionImpl.Connection;

        /// <summary>
        /// Unlike CheckAndDisConnect, this disconnects whenever checkAccess(null) is false and the
        /// session is connected, even while flag is true. It does not set isCancelTrigered or catch
        /// exceptions. If checkAccess returns false after Dispose, IsConnected throws because
        /// sessionImpl is null.
        /// </summary>
        public void checkAccess()
        {
            lock (lockObject)
            {
                if (!CancelQueryDictionary.checkAccess(null))
                {
                    if (IsConnected)
                        Disconnect();
                }
            }
        }

        /// <summary>
        /// This overload forwards without CheckAndDisConnect, unlike the other CreateCriteria
        /// overloads, so it never drops the connection.
        /// </summary>
        public ICriteria CreateCriteria(string entityName)
        {
            return sessionImpl.CreateCriteria(entityName);
        }

        public ICriteria CreateCriteria(System.Type persistentClass)
        {
            // The disconnect, when it happens, occurs before the criteria is created, so the
            // returned criteria starts out on a disconnected session.
            CheckAndDisConnect();
            return sessionImpl.CreateCriteria(persistentClass);
        }

        public ICriteria CreateCriteria(string entityName, string alias)
        {
            CheckAndDisConnect();
            return sessionImpl.CreateCriteria(entityName, alias);
        }

        public ICriteria CreateCriteria(System.Type persistentClass, string alias)
        {
            CheckAndDisConnect();
            return sessionImpl.CreateCriteria(persistentClass, alias);
        }

        public ICriteria CreateCriteria<T>() where T : class
        {
            CheckAndDisConnect();
            return sessionImpl.CreateCriteria<T>();
        }

        public ICriteria CreateCriteria<T>(string alias) where T : class
        {
            CheckAndDisConnect();
            return sessionImpl.CreateCriteria<T>(alias);
        }

        /// <summary>
        /// Forwards with no connection check in either direction.
        /// </summary>
        public IQuery CreateFilter(object collection, string queryString)
        {
            return sessionImpl.CreateFilter(collection, queryString);
        }

        public IMultiCriteria CreateMultiCriteria()
        {
            CheckAndDisConnect();
            return sessionImpl.CreateMultiCriteria();
        }

        public IMultiQuery CreateMultiQuery()
        {
            CheckAndDisConnect();
            return sessionImpl.CreateMultiQuery();
        }

        /// <summary>
        /// The HQL text decides the path. A write keyword reconnects inside CheckDmlAndDDlQueries
        /// and sets flag, while any other text may be disconnected. For example, "update Order set
        /// Status = 1" matches "update " and reconnects, whereas "from Order" goes to
        /// CheckAndDisConnect.
        /// </summary>
        public IQuery CreateQuery(string queryString)
        {

            if (!CheckDmlAndDDlQueries(queryString))
            {
                CheckAndDisConnect();
            }
            else
            {
                // On this branch CheckDmlAndDDlQueries has already reconnected and set flag. This
                // call finds the session connected and only sets the same flags again.
                CheckAndConnect();
            }
            return sessionImpl.CreateQuery(queryString);

        }

        /// <summary>
        /// Unlike CreateQuery, a keyword match gets no second CheckAndConnect here; the reconnect
        /// inside CheckDmlAndDDlQueries is the only one. For example, "select last_update from t"
        /// contains "update ", so it is treated as a write: it reconnects and sets flag.
        /// </summary>
        public ISQLQuery CreateSQLQuery(string queryString)
        {

            if (!CheckDmlAndDDlQueries(queryString))
            {
                CheckAndDisConnect();
            }
            return sessionImpl.CreateSQLQuery(queryString);

        }

        /// <summary>
        /// Side effect: on a keyword match this already reconnects through CheckAndConnect. It
        /// returns true only if that reconnect succeeded, so a match whose reconnect throws still
        /// returns false and the caller goes down the read path. Matching is a case-insensitive
        /// substring test on a lower-cased copy where every whitespace character counts as a space.
        /// For example, "update t set x=1", "UPDATE t set x=1" and "update\tt" match. A keyword
        /// inside a literal or identifier, such as "select 'drop ' ...", also matches. sql must not
        /// be null, or ToLowerInvariant throws.
        /// </summary>
        public bool CheckDmlAndDDlQueries(string sql)
        {

            // Lower-casing first and then turning each whitespace character into a space lets
            // "DELETE\nFROM t" match "delete ". A keyword at the very end of the text, with
            // nothing after it, does not match, because every list entry ends in a space.
            string normalizedSql = System.Text.RegularExpressions.Regex.Replace(sql.ToLowerInvariant(), @"\s", " ");
            // The loop returns at the first keyword whose reconnect succeeds. If a reconnect
            // fails, it keeps scanning, so each further matching keyword retries CheckAndConnect.
            foreach (string query in DmlAndDDlQueries)
            {
                if (normalizedSql.Contains(query))
                {
                    if (CheckAndConnect())
                    {
                        Log.Info("it is connected");
                        return true;
                    }
                }
            }
            return false;

        }

        /// <summary>
        /// This list is static and public, so every instance shares it, and any change alters
        /// classification for all sessions at once. Entries are matched as substrings; the trailing
        /// space keeps a word such as "updated" from matching "update ".
        /// </summary>
        static public List<string> DmlAndDDlQueries = new List<string> {
                "insert ", "update ", "delete ", "alter ", "create ", "vaccumn ", "drop ", "truncate ", "analyse ", "rename "
            };

        /// <summary>
        /// With no argument this checks and reconnects the wrapper itself. With a session argument
        /// it reconnects that session instead, but still sets this wrapper's flag and clears its
        /// isCancelTrigered. Any exception is swallowed and returns false with flag unchanged; this
        /// includes the NullReferenceException that IsConnected throws after Dispose. Write methods
        /// ignore the result, so the forwarded call proceeds even if the reconnect failed.
        /// </summary>
        public bool CheckAndConnect(ISession session = null)
        {
            lock (lockObject)
            {
                ISession temp = this;
                if (session != null)
                {
                    temp = session;
                }
                try
                {
                    if (!temp.IsConnected)
                        temp.Reconnect();
                    isCancelTrigered = false;
                    flag = true;
                    return true;
                }
                catch (Exception)
                {
                }
                return false;
            }
        }
        /// <summary>
        /// The id is passed unchanged to CancelQueryDictionary.checkAccess; read-style callers here
        /// always pass null. Every exception is swallowed, including one from Disconnect, so the
        /// caller never learns whether the disconnect happened.
        /// </summary>
        public void CheckAndDisConnect(string id = null)
        {
            lock (lockObject)
            {
                try
                {

                    // The conditions are evaluated left to right with short-circuiting. A prior
                    // write (flag) keeps the connection open. isDisposed is tested before
                    // IsConnected, so the null sessionImpl is not read. checkAccess is consulted
                    // last, only for a live, connected session. isCancelTrigered is set before
                    // Disconnect, so it stays true even if Disconnect throws.
                    if (!flag && !isDisposed && IsConnected && !CancelQueryDictionary.checkAccess(id))
                    {
                        isCancelTrigered = true;
                        Disconnect();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Lock-guarded read of flag, so it is consistent with the connect and disconnect helpers.
        /// </summary>
        public bool getFlag()
        {
            lock (lockObject)
            {
                return flag;
            }
        }
        /// <summary>
        /// Calling setFlag(false) is the only way in this class to let CheckAndDisConnect and
        /// CheckAndCancel act again after a write.
        /// </summary>
        public void setFlag(bool boolean)
        {
            lock (lockObject)
            {
                flag = boolean;
            }

        }
        /// <summary>
        /// Cancels the running command only when no write has set flag and the inner session still
        /// exists and is open. It returns true when CancelQuery returned without throwing, and
        /// false when it skipped or the cancel threw. isCancelTrigered is set after CancelQuery, so
        /// a cancel that throws leaves it unchanged.
        /// </summary>
        public bool CheckAndCancel()
        {
            lock (lockObject)
            {
                try
                {

                    if (flag.Equals(false) && !isDisposed && sessionImpl != null && !sessionImpl.IsClosed)
                    {
                        CancelQuery();
                        isCancelTrigered = true;
                        return true;
                    }
                }
                catch (Exception)
                {

                }
                return false;
            }
        }

        /// <summary>
        /// When flag is set, this finishes the current transaction if needed and opens a new one
        /// directly on sessionImpl, so isActiveTransaction is not updated. It then always runs a
        /// statement that sets statement_timeout on the current connection. For example, it sends
        /// "set statement_timeout to '30s';" when GetConnectionTimeout returns 30.
        /// </summary>
        public void TempCreateSqlQuert()
        {
            if (flag == true)
            {
                if (sessionImpl.Transaction != null)
                {
                    // Commit is attempted only on a transaction still in progress. One already
                    // committed or rolled back is left alone, and a new one is begun after it.
                    if (!sessionImpl.Transaction.WasCommitted && sessionImpl.Transaction.IsActive && !sessionImpl.Transaction.WasRolledBack)
                        sessionImpl.Transaction.Commit();
                }
                sessionImpl.BeginTransaction();
                flag = true;
            }
            // List() executes the statement immediately, and its result is discarded.
            sessionImpl.CreateSQLQuery($"set statement_timeout to '" + $"{PersistentManager.NHibernatePersistentManager.GetConnectionTimeout()}" + "s';").List();

        }
        /// <summary>
        /// Only this overload records isActiveTransaction.
        /// </summary>
        public ITransaction BeginTransaction()
        {
            isActiveTransaction = true;
            return sessionImpl.BeginTransaction();
        }

        public ITransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            return sessionImpl.BeginTransaction(isolationLevel);
        }

        /// <summary>
        /// Forwards straight to the inner CancelQuery with no flag check; CheckAndCancel is the
        /// guarded path.
        /// </summary>
        public void CancelQuery()
        {
            sessionImpl.CancelQuery();
        }

        public void Clear()
        {
            sessionImpl.Clear();
        }

        public IDbConnection Close()
        {
            return sessionImpl.Close();
        }

        public bool Contains(object obj)
        {
            return sessionImpl.Contains(obj);
        }

        /// <summary>
        /// Every Delete, Save, SaveOrUpdate, Update and Persist overload reconnects first and so
        /// sets flag. After any such write, the wrapper stops disconnecting for reads.
        /// </summary>
        public int Delete(string query)
        {
            CheckAndConnect();
            return sessionImpl.Delete(query);
        }

        public void Delete(object obj)
        {
            CheckAndConnect();
            sessionImpl.Delete(obj);
        }

        public void Delete(string entityName, object obj)
        {
            CheckAndConnect();
            sessionImpl.Delete(entityName, obj);
        }

        public int Delete(string query, object[] values, IType[] types)
        {
            CheckAndConnect();
            return sessionImpl.Delete(query, values, types);
        }

        public int Delete(string query, object value, IType type)
        {
            CheckAndConnect();
            return sessionImpl.Delete(query, value, type);
        }

        public void DisableFilter(string filterName)
        {
            sessionImpl.DisableFilter(filterName);
        }

        /// <summary>
        /// CheckAndDisConnect and checkAccess call this public IDbConnection version. Callers
        /// holding an ISession reach the explicit DbConnection version below instead, and both
        /// forward to the same inner method.
        /// </summary>
        public IDbConnection Disconnect()
        {
            return sessionImpl.Disconnect();
        }
        public bool getDisposeFlag()
        {
            lock (lockObject)
            {
                return isDisposed;
            }
        }
        /// <summary>
        /// Dispose can be called repeatedly under lockObject. The inner session is disposed only if
        /// it is still open, then sessionImpl is nulled and isDisposed is set. If the inner Dispose
        /// throws, the exception is logged and both fields keep their old values, so a later
        /// Dispose tries again.
        /// </summary>
        public void Dispose()
        {
            lock (lockObject)
            {
                try
                {
                    if (!isDisposed)
                    {
                        if (sessionImpl != null && sessionImpl.IsOpen)
                        {
                            sessionImpl?.Dispose();
                        }
                        sessionImpl = null;
                        isDisposed = true;
                        if (isCancelTrigered)
                            Log.Info("Canceled Triggered For this query");
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }

        /// <summary>
        /// This static helper takes no lock and changes no flags. Unlike CheckAndConnect,
        /// exceptions from Reconnect reach the caller.
        /// </summary>
        public static void checkAndReconnect(ISession session)
        {
            if (!session.IsConnected)
                session.Reconnect();
        }

        /// <summary>
        /// Opens a new session from the factory and returns its child session for entityMode.
        /// Neither session gets this wrapper's connection checks.
        /// </summary>
        public static ISession CreateSessionWithEntityMode(EntityMode entityMode)
        {
            ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession();
            return session.GetSession(entityMode);
        }

        public IFilter EnableFilter(string filterName)
        {
            return sessionImpl.EnableFilter(filterName);
        }

        public void Evict(object obj)
        {
            sessionImpl.Evict(obj);
        }

        public void Flush()
        {
            sessionImpl.Flush();
        }

        /// <summary>
        /// Get, Load, Merge, Lock, Refresh and the LINQ Query calls forward with no connection
        /// check, so they neither reconnect nor disconnect.
        /// </summary>
        public object Get(string entityName, object id)
        {
            return sessionImpl.Get(entityName, id);
        }

        public object Get(System.Type clazz, object id)
        {
            return sessionImpl.Get(clazz, id);
        }

        public object Get(System.Type clazz, object id, LockMode lockMode)
        {
            return sessionImpl.Get(clazz, id, lockMode);
        }

        public T Get<T>(object id)
        {
            return sessionImpl.Get<T>(id);
        }

        public T Get<T>(object id, LockMode lockMode)
        {
            return sessionImpl.Get<T>(id, lockMode);
        }

        public LockMode GetCurrentLockMode(object obj)
        {
            return sessionImpl.GetCurrentLockMode(obj);
        }

        public IFilter GetEnabledFilter(string filterName)
        {
            return sessionImpl.GetEnabledFilter(filterName);
        }

        public string GetEntityName(object obj)
        {
            return sessionImpl.GetEntityName(obj);
        }

        public object GetIdentifier(object obj)
        {
            return sessionImpl.GetIdentifier(obj);
        }

        public IQuery GetNamedQuery(string queryName)
        {
            return sessionImpl.GetNamedQuery(queryName);
        }

        /// <summary>
        /// The child session is reconnected through CheckAndConnect(temp), which also sets this
        /// wrapper's flag. Requesting a child session therefore stops later disconnects on the
        /// parent wrapper. A failed reconnect is ignored, and the child is returned anyway.
        /// </summary>
        public ISession GetSession(EntityMode entityMode)
        {
            var temp = sessionImpl.GetSession(entityMode);
            CheckAndConnect(temp);
            return temp;

        }

        public ISessionImplementor GetSessionImplementation()
        {
            return sessionImpl.GetSessionImplementation();
        }



        public bool IsDirty()
        {
            return sessionImpl.IsDirty();
        }

        public bool IsReadOnly(object entityOrProxy)
        {
            return sessionImpl.IsReadOnly(entityOrProxy);
        }

        public object Load(System.Type theType, object id)
        {
            return sessionImpl.Load(theType, id);
        }

        public object Load(string entityName, object id)
        {
            return sessionImpl.Load(entityName, id);
        }

        public void Load(object obj, object id)
        {
            sessionImpl.Load(obj, id);
        }

        public object Load(string entityName, object id, LockMode lockMode)
        {
            return sessionImpl.Load(entityName, id, lockMode);
        }

        public object Load(System.Type theType, object id, LockMode lockMode)
        {
            return sessionImpl.Load(theType, id, lockMode);
        }

        public T Load<T>(object id)
        {
            return sessionImpl.Load<T>(id);
        }

        public T Load<T>(object id, LockMode lockMode)
        {
            return sessionImpl.Load<T>(id, lockMode);
        }

        public void Lock(object obj, LockMode lockMode)
        {
            sessionImpl.Lock(obj, lockMode);
        }

        public void Lock(string entityName, object obj, LockMode lockMode)
        {
            sessionImpl.Lock(entityName, obj, lockMode);
        }

        public object Merge(object obj)
        {
            return sessionImpl.Merge(obj);
        }

        public object Merge(string entityName, object obj)
        {
            return sessionImpl.Merge(entityName, obj);
        }

        public T Merge<T>(T entity) where T : class
        {
            return sessionImpl.Merge(entity);
        }

        public T Merge<T>(string entityName, T entity) where T : class
        {
            return sessionImpl.Merge(entityName, entity);
        }

        public void Persist(object obj)
        {
            CheckAndConnect();
            sessionImpl.Persist(obj);
        }

        public void Persist(string entityName, object obj)
        {
            CheckAndConnect();
            sessionImpl.Persist(entityName, obj);
        }

        /// <summary>
        /// Like the CreateCriteria overloads that check, each QueryOver overload may disconnect
        /// before the query is built.
        /// </summary>
        public IQueryOver<T, T> QueryOver<T>() where T : class
        {
            CheckAndDisConnect();
            return sessionImpl.QueryOver<T>();
        }

        public IQueryOver<T, T> QueryOver<T>(string entityName) where T : class
        {
            CheckAndDisConnect();
            return sessionImpl.QueryOver<T>(entityName);
        }

        public IQueryOver<T, T> QueryOver<T>(Expression<Func<T>> alias) where T : class
        {
            CheckAndDisConnect();
            return sessionImpl.QueryOver(alias);
        }

        public IQueryOver<T, T> QueryOver<T>(string entityName, Expression<Func<T>> alias) where T : class
        {
            CheckAndDisConnect();
            return sessionImpl.QueryOver(entityName, alias);
        }

        public void Reconnect()
        {
            // Uses the null-conditional operator, so after Dispose this does nothing instead of
            // throwing.
            sessionImpl?.Reconnect();
        }

        public void Reconnect(IDbConnection connection)
        {
            // The cast requires a DbConnection; any other IDbConnection implementation throws
            // InvalidCastException here.
            sessionImpl?.Reconnect((DbConnection)connection);
        }

        public void Refresh(object obj)
        {
            sessionImpl?.Refresh(obj);
        }

        public void Refresh(object obj, LockMode lockMode)
        {
            sessionImpl?.Refresh(obj, lockMode);
        }

        public void Replicate(object obj, ReplicationMode replicationMode)
        {
            sessionImpl?.Replicate(obj, replicationMode);
        }

        public void Replicate(string entityName, object obj, ReplicationMode replicationMode)
        {
            sessionImpl?.Replicate(entityName, obj, replicationMode);
        }

        DbConnection ISession.Disconnect()
        {
            return sessionImpl.Disconnect();
        }

        public void Reconnect(DbConnection connection)
        {
            // Unlike the IDbConnection overload, this one has no null-conditional operator and
            // throws after Dispose.
            sessionImpl.Reconnect(connection);
        }

        DbConnection ISession.Close()
        {
            return sessionImpl.Close();
        }

        DbConnection ISession.Connection => sessionImpl.Connection;

        public object Save(object obj)
        {
            CheckAndConnect();
            return sessionImpl.Save(obj);
        }

        public object Save(string entityName, object obj)
        {
            CheckAndConnect();
            return sessionImpl.Save(entityName, obj);
        }

        public void Save(object obj, object id)
        {
            CheckAndConnect();
            sessionImpl.Save(obj, id);
        }

        public void Save(string entityName, object obj, object id)
        {
            CheckAndConnect();
            sessionImpl.Save(entityName, obj, id);
        }

        public void SaveOrUpdate(object obj)
        {
            CheckAndConnect();
            sessionImpl.SaveOrUpdate(obj);
        }

        public void SaveOrUpdate(string entityName, object obj)
        {
            CheckAndConnect();
            sessionImpl.SaveOrUpdate(entityName, obj);
        }

        public void SaveOrUpdate(string entityName, object obj, object id)
        {
            CheckAndConnect();
            sessionImpl.SaveOrUpdate(entityName, obj, id);
        }

        public ISession SetBatchSize(int batchSize)
        {
            // SetBatchSize and SetReadOnly also count as writes here: they reconnect and set flag.
            CheckAndConnect();
            return sessionImpl.SetBatchSize(batchSize);
        }

        public void SetReadOnly(object entityOrProxy, bool readOnly)
        {
            CheckAndConnect();
            sessionImpl.SetReadOnly(entityOrProxy, readOnly);
        }

        public void Update(object obj)
        {
            CheckAndConnect();
            sessionImpl.Update(obj);
        }

        public void Update(string entityName, object obj)
        {
            CheckAndConnect();
            sessionImpl.Update(entityName, obj);
        }

        public void Update(object obj, object id)
        {
            CheckAndConnect();
            sessionImpl.Update(obj, id);
        }

        public void Update(string entityName, object obj, object id)
        {
            CheckAndConnect();
            sessionImpl.Update(entityName, obj, id);
        }
        public ISessionFactory SessionFactory
        {
            get { return sessionImpl.SessionFactory; }
        }
        public ISessionStatistics Statistics
        {
            get { return sessionImpl.Statistics; }
        }

        public bool DefaultReadOnly
        {
            get
            {
                return sessionImpl.DefaultReadOnly;
            }
            set
            {
                sessionImpl.DefaultReadOnly = value;
            }
        }

        public FlushMode FlushMode
        {
            get
            {
                return sessionImpl.FlushMode;
            }
            set
            {
                sessionImpl.FlushMode = value;
            }
        }
        public bool IsConnected
        {
            get
            {
                // The connect and disconnect helpers read this property; it throws
                // NullReferenceException once Dispose has nulled sessionImpl.
                return sessionImpl.IsConnected;
            }
        }
        public bool IsOpen
        {
            get
            {
                return sessionImpl.IsOpen;
            }
        }
        public ITransaction Transaction
        {
            get
            {
                return sessionImpl.Transaction;
            }
        }

        ///////////////////////////////////Async calls 

        public Task FlushAsync(CancellationToken cancellationToken = default)
        {
            return sessionImpl.FlushAsync(cancellationToken);
        }

        public Task<bool> IsDirtyAsync(CancellationToken cancellationToken = default)
        {
            return sessionImpl.IsDirtyAsync(cancellationToken);
        }

        public Task EvictAsync(object obj, CancellationToken cancellationToken = default)
        {
            return sessionImpl.EvictAsync(obj, cancellationToken);
        }

        public Task<object> LoadAsync(System.Type theType, object id, LockMode lockMode, CancellationToken cancellationToken = default)
        {
            return sessionImpl.LoadAsync(theType, id, lockMode, cancellationToken);
        }

        public Task<object> LoadAsync(string entityName, object id, LockMode lockMode, CancellationToken cancellationToken = default)
        {
            return sessionImpl.LoadAsync(entityName, id, lockMode, cancellationToken);
        }

        public Task<object> LoadAsync(System.Type theType, object id, CancellationToken cancellationToken = default)
        {
            return sessionImpl.LoadAsync(theType, id, cancellationToken);
        }

        public Task<T> LoadAsync<T>(object id, LockMode lockMode, CancellationToken cancellationToken = default)
        {
            return sessionImpl.LoadAsync<T>(id, lockMode, cancellationToken);
        }

        public Task<T> LoadAsync<T>(object id, CancellationToken cancellationToken = default)
        {
            return sessionImpl.LoadAsync<T>(id, cancellationToken);
        }

        public Task<object> LoadAsync(string entityName, object id, CancellationToken cancellationToken = default)
        {
            return sessionImpl.LoadAsync(entityName, id, cancellationToken);
        }

        public Task LoadAsync(object obj, object id, CancellationToken cancellationToken = default)
        {
            return sessionImpl.LoadAsync(obj, id, cancellationToken);
        }

        public Task ReplicateAsync(object obj, ReplicationMode replicationMode, CancellationToken cancellationToken = default)
        {
            return sessionImpl.ReplicateAsync(obj, replicationMode, cancellationToken);
        }

        public Task ReplicateAsync(string entityName, object obj, ReplicationMode replicationMode, CancellationToken cancellationToken = default)
        {
            return sessionImpl.ReplicateAsync(entityName, obj, replicationMode, cancellationToken);
        }

        public Task<object> SaveAsync(object obj, CancellationToken cancellationToken = default)
        {
            // Async writes call CheckAndConnect synchronously before the inner task is created.
            // The reconnect and flag change therefore happen on the calling thread even if the
            // task is never awaited. The async reads, like the synchronous Get and Load, make no
            // connection check.
            CheckAndConnect();
            return sessionImpl.SaveAsync(obj, cancellationToken);
        }

        public Task SaveAsync(object obj, object id, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.SaveAsync(obj, id, cancellationToken);
        }

        public Task<object> SaveAsync(string entityName, object obj, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.SaveAsync(entityName, obj, cancellationToken);
        }

        public Task SaveAsync(string entityName, object obj, object id, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.SaveAsync(entityName, obj, id, cancellationToken);
        }

        public Task SaveOrUpdateAsync(object obj, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.SaveOrUpdateAsync(obj, cancellationToken);
        }

        public Task SaveOrUpdateAsync(string entityName, object obj, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.SaveOrUpdateAsync(entityName, obj, cancellationToken);
        }

        public Task SaveOrUpdateAsync(string entityName, object obj, object id, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.SaveOrUpdateAsync(entityName, obj, id, cancellationToken);
        }

        public Task UpdateAsync(object obj, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.UpdateAsync(obj, cancellationToken);
        }

        public Task UpdateAsync(object obj, object id, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.UpdateAsync(obj, id, cancellationToken);
        }

        public Task UpdateAsync(string entityName, object obj, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.UpdateAsync(entityName, obj, cancellationToken);
        }

        public Task UpdateAsync(string entityName, object obj, object id, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.UpdateAsync(entityName, obj, id, cancellationToken);
        }

        public Task<object> MergeAsync(object obj, CancellationToken cancellationToken = default)
        {
            return sessionImpl.MergeAsync(obj, cancellationToken);
        }

        public Task<object> MergeAsync(string entityName, object obj, CancellationToken cancellationToken = default)
        {
            return sessionImpl.MergeAsync(entityName, obj, cancellationToken);
        }

        public Task<T> MergeAsync<T>(T entity, CancellationToken cancellationToken = default) where T : class
        {
            return sessionImpl.MergeAsync<T>(entity, cancellationToken);
        }

        public Task<T> MergeAsync<T>(string entityName, T entity, CancellationToken cancellationToken = default) where T : class
        {
            return sessionImpl.MergeAsync<T>(entityName, entity, cancellationToken);
        }

        public Task PersistAsync(object obj, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.PersistAsync(obj, cancellationToken);
        }

        public Task PersistAsync(string entityName, object obj, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.PersistAsync(entityName, obj, cancellationToken);
        }

        public Task DeleteAsync(object obj, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.DeleteAsync(obj, cancellationToken);
        }

        public Task DeleteAsync(string entityName, object obj, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.DeleteAsync(entityName, obj, cancellationToken);
        }

        public Task<int> DeleteAsync(string query, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.DeleteAsync(query, cancellationToken);
        }

        public Task<int> DeleteAsync(string query, object value, IType type, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.DeleteAsync(query, value, type, cancellationToken);
        }

        public Task<int> DeleteAsync(string query, object[] values, IType[] types, CancellationToken cancellationToken = default)
        {
            CheckAndConnect();
            return sessionImpl.DeleteAsync(query, values, types, cancellationToken);
        }

        public Task LockAsync(object obj, LockMode lockMode, CancellationToken cancellationToken = default)
        {
            return sessionImpl.LockAsync(obj, lockMode, cancellationToken);
        }

        public Task LockAsync(string entityName, object obj, LockMode lockMode, CancellationToken cancellationToken = default)
        {
            return sessionImpl.LockAsync(entityName, obj, lockMode, cancellationToken);
        }

        public Task RefreshAsync(object obj, CancellationToken cancellationToken = default)
        {
            return sessionImpl.RefreshAsync(obj, cancellationToken);
        }

        public Task RefreshAsync(object obj, LockMode lockMode, CancellationToken cancellationToken = default)
        {
            return sessionImpl.RefreshAsync(obj, lockMode, cancellationToken);
        }

        public Task<IQuery> CreateFilterAsync(object collection, string queryString, CancellationToken cancellationToken = default)
        {
            return sessionImpl.CreateFilterAsync(collection, queryString, cancellationToken);
        }

        public Task<object> GetAsync(System.Type clazz, object id, CancellationToken cancellationToken = default)
        {
            return sessionImpl.GetAsync(clazz, id, cancellationToken);
        }

        public Task<object> GetAsync(System.Type clazz, object id, LockMode lockMode, CancellationToken cancellationToken = default)
        {
            return sessionImpl.GetAsync(clazz, id, lockMode, cancellationToken);
        }

        public Task<object> GetAsync(string entityName, object id, CancellationToken cancellationToken = default)
        {
            return sessionImpl.GetAsync(entityName, id, cancellationToken);
        }

        public Task<T> GetAsync<T>(object id, CancellationToken cancellationToken = default)
        {
            return sessionImpl.GetAsync<T>(id, cancellationToken);
        }

        public Task<T> GetAsync<T>(object id, LockMode lockMode, CancellationToken cancellationToken = default)
        {
            return sessionImpl.GetAsync<T>(id, lockMode, cancellationToken);
        }

        public Task<string> GetEntityNameAsync(object obj, CancellationToken cancellationToken = default)
        {
            return sessionImpl.GetEntityNameAsync(obj, cancellationToken);
        }

        public ISharedSessionBuilder SessionWithOptions()
        {
            return sessionImpl.SessionWithOptions();
        }

        public void JoinTransaction()
        {
            sessionImpl.JoinTransaction();
        }

        public IQueryable<T> Query<T>()
        {
            // LINQ queries skip CheckAndDisConnect, unlike CreateCriteria and QueryOver, so they
            // never trigger a disconnect.
            return sessionImpl.Query<T>();
        }

        public IQueryable<T> Query<T>(string entityName)
        {
            return sessionImpl.Query<T>(entityName);
        }
    }
}
