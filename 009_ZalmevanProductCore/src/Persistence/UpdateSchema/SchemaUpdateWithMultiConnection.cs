/*
 * Generates an NHibernate schema update script from the difference between the mapping
 * configuration and the live database metadata. Each statement goes to an optional callback and is
 * optionally executed. Failures are collected in Exceptions rather than thrown. If a failed
 * statement leaves the connection closed, broken or connecting, the connection is reopened before
 * the next statement, up to the attempt limit given at construction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using NHibernate;
using NHibernate.AdoNet.Util;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Tool.hbm2ddl;
using NHibernate.Util;
using Zalmevan.ProductCore.Persistence;
using Environment = NHibernate.Cfg.Environment;

namespace Zalmevan.ProductCore.Persistence.UpdateSchema
{
	public class SchemaUpdateWithMultiConnection
	{
		/// <summary>
		/// Guards Initialize so auto-quoting of table and column names happens once per instance.
		/// </summary>
		bool wasInitialized;
		private readonly Configuration configuration;
		private readonly IConnectionHelper connectionHelper;
		private readonly Dialect dialect;
		private readonly List<Exception> exceptions;

		IFormatter formatter;

		private readonly int maxConnectionRetry;
		/// <summary>
		/// Counts reconnections. Initialize resets it only on its first run, so later Execute calls
		/// on the same instance keep adding to it.
		/// </summary>
		private int totalConnectionAttempts;


		public SchemaUpdateWithMultiConnection(Configuration cfg,
									  int maximumConnectionAttemptCount = 3) : this(cfg, cfg.Properties, maximumConnectionAttemptCount)
		{
		}

		public SchemaUpdateWithMultiConnection(Configuration cfg, IDictionary<string, string> configProperties,
									  int maximumConnectionAttemptCount = 3)
		{
			// At least one attempt is always allowed.
			if (maximumConnectionAttemptCount < 1)
			{
				maximumConnectionAttemptCount = 1;
			}

			configuration = cfg;
			dialect = Dialect.GetDialect(configProperties);

			// Dialect defaults come first so configured properties override them.
			var props = new Dictionary<string, string>(dialect.DefaultProperties);
			foreach (var param in configProperties)
			{
				props[param.Key] = param.Value;
			}

			// This helper opens connections from the properties; the Settings constructor uses the
			// settings' connection provider instead.
			connectionHelper = new ManagedProviderConnectionHelper(props);
			exceptions = new List<Exception>();
			// SQL formatting for the script callback defaults to DDL style when the FormatSql
			// property is absent.
			formatter = (PropertiesHelper.GetBoolean(Environment.FormatSql, configProperties, true) ? FormatStyle.Ddl : FormatStyle.None).Formatter;
			maxConnectionRetry = maximumConnectionAttemptCount;
			totalConnectionAttempts = 0;
		}

		public SchemaUpdateWithMultiConnection(Configuration cfg, Settings settings, int maximumConnectionAttemptCount = 3)
		{
			if (maximumConnectionAttemptCount < 1)
			{
				maximumConnectionAttemptCount = 1;
			}

			configuration = cfg;
			dialect = settings.Dialect;

			connectionHelper = new SuppliedConnectionProviderConnectionHelper(settings.ConnectionProvider);
			exceptions = new List<Exception>();
			formatter = (settings.SqlStatementLogger.FormatSql ? FormatStyle.Ddl : FormatStyle.None).Formatter;
			maxConnectionRetry = maximumConnectionAttemptCount;
			totalConnectionAttempts = 0;
		}

		private void Initialize()
		{
			if (wasInitialized)
				return;

			// If in auto-quote mode
			var autoQuote = PropertiesHelper.GetString(Environment.Hbm2ddlKeyWords, configuration.Properties, "not-defined");
			if (autoQuote == Hbm2DDLKeyWords.AutoQuote)
			{
				SchemaMetadataUpdater.Update(configuration, dialect);
				SchemaMetadataUpdater.QuoteTableAndColumns(configuration, dialect);
			}

			totalConnectionAttempts = 0;
			wasInitialized = true;
		}

		public IList<Exception> Exceptions
		{
			get { return exceptions; }
		}

		/// <summary>
		/// Execute the schema updates
		/// </summary>
		/// <param name="useStdOut">true if the script should be outputted to stdout</param>
		/// <param name="doUpdate">true if the script should be executed</param>
		public void Execute(bool useStdOut, bool doUpdate)
		{
			if (useStdOut)
			{
				Execute(Console.WriteLine, doUpdate);
			}
			else
			{
				Execute(null, doUpdate);
			}
		}

		/// <summary>
		/// Execute the schema updates
		/// </summary>
		/// <param name="scriptAction">a Action called for each line of the script. can be null</param>
		/// <param name="doUpdate">true if the script should be executed</param>
		public void Execute(Action<string> scriptAction, bool doUpdate)
		{
			Initialize();
			DbConnection connection;
			DbCommand stmt = null;
			var needsReconncetion = true;

			// Exceptions holds only the failures of the latest run.
			exceptions.Clear();

			try
			{
				DatabaseMetadata meta;
				try
				{
					// A failure to connect or read metadata is recorded and rethrown, ending the
					// run before any statement; the outer catch records it as well.
					connectionHelper.Prepare();
					connection = connectionHelper.Connection;

					meta = new DatabaseMetadata(connection, dialect);


					stmt = connection.CreateCommand();
					needsReconncetion = false;
				}
				catch (Exception e)
				{
					exceptions.Add(e);
					throw;
				}


				var updateSQL = configuration.GenerateSchemaUpdateScript(dialect, meta);

				foreach (string sql in updateSQL)
				{
					try
					{
						if (needsReconncetion)
						{
							// The check uses post-increment, so with a limit of 3, reconnects are
							// made while the count is 0, 1 and 2. After that, each statement that
							// needs one fails with the retry message, and the per-statement catch
							// records it.
							if (totalConnectionAttempts++ < maxConnectionRetry)
							{
								try
								{
									// A failure to release the old connection is recorded but does
									// not stop the reconnect.
									stmt?.Dispose();
									connectionHelper.Release();
								}
								catch (Exception ex)
								{
									exceptions.Add(ex);
								}

								connectionHelper.Prepare();
								connection = connectionHelper.Connection;
								stmt = connection.CreateCommand();
								needsReconncetion = false;
							}
							else
							{
								throw new Exception("Maximum Connection Retry Reached");
							}
						}

						if (scriptAction != null)
						{
							// The callback receives the formatted text, while the database
							// receives the unformatted statement.
							string formatted = formatter.Format(sql);
							scriptAction(formatted);
						}

						if (doUpdate)
						{
							stmt.CommandText = sql;
							stmt.ExecuteNonQuery();
						}
					}
					catch (Exception e)
					{
						exceptions.Add(new SchemaUpdateException("Schema Update Failed", sql, e));
						// A null connection counts as closed, and an open connection is reused for
						// the next statement.
						switch (connection?.State ?? System.Data.ConnectionState.Closed)
						{
							case System.Data.ConnectionState.Closed:
							case System.Data.ConnectionState.Broken:
							case System.Data.ConnectionState.Connecting:
								needsReconncetion = true;
								break;
							default:
								needsReconncetion = false;
								break;
						}
					}
				}
			}
			catch (Exception e)
			{
				exceptions.Add(e);
			}
			finally
			{
				try
				{
					// Releasing in finally frees the connection whether the run ended normally or
					// through a recorded failure.
					stmt?.Dispose();
					connectionHelper.Release();
				}
				catch (Exception e)
				{
					exceptions.Add(e);
				}
			}
		}
	}
}
