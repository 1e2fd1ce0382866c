/*
 * Changes garbage-collector settings for the IIS application pool this process runs in. It edits
 * the pool's environmentVariables in applicationHost.config through ServerManager, finding the
 * pool by the APP_POOL_ID environment variable. FindElement locates both the pool entry and any
 * existing variable entry. ChangeGCMode and EnableBackgroundGC each update or add one DOTNET_
 * variable, commit, and recycle the pool, so the setting takes effect only in the restarted worker
 * process.
 */
using Zalmevan.Common.Abstract;
using Zalmevan.Common.Utils;
using Microsoft.Web.Administration;
using System;
using System.Security.Cryptography;

namespace Zalmevan.Common.ApplicationGCSettings
{
	public class EditGCSettings
	{
		/// <summary>
		/// implementation for performing IIS settings modification
		/// </summary>
		private static void ChangeGCMode(bool isServer = true)
		{
			// Without a pool name there is no entry to edit, so the method logs and leaves IIS
			// untouched.
			var appPoolName = Environment.GetEnvironmentVariable("APP_POOL_ID");
			if (string.IsNullOrEmpty(appPoolName))
			{
				Log.Error("Could not detect IIS Application Pool name.");
				return;
			}

			try
			{
				using (var serverManager = new ServerManager())
				{
					var config = serverManager.GetApplicationHostConfiguration();
					var appPools = config.GetSection("system.applicationHost/applicationPools");
					var appPoolsCollection = appPools.GetCollection();
					// Pools are add elements keyed by their name attribute, and FindElement
					// compares both the tag and the name without regard to case.
					var appPool = FindElement(appPoolsCollection, "add", "name", appPoolName);

					if (appPool == null)
						throw new InvalidOperationException("Element not found!");

					var envVars = appPool.GetCollection("environmentVariables");

					// Updating an existing entry instead of always adding one keeps a single
					// DOTNET_gcServer entry in the pool.
					var gcServerVar = FindElement(envVars, "add", "name", "DOTNET_gcServer");
					if (gcServerVar != null)
					{
						gcServerVar["value"] = isServer ? "1" : "0";
						Log.Enabled($"Updated DOTNET_gcServer to {(isServer ? "1" : "0")}");
					}
					else
					{
						var newEnvVar = envVars.CreateElement("add");
						newEnvVar["name"] = "DOTNET_gcServer";
						newEnvVar["value"] = isServer ? "1" : "0";
						envVars.Add(newEnvVar);
						Log.Enabled($"Added DOTNET_gcServer with value {(isServer ? "1" : "0")}");
					}

					// Changes are written only here, and they must be committed before Recycle
					// because the restarted worker process, which includes this application, reads
					// the variables at startup.
					serverManager.CommitChanges();

					serverManager.ApplicationPools[appPoolName].Recycle();
				}
			}
			catch (Exception e)
			{
				Log.Exception(e,"Failed to Modify IIS");
			}
		}
		/// <summary>
		/// Sets DOTNET_gcConcurrent to 1 for the current pool and recycles it. Returns false when
		/// the pool name is missing or any IIS step throws, including pool not found, and true
		/// otherwise.
		/// </summary>
		public static bool EnableBackgroundGC(string healthCheckUrl = null,
			TimeSpan? startupTimeout = null)
		{
			var appPoolName = Environment.GetEnvironmentVariable("APP_POOL_ID");
			if (string.IsNullOrEmpty(appPoolName))
			{
				Log.Error("Could not detect IIS Application Pool name.");
				return false;
			}

			startupTimeout ??= TimeSpan.FromSeconds(90);

			try
			{
				using (var serverManager = new ServerManager())
				{
					var config = serverManager.GetApplicationHostConfiguration();
					var appPools = config.GetSection("system.applicationHost/applicationPools");
					var appPoolsCollection = appPools.GetCollection();
					var appPool = FindElement(appPoolsCollection, "add", "name", appPoolName);

					if (appPool == null)
						throw new InvalidOperationException("Element not found!");

					var envVars = appPool.GetCollection("environmentVariables");

					var gcVar = FindElement(envVars, "add", "name", "DOTNET_gcConcurrent");
					if (gcVar != null)
					{
						gcVar["value"] = "1";
						Log.Enabled($"Updated DOTNET_gcConcurrent to Enabled");
					}
					else
					{
						var newEnvVar = envVars.CreateElement("add");
						newEnvVar["name"] = "DOTNET_gcConcurrent";
						newEnvVar["value"] = "1";
						envVars.Add(newEnvVar);
						Log.Enabled($"Added DOTNET_gcConcurrent with value Enabled");
					}

					serverManager.CommitChanges();

					serverManager.ApplicationPools[appPoolName].Recycle();
				}
			}
			catch (Exception e)
			{
				Log.Exception(e, "Failed to Modify IIS");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns the first element with the given tag whose attributes match every name/value
		/// pair in keyValues, which holds alternating entries such as ("name", "DOTNET_gcServer").
		/// An empty keyValues matches the first element with the tag, and null means no match.
		/// </summary>
		private static ConfigurationElement FindElement(ConfigurationElementCollection collection,
		                                                    string elementTagName, params string[] keyValues)
		{
			foreach (ConfigurationElement element in collection)
			{
				if (String.Equals(element.ElementTagName, elementTagName,
				                  StringComparison.OrdinalIgnoreCase))
				{
					bool matches = true;

					for (int i = 0; i < keyValues.Length; i += 2)
					{
						// A missing attribute gives null, which equals only a null expected value;
						// other values are compared as text, ignoring case.
						object o = element.GetAttributeValue(keyValues[i]);
						string value = null;
						if (o != null)
						{
							value = o.ToString();
						}

						if (!String.Equals(value, keyValues[i + 1], StringComparison.OrdinalIgnoreCase))
						{
							matches = false;
							break;
						}
					}

					if (matches)
					{
						return element;
					}
				}
			}

			return null;
		}

	}
}
