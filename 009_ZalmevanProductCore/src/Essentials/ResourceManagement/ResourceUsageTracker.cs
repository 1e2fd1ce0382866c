/*
 * Persistent usage counter for one resource profile, identified by source type, source id, profile
 * id and resource type, with a limit and two counts. usageCount is reset and capped, while
 * totalUsageCount only accumulates. Static helpers fetch records with NHibernate criteria through
 * DBService and write them back with insert-or-update. ResourceManager calls CheckResourceUsage
 * before UpdateResourceUsage, and ResetOrUpdateUsage whenever a profile is saved. The record with
 * sourceId 0 and sourceType 0 serves as the profile-level record. A limitUsage of 0 means no limit
 * in every check here.
 */
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;

namespace Zalmevan.ProductCore.Essentials.ResourceManagement
{
    public class ResourceUsageTracker
    {


        public virtual int sourceType { get; set; }
        public virtual int serviceId { get; set; }
        public virtual long sourceId { get; set; }
        public virtual int resourceProfileId { get; set; }
        public virtual int resourceType { get; set; }
        public virtual long assignedBy { get; set; }
        public virtual int limitUsage { get; set; }
        public virtual int usageCount { get; set; }
        public virtual int totalUsageCount { get; set; }
        public virtual int delegatedCount { get; set; }
        public virtual DateTime creationTime { get; set; }
        public virtual DateTime updateTime { get; set; }

        /// <summary>
        /// Stamps creation and update time with one UTC value and records the current delegation
        /// user as assignedBy, so a delegation context must exist. serviceId and the counts not
        /// passed in stay at 0.
        /// </summary>
        public ResourceUsageTracker(int sourceType, int sourceId, int resourceProfileId, int resourceType, int limitUsage, int usageCount)
        {
            this.sourceType = sourceType;
            this.sourceId = sourceId;
            this.resourceProfileId = resourceProfileId;
            this.resourceType = resourceType;
            this.limitUsage = limitUsage;
            this.usageCount = usageCount;
            this.creationTime = DateTime.UtcNow;
            this.updateTime = creationTime;
            this.assignedBy=DelegationContext.GetCurrentContext().userId;

            
           
        }

        /// <summary>
        /// Used when loading from the database and by ResetOrUpdateUsage for a first record; sets
        /// only the creation time and the zero source keys.
        /// </summary>
        public ResourceUsageTracker()
        {

           
            creationTime = DateTime.UtcNow;
            sourceId = 0;
            sourceType = 0;
        }

        /// <summary>
        /// Matches profile, source and resource type only, not sourceType or serviceId; returns the
        /// first match or null.
        /// </summary>
        internal static ResourceUsageTracker Get( int profileId, long sourceId = 0, int resourceType = 0)
        {
            var criteria = new Conjunction();
            criteria.Add(Restrictions.Eq("resourceProfileId", profileId));
            criteria.Add(Restrictions.Eq("sourceId", sourceId));
            criteria.Add(Restrictions.Eq("resourceType", resourceType));


            return DBService.FetchDatabaseFirstItem<ResourceUsageTracker>(criteria);

        }

        /// <summary>
        /// Fetches or creates the source-0 record for the profile and copies the profile's keys and
        /// limit onto it.
        /// </summary>
        internal static void ResetOrUpdateUsage(ResourceInfo resourceInfo)
        {
            var resourceUsageRecord = Get(resourceInfo.profileId, 0, resourceInfo.resourceType);

            if (resourceUsageRecord == null)
            {

                resourceUsageRecord = new ResourceUsageTracker();

            }

            resourceUsageRecord.resourceProfileId = resourceInfo.profileId;
            resourceUsageRecord.resourceType = resourceInfo.resourceType;
            resourceUsageRecord.limitUsage = resourceInfo.limitUsage;
            resourceUsageRecord.serviceId = resourceInfo.serviceId;
            // Every time they add new report  the company report count is set to 0, but overall count is preserved
            resourceUsageRecord.usageCount = 0;

            // Read before the save below, so the comparison uses the stored count prior to the
            // reset. Example: limit 50 and stored usageCount 60 raise OnLimitExceeded, then the
            // record is saved with usageCount 0.
            var usageRecord = GetResourceUsage(0, 0, resourceInfo);

            if (resourceUsageRecord.limitUsage != 0 && usageRecord?.usageCount > resourceUsageRecord.limitUsage)
            {
                Common.Utils.ExceptionUtil.Try(() =>
                {
                    ResourceManager.OnLimitExceeded(resourceInfo);
                });

            }

            DBService.InsertIfUpdateFails(resourceUsageRecord);

        }
        /// <summary>
        /// Stores the record exactly as built and always returns true; a record with the same keys
        /// is updated in place.
        /// </summary>
        public static bool AddUsageSource(ResourceUsageTracker usageObj)
        {
           
            DBService.InsertIfUpdateFails(usageObj);
            return true;
        }

