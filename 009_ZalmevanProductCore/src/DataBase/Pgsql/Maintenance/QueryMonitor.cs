/*
 * Runs one update query on its own session, optionally polls its progress and can cancel sessions
 * blocking it. The constructor takes the query text and opens a session. That session's Npgsql
 * backend process id is used to find blockers with pg_blocking_pids and to poll progress through
 * ProgressMonitor. RegisterQueryProgress must come before ExecuteUpdate for polling to start, and
 * Dispose closes the constructor's session.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.DataBase.Pgsql.ProgressReporting;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;

using NHibernate;

using Npgsql;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;

public class QueryMonitor : IDisposable
{
    private readonly ISession _currentSession;
    private readonly NpgsqlConnection _connection;
    private readonly int _productQueryTimeoutInSeconds;
    private readonly int _progressReportDelayInSeconds;
    private readonly string _query;
    private bool _queryCompleted;
    private ProgressType? _progressType;
    private ProgressReport _lastProgressReport;
    private bool _disposed;

    public QueryMonitor(ISQLQuery query)
    {
        _query = query.QueryString;
        _currentSession = DBService.GetSession();
        _connection = _currentSession.Connection as NpgsqlConnection;
        _productQueryTimeoutInSeconds = PersistentManager.NHibernatePersistentManager.GetConnectionTimeout();
        // Progress is polled every 300 seconds.
        _progressReportDelayInSeconds = 300;
    }

    public void RegisterQueryProgress(ProgressType type) => _progressType = type;

    public ProgressReport GetCurrentProgress() => _lastProgressReport;

    public bool IsQueryCompleted => _queryCompleted;

    public List<PgStatActivity> GetBlockingObj()
    {
        try
        {
            using var session = DBService.GetSession();

            // pg_blocking_pids lists the backends this query waits on, and their
            // PgsqlStatsRetriever activity entries are returned. The list is empty when there are
            // none or the lookup fails.
            var pidList = session.CreateSQLQuery($"SELECT pg_blocking_pids ({_connection.ProcessID})").UniqueResult<int[]>();
            return pidList is { Length: > 0 }
                ? PgsqlStatsRetriever.GetStatActivity().Where(x => pidList.Contains(x.ProcessId)).ToList()
                : [];
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "Error while fetching blocking processes.");
        }

        return [];
    }

    private void CancelBlockedQueries()
    {
        using var session = DBService.GetSession();
        foreach (var blockObj in GetBlockingObj())
        {
            var status = session.CreateSQLQuery($"SELECT pg_cancel_backend({blockObj.ProcessId})").ExecuteUpdate();
        }
    }
    
    public int ExecuteUpdate(bool forceExecute = false)
    {
        var queryTask = Task.Run(() =>
        {
            try
            {
                return _currentSession.CreateSQLQuery(_query).SetTimeout(0).ExecuteUpdate();
            }
            finally
            {
                // The flag is set in finally, so the polling loop also ends when the query throws.
                _queryCompleted = true;
            }
        });

        Task.Run(RegisterForReportProgress);

        if (forceExecute)
        {
            // With forceExecute the caller always waits the full connection timeout, such as 30
            // seconds for a timeout of 30. It then cancels the current blockers once, even if the
            // query already finished.
            Thread.Sleep(_productQueryTimeoutInSeconds * 1000);
            CancelBlockedQueries();
        }

        // Result blocks until the query ends and wraps a query failure in AggregateException.
        return queryTask.Result;
    }

    private void RegisterForReportProgress()
    {
        if (!_progressType.HasValue)
            return;

        var type = ProgressMonitor.cache[_progressType.Value];
        var methodInfo = ProgressMonitor.GetProgressMethodInfo.MakeGenericMethod(type);

        while (!_queryCompleted)
        {
            // The loop sleeps before each poll, so the first report appears after 300 seconds, and
            // one more poll can run after completion.
            Thread.Sleep(_progressReportDelayInSeconds * 1000);
            var progress = (ProgressReport)methodInfo.Invoke(null, [_connection.ProcessID]);
            progress.Query = _query;
            _lastProgressReport = progress;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Only the constructor's session is disposed, and repeated calls do nothing.
        _currentSession?.Dispose();
        _disposed = true;
    }
}
