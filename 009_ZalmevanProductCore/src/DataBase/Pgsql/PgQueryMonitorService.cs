/*
 * Runs two background checks against the database's activity list from
 * PgsqlStatsRetriever.GetStatActivity, both starting five minutes after Start. Every hour, one
 * logs each connection followed by counts per application and per state. Every 15 minutes, the
 * other finds this application's active queries that have run past their allowed time and cancels
 * those that are SELECT statements. Both checks take the same lock, so they never run at the same
 * time. Stop disposes both timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions;
using NHibernate.Linq;

namespace Zalmevan.ProductCore.DataBase.Pgsql;

public class PgQueryMonitorService
{
	/// <summary>
	/// Prefixes matched case-insensitively against the query text after leading whitespace is
	/// trimmed. For example, "  select 1" qualifies and "UPDATE t ..." does not, so an overrunning
	/// UPDATE is only logged.
	/// </summary>
	private static readonly List<string> allowedCancelStatements = new List<string> { "SELECT" };
	private static Timer              _cancelTimer;
	/// <summary>
	/// Shared by both timer callbacks, so a monitoring run and a cancellation run wait for each
	/// other, as do overlapping ticks of the same timer.
	/// </summary>
	private static object             lockObj         = new object();
	private static readonly TimeSpan  cancelInterval  = TimeSpan.FromMinutes(15);
	private static readonly TimeSpan  monitorInterval = TimeSpan.FromMinutes(60);
	private static Timer              _monitorTimer;

	public static void Start()
	{
		// The first tick of each timer comes five minutes after Start, then ticks repeat every 15
		// and 60 minutes respectively.
		_cancelTimer  = new Timer(_ => CancelLongRunningQueries(), null, TimeSpan.FromMinutes(5), cancelInterval);
		_monitorTimer = new Timer(_ => MonitorAllConnections(),    null, TimeSpan.FromMinutes(5), monitorInterval);
	}

	public static void Stop()
	{
		// Null-conditional, so calling Stop before Start does nothing.
		_cancelTimer?.Dispose();
		_monitorTimer?.Dispose();
	}

	public static void MonitorAllConnections()
	{
		//prevent multiple threads from executing this method concurrently
		lock (lockObj)
		{
			try
			{
				List<PgStatActivity> result = PgsqlStatsRetriever.GetStatActivity();
				int totalConnections = 0;
				int productConnections = 0;
				int otherConnections = 0;
				var stateCounts = new Dictionary<string, int>();

				PgsqlLogger.DbMonitor.Info("---DATABASE CONNECTION MONITORING---");

				foreach (var activityEntry in result)
				{
					totalConnections++;

					// A connection counts as the product's only when AppName equals productName
					// exactly; a null AppName falls into the other bucket.
					if (activityEntry.AppName == InstallationConfig.productName)
					{
						productConnections++;
					}
					else
					{
						otherConnections++;
					}

					// Connections with a null State are grouped under the key "unknown".
					var state = activityEntry.State ?? "unknown";
					if (stateCounts.ContainsKey(state))
					{
						stateCounts[state]++;
					}
					else
					{
						stateCounts[state] = 1;
					}

					PgsqlLogger.DbMonitor.Info(activityEntry.ToJsonString(false));
				}

				PgsqlLogger.DbMonitor.Info("---SUMMARY STATISTICS---");
				PgsqlLogger.DbMonitor.Info($"Total Connections: {totalConnections}");

				// With no rows, only "Total Connections: 0" is logged between the markers.
				if (totalConnections > 0)
				{
					PgsqlLogger.DbMonitor.Info("---APPWISE STATISTICS---");
					PgsqlLogger.DbMonitor.Info($"App Connections ({InstallationConfig.productName}): {productConnections}");
					PgsqlLogger.DbMonitor.Info($"Other Connections: {otherConnections}");

					PgsqlLogger.DbMonitor.Info("---STATEWISE STATISTICS---");
					// States are listed from the most connections to the fewest.
					foreach (var kvp in stateCounts.OrderByDescending(x => x.Value))
					{
						PgsqlLogger.DbMonitor.Info($"{kvp.Key} Connections: {kvp.Value}");
					}
				}

				PgsqlLogger.DbMonitor.Info("---END CONNECTION MONITORING---");
			}
			catch (Exception e)
			{
				// Exceptions are logged and swallowed; an exception escaping a timer callback
				// would end the process, and the next tick simply tries again.
				PgsqlLogger.DbMonitor.Exception(e, "Exception occurred while monitoring all connections.");
			}
		}
	}

	/// <summary>
	/// Cancels any queries that have been running longer than the application's configured
	/// command timeout. This prevents a single query from hogging resources indefinitely.
	/// </summary>
	public static void CancelLongRunningQueries()
	{
		//prevent multiple threads from executing this method concurrently
		lock (lockObj)
		{
			try
			{
				DateTime now = DateTime.UtcNow;
				// Used as a number of seconds, because it is compared with TotalSeconds in the
				// default branch below.
				int      timeout = PersistentManager.NHibernatePersistentManager.GetConnectionTimeout();
				List<PgStatActivity> result = PgsqlStatsRetriever.GetStatActivity();
				foreach (var activityEntry in result)
				{
					// Skips other applications' sessions, non-active states such as idle, and rows
					// without a start time.
					if (activityEntry.AppName != InstallationConfig.productName ||
					    !activityEntry.QueryStart.HasValue                      ||
					    activityEntry.State != "active") continue;

					// Converted to UTC so it can be subtracted from UtcNow; Local and Unspecified
					// values go through ToUniversalTime.
					DateTime queryStart = activityEntry.QueryStart.Value.Kind == DateTimeKind.Utc
						                      ? activityEntry.QueryStart.Value
						                      : activityEntry.QueryStart.Value.ToUniversalTime();

					// If the query carries parseable comment metadata, its rawQuery, timeout and
					// cancellable fields decide the outcome; otherwise comments are stripped and
					// the default timeout applies.
					QueryCommentMetadata? queryCommentMetadata = QueryCommentMetadata.TryParseQuery(activityEntry.Query);
					var rawQuery = queryCommentMetadata?.rawQuery ?? activityEntry.Query.RemoveComment();

					if (string.IsNullOrWhiteSpace(rawQuery))
					{
						continue;
					}

					// Decides only whether the cancel is sent; an overrunning query is logged
					// whether or not it passes this check.
					bool isAllowedToCancel = allowedCancelStatements.Any(s => rawQuery.TrimStart().StartsWith(s, StringComparison.OrdinalIgnoreCase));

					bool isCancellable = false;
					string timeoutReason = string.Empty;
					var runningDuration = now - queryStart;
					// Metadata rules: a positive timeout wins. Otherwise the query is flagged only
					// when cancellable is set and it has run over 24 hours, so metadata with
					// neither is never flagged. For example, with a timeout of 30 and 45 seconds
					// elapsed, the reason is "metadata timeout 30s".
					if (queryCommentMetadata != null)
					{
						if (queryCommentMetadata.timeout > 0)
						{
							if (runningDuration.TotalSeconds > queryCommentMetadata.timeout)
							{
								isCancellable = true;
								timeoutReason = $"metadata timeout {queryCommentMetadata.timeout}s";
							}
						}
						else if (queryCommentMetadata.cancellable && runningDuration.TotalHours > 24)
						{
							isCancellable = true;
							timeoutReason = $"24 hr threshold timeout";
						}
					}
					else
					{
						// For example, with timeout = 300, a query that has run 301 seconds is
						// flagged and one at 300 seconds is not.
						if (runningDuration.TotalSeconds > timeout)
						{
							isCancellable = true;
							timeoutReason = $"default timeout {timeout}s";
						}
					}

					if (isCancellable)
					{
						Log.Info($"Long running query detected due to exceeding {timeoutReason}. Cancellable:{isAllowedToCancel}, PID:{activityEntry.ProcessId}, duration: {runningDuration}, sql: {rawQuery}");
						if (isAllowedToCancel)
							CancelQuery(activityEntry.ProcessId);
					}
				}
			}
			catch (Exception e)
			{
				Log.Exception(e, "Exception occurred while checking for long-running queries.");
			}
		}
	}

	/// <summary>
	/// Sends a PostgreSQL cancel request for the specified backend process id.
	/// </summary>
	/// <param name="processId">PID of the backend whose query should be cancelled.</param>
	/// <returns>True if the cancel request was queued/ accepted by the server.</returns>
	public static bool CancelQuery(int processId)
	{
		try
		{
			// Runs on its own session. pg_cancel_backend stops only the backend's current query
			// and leaves its connection open, returning true when the signal was sent.
			using var session = DBService.GetSession();
			const string queryText = @"SELECT pg_cancel_backend(:pid)";
			bool cancelled = session
				.CreateSQLQuery(queryText)
				.SetParameter("pid", processId)
				.UniqueResult<bool>();
			Log.Info($"Cancel request sent for PID {processId}. Result: {cancelled}");
			return cancelled;
		}
		catch (Exception e)
		{
			Log.Exception(e, $"Error occurred when canceling query for PID {processId}.");
			// Returns false both on an exception and when the server reports that it did not
			// signal.
			return false;
		}
	}

	public static bool TerminateQuery(int processId)
	{
		try
		{
			using var session = DBService.GetSession();
			// Unlike cancel, pg_terminate_backend ends the whole backend process, which closes
			// that client's connection.
			const string queryText = @"SELECT pg_terminate_backend(:pid)";
			bool terminated = session
				.CreateSQLQuery(queryText)
				.SetParameter("pid", processId)
				.UniqueResult<bool>();
			Log.Info($"Terminate request sent for PID {processId}. Result: {terminated}");
			return terminated;
		}
		catch (Exception e)
		{
			Log.Exception(e, $"Error occurred when terminating query for PID {processId}.");
			return false;
		}
	}
}
