/*
 * Keeps a process-wide registry of initializer profiles, each keyed by uniqueId, and runs the
 * matching initializer type on demand. Load registers a profile the first time its uniqueId is
 * seen and asks MicroserviceCacheLoaderConfig whether this instance may run it. It then either
 * stops (save-only mode) or creates the initializer by reflection and hands it the registered
 * profile. LazyLoad adds a guard that skips ids already run at least once, based on the runCount
 * kept on the registered profile. Profiles are never removed here, so they can be listed later
 * through PrintQueue or EnumerateQueue.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.MicroserviceManagement.Data;

namespace Zalmevan.ProductCore.Essentials.OnDemandAction;

public class OnDemandInitializer
{
    /// <summary>
    /// Load enqueues a profile only when no entry with its uniqueId exists, so lookups by uniqueId
    /// find the first profile registered for that id.
    /// </summary>
    private static ConcurrentQueue<OnDemandInitializerContextProfile>
        cacheIdentifiers = new ConcurrentQueue<OnDemandInitializerContextProfile>();

    public static void Load<T>(OnDemandInitializerContextProfile context) where T : IOnDemandInitializer, new()
    {
        Load(typeof(T), context, false);
    }

    /// <summary>
    /// Registers the profile and checks access but never runs the initializer. runCount stays 0, so
    /// a later Load or LazyLoad for the same id will still run it.
    /// </summary>
    public static void SaveConfigLoadOnActivation<T>(OnDemandInitializerContextProfile context)
        where T : IOnDemandInitializer, new()
    {
        Load(typeof(T), context, true);
    }

    public static void LazyLoad<T>(OnDemandInitializerContextProfile context) where T : IOnDemandInitializer, new()
    {
        LazyLoad(typeof(T), context);
    }

    /**
     * It loads cache only if it is not loaded before, checks onDemandInitializerContextProfile.uniqueId
     */
    public static void LazyLoad(Type cacheLoaderType, OnDemandInitializerContextProfile context)
    {
        // Example: after Load has run id "A" once, runCount is 1 and this call returns early. If
        // "A" was only saved through SaveConfigLoadOnActivation, or is not queued at all, loading
        // goes ahead.
        var obj = cacheIdentifiers.FirstOrDefault(x => x.uniqueId == context.uniqueId);
        if (obj != null && obj.runCount > 0)
        {
            Log.Info("Skip Initializing. uniqueId already exist. unique Id:" + context.uniqueId);
            return;
        }

        Load(cacheLoaderType, context);
    }

    /**
     * Anytime cacheLoaderClass can run, and can call this method
     */
    public static void Load(
        Type cacheLoaderType,
        OnDemandInitializerContextProfile context, bool saveConfigAndLoadLater = false)
    {
        try
        {
            // This is written on the caller's context even when an earlier profile with the same
            // uniqueId is already queued. In that case the queued profile keeps its own type and
            // data.
            context.cacheLoaderType = cacheLoaderType;
            var exist = cacheIdentifiers.Any(x => x.uniqueId == context.uniqueId);
            if (!exist)
            {
                cacheIdentifiers.Enqueue(context);
            }

            // The profile stays registered even when access is denied, so a later call can still
            // run it.
            if (!MicroserviceCacheLoaderConfig.VerifyAccessForCacheLoaderInstance(context.uniqueId))
            {
                Log.Info(context.uniqueId + " Not Initialized");
                return;
            }

            if (saveConfigAndLoadLater)
            {
                Log.Info(context.uniqueId + " config saved and will load on activation");
                return;
            }

            // Uses the queued profile rather than context, so a repeated call for an existing id
            // increments and passes the first registered profile. Example: calling Load twice with
            // id "A" runs the initializer twice and leaves runCount at 2.
            var obj = cacheIdentifiers.FirstOrDefault(x => x.uniqueId == context.uniqueId);
            obj!.runCount += 1;
            // Creates a fresh instance on every run through the parameterless constructor. The
            // generic overloads guarantee that constructor exists through new(); the Type
            // overloads do not.
            IOnDemandInitializer onDemandInitializerObj =
                (IOnDemandInitializer)Activator.CreateInstance(cacheLoaderType);
            onDemandInitializerObj.Initialize(obj);
        }
        catch (Exception e)
        {
            // Errors from construction or Initialize are logged with the context as JSON and not
            // rethrown, so callers never see a failed initialization.
            Log.Exception(e);
            Log.Error(context.ToJsonString());
        }
    }

    public static void PrintQueue()
    {
        Log.Info(cacheIdentifiers.ToJsonString());
        Log.Info(
            MicroserviceCacheLoaderConfig.configByCacheLoaderUniqueInstanceKey
                .ToJsonString());
    }

    /// <summary>
    /// Enumerating a ConcurrentQueue works on a snapshot, so profiles enqueued during the loop are
    /// not seen.
    /// </summary>
    public static IEnumerable<OnDemandInitializerContextProfile> EnumerateQueue()
    {
        foreach (var profile in cacheIdentifiers)
        {
            yield return profile;
        }
    }
}

[DebuggerDisplay("{uniqueId}")]
public class OnDemandInitializerContextProfile
{
    public string uniqueId;
    public object data;

    public List<MicroserviceInfo>
        services; // This is applicable for microservice, run this cache load for only specified service

    public bool
        loadOnlySpecifiedServiceCache; // This is applicable for microservice. Load cache only from specified service

    public Type cacheLoaderType;

    /// <summary>
    /// Load increments this just before each Initialize call; LazyLoad treats any value above 0 as
    /// already loaded.
    /// </summary>
    public int runCount;

    public OnDemandInitializerContextProfile(string uniqueId, object data)
    {
        this.uniqueId = uniqueId;
        this.data = data;
    }
}