        /// <summary>
        /// Identity is source id, source type, profile id and resource type, matching the hash
        /// below; serviceId and counts are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            ResourceUsageTracker other = (ResourceUsageTracker)obj;
            if (sourceId == other?.sourceId && sourceType == other.sourceType && resourceProfileId == other.resourceProfileId && resourceType == other.resourceType)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            return (sourceId.ToString() + sourceType.ToString() + resourceProfileId.ToString() + resourceType.ToString()).GetHashCode();
        }

        /// <summary>
        /// Tests the request before anything is written. Example: limit 10 and usageCount 8 allow a
        /// request of 2 (10 &gt;= 10) but refuse 3. A missing record throws here, and the caller in
        /// ResourceManager turns that into false.
        /// </summary>
        internal static bool CheckResourceUsage(long sourceId, int sourceType, ResourceInfo resourceInfo, int usageCount)
        {


            var usageRecord = GetResourceUsage(sourceId, sourceType, resourceInfo);

            if (usageRecord.limitUsage == 0)
                return true;

            return usageRecord.limitUsage >= usageRecord.usageCount + usageCount;

        }

        /// <summary>
        /// Filters on all five keys, including serviceId and sourceType, so a record saved under
        /// another service is not found.
        /// </summary>
        internal static ResourceUsageTracker GetResourceUsage(long sourceId, int sourceType, ResourceInfo resourceInfo)
        {
            
            var criteria = new Conjunction();
            criteria.Add(Restrictions.Eq("sourceId", sourceId));
            criteria.Add(Restrictions.Eq("sourceType", sourceType));
            criteria.Add(Restrictions.Eq("serviceId", resourceInfo.serviceId));
            criteria.Add(Restrictions.Eq("resourceProfileId", resourceInfo.profileId));
            criteria.Add(Restrictions.Eq("resourceType", resourceInfo.resourceType));

            var usageRecord = DBService.FetchDatabaseFirstItem<ResourceUsageTracker>(criteria);

            return usageRecord;

        }

        /// <summary>
        /// Re-reads the record with the same five keys and adds the amount to both counts. Past a
        /// non-zero limit it returns false without saving. Example: limit 10, count 9, request 2
        /// gives 11, so nothing is written.
        /// </summary>
        internal static bool UpdateResourceUsage(long sourceId, int sourceType, ResourceInfo resourceInfo, int usageCount)
        {
            
           

            var criteria = new Conjunction();
            criteria.Add(Restrictions.Eq("sourceId", sourceId));
            criteria.Add(Restrictions.Eq("sourceType", sourceType));
            criteria.Add(Restrictions.Eq("serviceId", resourceInfo.serviceId));
            criteria.Add(Restrictions.Eq("resourceProfileId", resourceInfo.profileId));
            criteria.Add(Restrictions.Eq("resourceType", resourceInfo.resourceType));

            var usageRecord = DBService.FetchDatabaseFirstItem<ResourceUsageTracker>(criteria);

            usageRecord.usageCount += usageCount;
            usageRecord.totalUsageCount += usageCount;

            if (usageRecord.limitUsage != 0 && usageRecord.usageCount > usageRecord.limitUsage)
                return false;


            DBService.InsertIfUpdateFails(usageRecord);

            return true;

        }

        /// <summary>
        /// A missing record counts as success. The current count is lowered and clamped at 0, for
        /// example 1 minus 3 gives 0, while totalUsageCount is kept.
        /// </summary>
        internal static bool removeResourceUsage(long sourceId, int sourceType, ResourceInfo resourceInfo, int usageCount)
        {
            var criteria = new Conjunction();
            criteria.Add(Restrictions.Eq("sourceId", sourceId));
            criteria.Add(Restrictions.Eq("sourceType", sourceType));
            criteria.Add(Restrictions.Eq("serviceId", resourceInfo.serviceId));
            criteria.Add(Restrictions.Eq("resourceProfileId", resourceInfo.profileId));
            criteria.Add(Restrictions.Eq("resourceType", resourceInfo.resourceType));

            var usageRecord = DBService.FetchDatabaseFirstItem<ResourceUsageTracker>(criteria);

            if (usageRecord == null)
                return true;

            usageRecord.usageCount -= usageCount;

            if (usageRecord.usageCount < 0)
                usageRecord.usageCount = 0;


            DBService.InsertIfUpdateFails(usageRecord);

            return true;

        }
    }

}
