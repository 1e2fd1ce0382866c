/*
 * Runs MSOnline PowerShell commands for one tenant on a runspace that a static cache shares per
 * tenant, and stores each returned object as a partitioned database record. The constructor calls
 * InitializeRunspace, which sets msolReportRunspace; Collect then connects, walks the tenant's
 * collection configs and calls CollectByConfig<T> by reflection, closed over each config's source
 * type. CollectByConfig starts the command asynchronously, and the DataAdded handler turns each
 * streamed PSObject into a record through CreateObjectAndInsertToDb. Between these steps they
 * share instance state: currentConfig, dataCollection and InitialSyncStatCalculator. Per-type
 * flags in executeStatus decide whether a new partition replaces the old one or is thrown away.
 */
using Zalmevan.Configurations;
using System;
using Zalmevan.Common;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using NHibernate;
using NHibernate.Util;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.Remoting;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Statistics;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Polly;
using Console = System.Console;
using Zalmevan.Office365.Operations.Reporting;
using System.Text.Json;
using System.Reflection;
using System.Threading;
using ExchPsClient = Zalmevan.Office365.Util.ExchPsClient;

namespace Zalmevan.Office365.Azure.Msol.Operations.Reporting
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in another application domain use an instance
    /// by reference rather than by copy.
    /// </summary>
    public class MsolPsClient : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Static, so every client for the same tenant id reuses one opened runspace. An entry is
        /// stored only when creation succeeded, and it is replaced only through
        /// InitializeRunspace(true).
        /// </summary>
        private static LinkedHashMap<int, Runspace> runspaceCacheMap = new LinkedHashMap<int, Runspace>();
        private int tenantId;
        /// <summary>
        /// The constructor sets this, but Collect overwrites it with
        /// MsolDataCollector.IsFirstSyncOfDay before any collection.
        /// </summary>
        private bool isFirstSyncOfToday = false;
        private bool isManualSync = false;

        /// <summary>
        /// Open generic CollectByConfig&lt;T&gt;. GenericUtil.InvokeGenericMethod closes it at run
        /// time with each config's sourceType.
        /// </summary>
        private static readonly MethodInfo CollectMethodInfo = typeof(MsolPsClient).GetMethod(nameof(CollectByConfig), BindingFlags.Instance | BindingFlags.Public);
        /// <summary>
        /// Static generic parser, closed the same way over the config's sourceType in
        /// CreateObjectAndInsertToDb to build a typed record from a PSObject.
        /// </summary>
        private static readonly MethodInfo PowerShellObjectParser = typeof(PowerShellDataParser).GetMethod(nameof(PowerShellDataParser.ProcessObject), BindingFlags.Static | BindingFlags.Public);
        Runspace msolReportRunspace = null;
        /// <summary>
        /// Per source type, true once at least one config of that type has succeeded. Being
        /// instance state, the flags build up over repeated Collect calls on the same client. A
        /// false flag tells CollectByConfig to create a fresh partition before it collects.
        /// </summary>
        private Dictionary<Type, bool> executeStatus = new ();
        /// <summary>
        /// Makes the tracker event for record-conversion failures fire at most once per client;
        /// every failure is still logged.
        /// </summary>
        private bool createObjectErrorLogged = false;

        #region Constructors

        [Obsolete("This constructor is not used.")]
        public MsolPsClient()
        {
        }

        /// <summary>
        /// Stores the flags and obtains the tenant's runspace. Any exception during setup is caught
        /// here, so msolReportRunspace can still be null after construction.
        /// </summary>
        public MsolPsClient(int tenantId, bool isManualSync = false, bool isFirstSyncOfToday = false)
        {
            try
            {
                this.tenantId = tenantId;
                this.isManualSync = isManualSync;
                this.isFirstSyncOfToday = isFirstSyncOfToday;

                this.InitializeRunspace();
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Passing true drops the cached entry first, which forces a new runspace and a fresh
        /// connection. If GetNewRunspace returns null, nothing is cached, msolReportRunspace
        /// becomes null, and the next call tries to create one again.
        /// </summary>
        public void InitializeRunspace(bool removeExistingAndCreate = false)
        {
            if (removeExistingAndCreate)
            {
                if (runspaceCacheMap.ContainsKey(tenantId))
                {
                    runspaceCacheMap.Remove(tenantId);
                }
            }
            
            if (!runspaceCacheMap.ContainsKey(tenantId))
            {
                msolReportRunspace  = GetNewRunspace();
                if (msolReportRunspace != null)
                {
                    runspaceCacheMap[tenantId] = msolReportRunspace;
                }
            }
            else
            {
                msolReportRunspace = runspaceCacheMap[tenantId];
            }
        }

        /// <summary>
        /// Tries the module bundled under the config root first. On any failure it calls itself
        /// once with the bare name "MSOnline", so PowerShell resolves an installed module instead.
        /// Example: the bundled path fails, the retry with "MSOnline" also fails, and because
        /// moduleToLoad now equals msolServiceString the method returns null and does not recurse
        /// again.
        /// </summary>
        Runspace GetNewRunspace(string moduleToLoad = null)
        {

            string msolServiceString = "MSOnline";
            moduleToLoad ??= ProductFolder.configRoot + "\\office365\\lib\\msps\\MSOnline";

            // The folder is unblocked before the module is imported from it.
            PowerShellUtil.UnblockFolder(ProductFolder.configRoot + "\\office365\\lib\\msps");
            try
            {
                Log.Info($"Going to load module: {moduleToLoad}");
                // The install check runs only for the fallback by-name load, and its result is
                // only logged.
                if (moduleToLoad.Equals(msolServiceString))
                {
                    bool isMsOnlineInstalled = MsolPsHelper.InstallMsOnlineModule(false);
                    Log.Info($"MSOnline module {(isMsOnlineInstalled ? "" : "not ")}found");
                }

                Runspace newRunspace = CreateRunspace(moduleToLoad);
                // The new runspace is passed explicitly because msolReportRunspace is not set yet.
                // Passing moduleToLoad makes the connection import the module once more before
                // connecting.
                bool connected = ConnectToMsOnlineService(String.Empty, newRunspace, true, moduleToLoad);

                // Throwing sends a failed connection into the same fallback path as a creation
                // error.
                if (!connected) throw new Exception("ZalmeVan is unable to connect to Msol Service.");

                return newRunspace;
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent("Msol-PS" , "Creating Runspace failed with error. " + e.ToJsonString());
                Log.Info("Unable to load MSOnline module.");
                Log.Exception(e);
                Tracker.UpdateAppEvent("Msol-PS", "Error when loading module: " + moduleToLoad);
                
                if (!moduleToLoad.Equals(msolServiceString))
                {
                    Log.Info($"Failed to create Runspace. Retrying with System-installed MSOnline module.");
                    return GetNewRunspace(msolServiceString);
                }
                return null;
            }
        }

        /// <summary>
        /// Opens a runspace from a default session state that imports the module. After the first
        /// failure it calls ExchPsClient.SetExecutionPolicy and tries exactly once more. A second
        /// failure returns null instead of throwing.
        /// </summary>
        private Runspace CreateRunspace(string moduleToLoad, bool canRetry = true)
        {
            Log.Info("Creating new Runspace.");
            try
            {
                InitialSessionState sessionState = InitialSessionState.CreateDefault();
                sessionState.ImportPSModule(new[] { moduleToLoad });
                Runspace newRunspace = RunspaceFactory.CreateRunspace(sessionState);
                newRunspace.Open();
                return newRunspace;
            }
            catch (Exception e)
            {
                if (canRetry)
                {
                    Log.Exception(e, "Failed creating MSOL Runspace. Retrying..");
                    ExchPsClient.SetExecutionPolicy();
                    return CreateRunspace(moduleToLoad, false);
                }
                else
                {
                    Log.Exception(e, "Failed again.");
                    Tracker.UpdateAppEvent("Msol-PS" , $"Error when loading module: {moduleToLoad}. {e.Message}");
                    return null;
                }
            }
        }

        #endregion Constructors

        #region Powershell Management and Generic Methods


        /// <summary>
        /// Runs Connect-MsolService on the given runspace, or on the instance's runspace when none
        /// is given. The call counts as failed if any record reaches the error stream or an
        /// exception is thrown. The retry passes canRetry false and moduleToLoad null, so there are
        /// at most two attempts and the second does not re-import the module.
        /// </summary>
        public bool ConnectToMsOnlineService(string azureEnvironment = "", Runspace runspace = null, bool canRetry = true, string moduleToLoad = null)
        {
            bool isConnected = false;
            string errorMessage = "";
            try
            {
                // A new PowerShell object is created for each connection attempt, as the inline
                // comment says; the runspace itself is reused.
                using (PowerShell cmdInstalledPowerShellObj = PowerShell.Create()) // New instance of powershell is necessary for each connection creation.
                {
                    cmdInstalledPowerShellObj.Runspace = runspace ?? msolReportRunspace;
                    if (moduleToLoad != null)
                    {
                        cmdInstalledPowerShellObj.Commands.AddCommand("Import-Module").AddParameter("Name", moduleToLoad);
                        var _ = cmdInstalledPowerShellObj.Invoke(); // Import module
                    }

                    cmdInstalledPowerShellObj.AddCommand("Connect-MsolService");
                    cmdInstalledPowerShellObj.Invoke();
                    
                    // This is logged after Invoke whatever the error stream holds; the error check
                    // below decides the result.
                    Log.Info("Connected to Msol Service");
                    
                    if (cmdInstalledPowerShellObj.Streams.Error.Count > 0)
                    {
                        Log.Info("Errors found in Connect-MsolService");

                        foreach (ErrorRecord errorRecord in cmdInstalledPowerShellObj.Streams.Error)
                        {
                            Log.Error(errorRecord.ToString());
                            // Joins each error's CategoryInfo.Reason with newlines. Example: two
                            // errors give "ReasonA\nReasonB" as the single tracker message.
                            errorMessage = errorMessage + (errorMessage.Length > 0 ? "\n" : "")+errorRecord.CategoryInfo.Reason;
                        }

                        Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent("MSOL-Connection-Error", errorMessage );
                    }

                    cmdInstalledPowerShellObj.Streams.ClearStreams();
                }

                if (errorMessage.IsNullOrEmpty())
                {
                    isConnected = true;
                }
            }
            catch (Exception e)
            {
                errorMessage = e.ToString();
                Tracker.UpdateAppEvent("MSOL-Connection-Exception", errorMessage);
                Log.Error("Error when connecting to MSOL Service: " + errorMessage + "\nQuitting collection of MsolObjects.");
            }

            if ( ! isConnected & canRetry)
            {
                Log.Enabled("Retrying with same data...");

                return ConnectToMsOnlineService( azureEnvironment, runspace, false, null);

            }

            return isConnected;
        }
        #endregion        
        

        #region MSOL Object Collection

        /// <summary>
        /// Returns null when the connection fails; otherwise returns the DeepCopy of executeStatus.
        /// A null collectionConfigs means a full sync over the tenant's configured items. A
        /// supplied list collects only those items and is reported to post-collection as not a full
        /// sync. InitialSyncStatCalculator is assigned first because CollectByConfig and the data
        /// handler read it.
        /// </summary>
        public Dictionary<Type,bool> Collect(InitialSyncStatCalculator initialSyncStatController, List<MsolDataCollectionConfig> collectionConfigs = null)
        {
            Log.Info("Started Collecting MsolObjects.");
            InitialSyncStatCalculator = initialSyncStatController;
            
            if (!ConnectToMsOnlineService()) return null;

            isFirstSyncOfToday = MsolDataCollector.IsFirstSyncOfDay(tenantId);
            if (isFirstSyncOfToday)
                Log.Info("MsolObjects -- First Sync is initialized.");

            List<Type> typesTobeCollected = new List<Type>();

            bool isFullSync = collectionConfigs == null;

          
            collectionConfigs = collectionConfigs ?? MsolDataCollectionConfig.GetDataCollectionConfigItems(tenantId);

            foreach (var configItem in collectionConfigs)
            {
                // The first time a type is seen its flag is set to false, so CollectByConfig opens
                // a new partition for it.
                if (!executeStatus.ContainsKey(configItem.sourceType))
                    executeStatus[configItem.sourceType] = false;

                // Only the first word of the cmdlet is logged. Example: "Get-X -All" logs as
                // "Get-X".
                Log.Info($"Collecting '{(configItem.cmdlet.Contains(" ") ? configItem.cmdlet.Substring(0, configItem.cmdlet.IndexOf(" ")) : configItem.cmdlet)}' with " +
                               $"{configItem.parameters?.ToJsonString()}...");

                // The OR makes a type successful if any of its configs succeeded. Example: false
                // then true gives true, and true then false stays true.
                executeStatus[configItem.sourceType] |= (bool)GenericUtil.InvokeGenericMethod(CollectMethodInfo, configItem.sourceType, this, new object[] { configItem });

                // Keeps each type once, in order of first appearance, for the post-collection
                // step.
                if(!typesTobeCollected.Contains(configItem.sourceType))
                    typesTobeCollected.Add(configItem.sourceType);
            }

            // MsolUser partitions are settled here rather than in CollectByConfig. The old
            // partition is deleted only when some MsolUser config succeeded; otherwise the newly
            // created partition is deleted, which keeps the earlier data.
            if (executeStatus.ContainsKey(typeof(MsolUser)))
            {
                if (executeStatus[typeof(MsolUser)])
                {
                    bool partitionDeleted = MultiTenantTableManager.DeleteOldPartition<MsolUser>(tenantId);
                    Log.Info($"MSOL Data Collection - Partition deletion status for {typeof(MsolUser)}: {partitionDeleted}");
                }
                else
                {
                    MultiTenantTableManager.DeleteCurrentPartition<MsolUser>(tenantId);
                    Log.Info("Error occurred when fetching MsolUser data. Hence not deleting old partition. Instead, deleted the current partition.");
                }
            }

            // When no config has MsolUser as its source type, false is passed as its status.
            MsolDataCollector.PerformPostCollectionActivities(tenantId, typesTobeCollected, new Dictionary<string, object>()
            {
                { "InitialStateController", initialSyncStatController },
                { "isFullSync", isFullSync }
            }, executeStatus.ContainsKey(typeof(MsolUser)) && executeStatus[typeof(MsolUser)]);

            Log.Info("MsolObjects data collections completed.");

            return executeStatus.DeepCopy();
        }

        /// <summary>
        /// Builds the command from the config: a script when isPSScript is set, otherwise a cmdlet
        /// with its parameters. Rows are inserted by the DataAdded handler while the command runs
        /// asynchronously. Returns true only if the pipeline reported no errors, and false after an
        /// exception or a failed start.
        /// </summary>
        public bool CollectByConfig<T>(MsolDataCollectionConfig config) where T : IPartitionRecord, new()
        {
            try
            {
                // Set before execution because the DataAdded handler reads it to parse and store
                // each object.
                currentConfig = config;
                using (PowerShell cmdInstalledPowerShellObj = PowerShell.Create())
                {
                    cmdInstalledPowerShellObj.Runspace = msolReportRunspace;
                    if (config.isPSScript)
                    {
                        cmdInstalledPowerShellObj.AddScript(config.cmdlet);
                    }
                    else
                    {
                        cmdInstalledPowerShellObj.AddCommand(config.cmdlet);
                    }
                    
                    if (config.parameters != null)
                    {
                        foreach (var parameter in config.parameters)
                        {
                            // A null value adds the parameter by name only, as a switch.
                            if (parameter.Value == null)
                                cmdInstalledPowerShellObj.AddParameter(parameter.Key);
                            else
                                cmdInstalledPowerShellObj.AddParameter(parameter.Key, parameter.Value);
                        }
                    }

                    // With no success yet for this type, a new partition is created first. Once a
                    // config of the type succeeds, later configs of that type append to the same
                    // partition.
                    if (!executeStatus[typeof(T)])
                    {
                        MultiTenantTableManager.CreateNewPartition<T>(tenantId);

                        // Only during an initial sync, and only for MsolUser,
                        // MsolUserViewMap.CreateView is also called.
                        if (InitialSyncStatCalculator.isInitialSync && typeof(T) == typeof(MsolUser))
                        {
                            MsolUserViewMap.CreateView(-1);
                        }
                    }
                    
                    // A new collection is made for each call, and the handler is attached before
                    // execution starts so no streamed object is missed.
                    dataCollection = new PSDataCollection<PSObject>();
                    dataCollection.DataAdded += MsolPSDataCollection_DataAdded;
                    var asyncResult = ExecuteAsync(cmdInstalledPowerShellObj, dataCollection);
                    
                    if (asyncResult == null)
                    {
                        Log.Error("Ërror occurred when executing MSOL command-let.");
                        return false;
                    }
                    
                    // Polls every five seconds until the invocation is complete and the handler
                    // has drained the buffer; ReadAll removes the items it returns. This way the
                    // partition steps below run only after every row has been inserted.
                    while (!asyncResult.IsCompleted || dataCollection.Count > 0)
                    {
                        Thread.Sleep(5000);
                    }

                    Log.Info($"{typeof(T)} IsCompleted:{asyncResult.IsCompleted}");

                    // Runs the post-collection task only when the config asks for one and there
                    // were no errors. The old partition is deleted here for every type except
                    // MsolUser, which Collect handles.
                    if (currentConfig.hasPostCollectionTask && !cmdInstalledPowerShellObj.HadErrors)
                    {
                        if (typeof(T) != typeof(MsolUser))
                        {
                            bool partitionDeleted = MultiTenantTableManager.DeleteOldPartition<T>(tenantId);
                        }

                        MsolDataCollectionConfig.PostCollectionTask<T>(new Dictionary<string, object>()
                        {
                            { "TenantId", tenantId }, 
                            { "InitialStateController", InitialSyncStatCalculator }
                        });
                    }

                    // For types other than MsolUser, a failed run drops the partition it just
                    // filled.
                    if (cmdInstalledPowerShellObj.HadErrors &&
                        typeof(T) != typeof(MsolUser))
                    {
                        MultiTenantTableManager.DeleteCurrentPartition<T>(tenantId);
                    }

                    cmdInstalledPowerShellObj.Streams.ClearStreams();

                    return !cmdInstalledPowerShellObj.HadErrors;
                }
            }

            catch (Exception e)
            {
                Tracker.UpdateAppEvent($"MSOLPsExecErr-Command:" + config.cmdlet, e.ToJsonString());
                Log.Exception(e);
            }
            
            // Reached only after an exception. Post-collection work is skipped, and for types
            // other than MsolUser the current partition is removed.
            if (typeof(T) != typeof(MsolUser))
            {
                Log.Info($"Execution failed for : {typeof(T)} -- Hence post collection tasks prevented from running.");
                MultiTenantTableManager.DeleteCurrentPartition<T>(tenantId);
            }

            return false;
        }

        private PSDataCollection<PSObject> dataCollection;
        private MsolDataCollectionConfig currentConfig;
        public InitialSyncStatCalculator InitialSyncStatCalculator;

        /// <summary>
        /// ReadAll takes everything buffered at that moment, so one event can store several objects
        /// and a later event can find the buffer empty. Objects are parsed with currentConfig, the
        /// config that was set when this collection began.
        /// </summary>
        private void MsolPSDataCollection_DataAdded(object msolDataCollection, DataAddedEventArgs eventArgs)
        {
            try
            {
                Collection<PSObject> result = ((PSDataCollection<PSObject>)msolDataCollection).ReadAll();
                foreach (var psObject in result)
                {
                    CreateObjectAndInsertToDb(currentConfig, psObject, tenantId, InitialSyncStatCalculator);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        #endregion

        #region Single Object Collection

        /// <summary>
        /// Finds the config that matches the cmdlet and type among the tenant's items, runs the
        /// command synchronously, and stores only the first result. InitialSyncStatCalculator is
        /// whatever Collect last set it to; when it is null, the analysis step is skipped.
        /// </summary>
        public void GetObjectAndStoreInDB(int tenantId, string commandLet,
             Dictionary<string, string> parameters, Type sourceType)
        {

            DataCollectionConfig config = MsolDataCollectionConfig.GetCollectionConfig(tenantId, MsolDataCollectionConfig.GetDataCollectionConfigItems(tenantId),
                commandLet, sourceType);

            using (PowerShell cmdInstalledPowerShellObj = PowerShell.Create())
            {
                cmdInstalledPowerShellObj.AddCommand(commandLet);
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        if (parameter.Value == null)
                            cmdInstalledPowerShellObj.AddParameter(parameter.Key);
                        else
                            cmdInstalledPowerShellObj.AddParameter(parameter.Key, parameter.Value);
                    }
                }

                // Execute assigns msolReportRunspace to this PowerShell object before invoking it.
                Collection<PSObject> results = Execute(cmdInstalledPowerShellObj);
                if (results != null && results.Count > 0)
                {
                    PSObject result = results[0];

                    if (result != null)
                    {
                        CreateObjectAndInsertToDb(config, result, tenantId, InitialSyncStatCalculator);
                    }
                }

                cmdInstalledPowerShellObj.Streams.ClearStreams();
            }
        }
        
        /// <summary>
        /// Builds a typed record with the generic parser from the config's property map and the
        /// PSObject. TenantId is set through the property map before Transform runs, so the
        /// transform sees the tenant. Any failure is logged and that one row is skipped, so the
        /// rest of the stream continues.
        /// </summary>
        private void CreateObjectAndInsertToDb(DataCollectionConfig dataCollectionConfig,
            PSObject psObject, int tenantId, InitialSyncStatCalculator initialSyncStatCalculator)
        {
            try
            {
                ITransformRecord transformableObject =
                    (ITransformRecord)GenericUtil.InvokeGenericMethod(PowerShellObjectParser,
                        dataCollectionConfig.sourceType,
                        null, new object[] { dataCollectionConfig.propertyInfo, psObject, true});
                IPartitionRecord transformedObject = (IPartitionRecord)transformableObject;
                dataCollectionConfig.propertyInfo["TenantId"].SetValue(transformedObject, tenantId);
                
                transformableObject.Transform();

                // Because of the null-conditional call, the cast to MsolDirectoryObject is
                // evaluated only when a calculator is present.
                initialSyncStatCalculator?.AnalyseMsolObjects((MsolDirectoryObject)transformableObject);
                
                MultiTenantTableManager.Insert(transformedObject);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                if (!createObjectErrorLogged)
                {
                    Tracker.UpdateAppEvent("Msol-Src-Error", "stack: " + e.StackTrace);
                    createObjectErrorLogged = true;
                }
            }
        }
        #endregion


        #region PowerShell Methods

        /// <summary>
        /// Adds a TenantId parameter holding the tenant's scope GUID string from ScopeInfoCache,
        /// then runs the command through the PowerShell-object overload.
        /// </summary>
        public Collection<PSObject> Execute(string cammand, bool isRetry = false)
        {
            using (PowerShell psInstance = PowerShell.Create())
            {
                psInstance.AddCommand(cammand);
                psInstance.AddParameter("TenantId", ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId).ToString());
                var results = Execute(psInstance, isRetry);
                psInstance.Streams.ClearStreams();
                return results;
            }
        }

        /// <summary>
        /// Runs on the shared runspace and prints and clears the streams. On an exception it
        /// retries once with the same PowerShell object, and returns null if that attempt also
        /// throws. Unlike ExecuteAsync, it does not recreate the runspace.
        /// </summary>
        public Collection<PSObject> Execute(PowerShell powerShell, bool isThisARetriedAttempt = false)
        {
            try
            {
                powerShell.Runspace = msolReportRunspace;
                Collection<PSObject> result = powerShell.Invoke();
                PowerShellUtil.PrintStreamsAndClear(powerShell);
                
                return result;
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent("Msol-PSExecute-Failed", null);
                Log.Enabled("Error when fetching MSOL objects: " + e.Message + Environment.NewLine + e.ToString());

                if (!isThisARetriedAttempt)
                {
                    return Execute(powerShell, true);
                }
            }
            return null;
        }

        

        public Collection<PSObject> Execute(string command, Dictionary<string, object> parameters)
        {
            parameters = parameters ?? new Dictionary<string, object>();
            // TenantId is added only when the caller did not supply it and the command is not
            // New-Object.
            if (parameters.NotContainsKey("TenantId") && command != "New-Object")
                parameters.Add("TenantId", ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId).ToString());

            using (PowerShell psInstance = PowerShell.Create())
            {
                psInstance.Runspace = msolReportRunspace;
                psInstance.Commands.AddCommand(command);
                psInstance.AddParameters(parameters);
                Collection<PSObject> results = Execute(psInstance);
                psInstance.Streams.ClearStreams();
                return results;
            }
        }

        /// <summary>
        /// Executes the psInstance in Async mode with **connectivity retry policy** attached.
        /// </summary>
        /// <param name="powerShell">PowerShell instance.</param>
        /// <param name="psDataCollection">data-collector object.</param>
        /// <param name="isBeingRetried">is this an initial attempt or retry. defaults to false.</param>
        public IAsyncResult ExecuteAsync(PowerShell powerShell, PSDataCollection<PSObject> psDataCollection, bool isBeingRetried = false)
        {
            try
            {
                // The error-stream handler is attached only on the first attempt, so a retry does
                // not add a second subscription for the same PowerShell object.
                powerShell.Runspace = msolReportRunspace;
                if (!isBeingRetried)
                    powerShell.Streams.Error.DataAdded += PowerShellUtil.Error_DataAdded;

                // Async invocation is used because exceptions are not caught when using synchronous methods like Invoke().
                IAsyncResult asyncResult = RetryUtil.internetConnectivityRetryPolicy.Execute(() => powerShell.BeginInvoke<PSObject, PSObject>(input: null, output: psDataCollection));

                // This tracker event fires only when the second attempt started successfully.
                if (isBeingRetried) Tracker.UpdateAppEvent("Msol-PSExecuteAsync-RetrySuccess", null);

                return asyncResult;
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent("Msol-PSExecuteAsync-Failed", null);
                Log.Enabled("Error when fetching MSOL objects: " + e.Message + Environment.NewLine + e.ToString());
                // On the first failure the tenant's runspace is dropped from the cache and
                // recreated, then one more attempt is made. If that also fails, the method returns
                // null.
                if (!isBeingRetried)
                {
                    InitializeRunspace(true);
                    return ExecuteAsync(powerShell, psDataCollection, true);
                }
            }

            return null;
        }
        #endregion
        
        /// <summary>
        /// Does nothing; the runspace stays in the static cache for later clients of the same
        /// tenant.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
