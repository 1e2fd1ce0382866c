/*
 * Keeps an in-memory cache of resource profiles, indexed by service id, then profile class name,
 * then resource type. It also fronts the usage-tracking calls for callers that name a resource by
 * a generic type. The cache is filled from the database on the first Get that finds it empty.
 * AddOrUpdateResource writes through to the cache before resetting the matching usage record and
 * optionally persisting. UpdateResourceUsage and removeResourceUsage find or create the profile
 * for typeof(T).FullName, then hand the limit check and counter changes to ResourceUsageTracker.
 * OnLimitExceeded instantiates the profile's class by name and notifies it.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.ResourceManagement
{
    public class ResourceManager
    {
        // Default profile map
        public static Dictionary<int, Dictionary<string, Dictionary<int, ResourceInfo>>> resourceInfoByClass = new Dictionary<int, Dictionary<string, Dictionary<int, ResourceInfo>>>();

        /// <summary>
        /// Loads every persisted ResourceInfo into the cache without clearing it first. A failure
        /// on one record is logged and skipped so the rest still load; a failure fetching the list
        /// is logged and leaves the cache as it was.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                foreach (ResourceInfo resourceInfo in DBService.FetchDatabaseItems<ResourceInfo>())
                {
                    try
                    {
                        AddToCache(resourceInfo);
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e, "Error occurs while initializing ResourceManagerCache");

                    }

                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Creates any missing level of the three-level map, then stores the profile. The last
        /// write wins for a given service, class and resource type, so versions or drafts of one
        /// profile replace each other in the order they arrive.
        /// </summary>
        private static void AddToCache(ResourceInfo resourceInfo)
        {
            //Create Service Mapping
            if (resourceInfoByClass.NotContainsKey(resourceInfo.serviceId))

                resourceInfoByClass[resourceInfo.serviceId] = new Dictionary<string, Dictionary<int, ResourceInfo>>();

            if (resourceInfoByClass[resourceInfo.serviceId].NotContainsKey(resourceInfo.profileClassType))

                resourceInfoByClass[resourceInfo.serviceId][resourceInfo.profileClassType] = new Dictionary<int, ResourceInfo>();

            if (resourceInfoByClass[resourceInfo.serviceId][resourceInfo.profileClassType].NotContainsKey(resourceInfo.resourceType))

                resourceInfoByClass[resourceInfo.serviceId][resourceInfo.profileClassType][resourceInfo.resourceType] = new ResourceInfo();

            resourceInfoByClass[resourceInfo.serviceId][resourceInfo.profileClassType][resourceInfo.resourceType] = resourceInfo;

         


        }

        /// <summary>
        /// Order matters: cache first, then ResetOrUpdateUsage reads and rewrites the profile-level
        /// usage record, then the profile itself is saved when doPersist is true. Always returns
        /// true; exceptions reach the caller.
        /// </summary>
        public static bool AddOrUpdateResource(ResourceInfo resourceInfo,bool doPersist=false)
        {

            AddToCache(resourceInfo);
            ResourceUsageTracker.ResetOrUpdateUsage(resourceInfo);            

            if (doPersist)
                DBService.InsertIfUpdateFails(resourceInfo);
            return true;
        }

        /// <summary>
        /// Requires a cached profile for T under service 0 and the given resourceType. The new
        /// per-source record starts at usage 0 with the given limit and is inserted or updated as
        /// is.
        /// </summary>
        public static bool AssignNewSourceUsage<T>(int sourceId,int sourceType,int resourceType, int limit) {
            var className = typeof(T).FullName;

            ResourceInfo resourceInfo = Get(className, resourceType: resourceType);
            ResourceUsageTracker resourceUsageTracker = new ResourceUsageTracker(sourceType, sourceId, resourceInfo.profileId, resourceInfo.resourceType, limit, 0);
            ResourceUsageTracker.AddUsageSource(resourceUsageTracker);
            return true;
        }

        /// <summary>
        /// A missing key at any level throws, which is logged and turned into null, so null means
        /// not cached. Example: Get("X", 0, 2) reads resourceInfoByClass[0]["X"][2]. The lazy load
        /// runs only while the whole cache is empty.
        /// </summary>
        public static ResourceInfo Get(string classType, int serviceId = 0, int resourceType = 0)
        {
            ResourceInfo resourceInfo;

            try
            {
                if (resourceInfoByClass.Keys.Count == 0)
                    Initialize();

                resourceInfo = resourceInfoByClass[serviceId][classType][resourceType];
                return resourceInfo;
            }
            catch(Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }


        /// <summary>
        /// With no cached profile, builds one flagged for versioning and passes it to
        /// ConfigurationProfileInfo.PreserveObject. With an existing profile, a changed limit, say
        /// 100 to 150, is logged and written through AddOrUpdateResource. An unchanged limit
        /// returns the cached object without touching the database.
        /// </summary>
        public static ResourceInfo CreateUpdateUsageTracker<T>(int limitUsage=0, int serviceId = 0, int resourceType = 0)
        {
           var className= typeof(T).FullName;

           var resourceInfo= Get(className,serviceId ,resourceType );

            if (resourceInfo == null)
            {
                Log.Info(className + ",resourceUsageTracker : New Limit:" + (limitUsage).ToString() + "old:0");
                var newResourceInfo = new ResourceInfo();
                newResourceInfo.profileClassType = className;
                newResourceInfo.resourceType = resourceType;
                newResourceInfo.isVersionNeeded = true;
                newResourceInfo.limitUsage = limitUsage;
                newResourceInfo.serviceId = serviceId;
                ConfigurationProfileInfo.PreserveObject(newResourceInfo);
                return newResourceInfo;
            }
            else
            {
                if (resourceInfo.limitUsage != limitUsage)
                {
                    Log.Info(className + ",resourceUsageTracker : New Limit:" + limitUsage.ToString() + "old:" + resourceInfo.limitUsage.ToString());
                    resourceInfo.limitUsage = limitUsage;
                    AddOrUpdateResource(resourceInfo, true);

                }
                return resourceInfo;
            }
        }

        /// <summary>
        /// A missing profile is created with limit 0, which the tracker treats as unlimited, before
        /// the decrement is attempted.
        /// </summary>
        public static bool removeResourceUsage<T>(long sourceId = 0, int serviceId = 0, int resourceType = 0, int usageCount = 1, int sourceType = 0)
        {

            var className = typeof(T).FullName;

            var resourceInfo= Get(className, serviceId, resourceType);

            if (resourceInfo == null)
                resourceInfo = CreateUpdateUsageTracker<T>(0, serviceId, resourceType);

           return ResourceUsageTracker.removeResourceUsage(sourceId, sourceType, resourceInfo, usageCount);


        }

        /// <summary>
        /// Checks the limit first, then increments. Any exception, including a missing usage
        /// record, is logged and reported as false, the same as an exceeded limit.
        /// </summary>
        public static bool UpdateResourceUsage<T>(long sourceId = 0, int serviceId = 0, int resourceType = 0, int usageCount = 1, int sourceType = 0)
        {

            try
            {

                var className = typeof(T).FullName;

                var resourceInfo = Get(className, serviceId, resourceType);

                if (resourceInfo == null)
                    resourceInfo = CreateUpdateUsageTracker<T>(0, serviceId, resourceType);

                var type = Type.GetType(resourceInfo.profileClassType);

                var withinLimit = ResourceUsageTracker.CheckResourceUsage(sourceId, sourceType, resourceInfo, usageCount);

                if (!withinLimit)
                    return false;

                return ResourceUsageTracker.UpdateResourceUsage( sourceId, sourceType, resourceInfo, usageCount);//return false only  when source quota is exceeded
            }
            catch(Exception e)
            {
                Log.Exception(e);
                return false;
            }
            
        }

        /// <summary>
        /// Type.GetType with a name that is not assembly-qualified finds only types in the calling
        /// assembly or the core library; a null type skips the notice. The type needs a public
        /// parameterless constructor, and a class that does not implement IResourceManager is
        /// created and ignored.
        /// </summary>
        public static void OnLimitExceeded(ResourceInfo resourceInfo)
        {

            var resourceType = resourceInfo.profileClassType;

            var type = Type.GetType(resourceType);

            if (type != null)
            {


                var instance = Activator.CreateInstance(type);

                var task = instance as IResourceManager;

                if (task != null)
                {
                    task.OnLimitExceededAsync(resourceInfo);

                }


            }
        }
    }
}
