/*
 * Holds a Polly policy that retries Npgsql calls up to three times while the server reports that
 * it cannot accept connections yet, logging each retry.
 */
using System;
using Zalmevan.Common.Utils;
using Npgsql;
using Polly;
using Polly.Retry;

namespace Zalmevan.ProductCore.DataBase.Pgsql;
internal static class PgsqlError
{
	public static int the_database_system_is_starting_up = -2147467259;

	/// <summary>
	/// Waits Math.Pow(2, attempt) seconds for attempts 1 to 3, giving 2, 4 and 8 seconds. Other
	/// NpgsqlExceptions are not handled and propagate at once.
	/// </summary>
	public static readonly RetryPolicy pgServerStartupRetryPolicy = Polly.Policy.Handle<NpgsqlException>(static ex => ex is PostgresException pgEx && pgEx.SqlState == PostgresErrorCodes.CannotConnectNow).WaitAndRetry(3, static retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)), static (exception, timeSpan, context) =>
	{
		// Logging failures are caught so they cannot break the retry.
		try
		{
			NpgsqlException ex = exception as NpgsqlException;
			Log.Warn($"Retrying... {ex.Message} : {ex.Message}");
			Log.Exception(exception, "timespan: " + timeSpan.ToString());
		}
		catch (Exception e)
		{
			Log.Exception(e);
		}
	});
}
