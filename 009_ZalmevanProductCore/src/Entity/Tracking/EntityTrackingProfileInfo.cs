/*
 * Stores a tracking profile keyed by monitoring-entity config id, scope type and scope id, on top
 * of a configuration profile. Its costable model and entity type are read through a config that
 * loads on first use. PrepareNew fills the identity and audit fields of a new profile. Equals and
 * GetHashCode use the same three-part key as the composite id in the mapping. MarkAsDeleted sets
 * the soft-delete flag and writes the whole entity back through DBService.
 */
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using System;

namespace Zalmevan.ProductCore.Entity.Tracking
{
    public class EntityTrackingProfileInfo : ConfigurationProfileInfo, ICostableEntityProfile
    {

        /// <summary>
        /// Stays null until Config is first read; it then caches the result for
        /// monitoringEntityConfigId, so changing that id later does not reload it.
        /// </summary>
        private MonitoringEntityConfig _config = null;


        /// <summary>
        /// ScopeType and ScopeId, with monitoringEntityConfigId, make up the key that Equals,
        /// GetHashCode and the mapped composite id rely on.
        /// </summary>
        public virtual int ScopeType { get; set; }
        public virtual int ScopeId { get; set; }

        // From ICostableEntityProfile
        public virtual string CostableEntityModel { get => Config.MonitoringEntityModel; set { } }


        public virtual bool HasTokenConsumptionLimit { get; set; }
        public virtual int TokenConsumptionLimit { get; set; }

        // Property to map to database
        public virtual int monitoringEntityConfigId { get; set; }

        // Acts as deleted (soft delete)
        public virtual bool IsDeleted { get; set; }



        /// <summary>
        /// Get MonitoringEntityConfig Object
        /// </summary>
        public virtual MonitoringEntityConfig Config
        {
            get
            {
                // If Get returns null, _config stays null and the next read calls Get again.
                if(_config == null)
                    _config = MonitoringEntityConfig.Get(monitoringEntityConfigId);
                return _config;
            }
            // Assigned values are dropped, so the config only ever comes from
            // monitoringEntityConfigId.
            set {}
        }


        // From ICostableEntityProfile
        public virtual Type MonitoringEntityType { get => Config.MonitoringEntityType; set { } }

        public override object UpdateSourceDependency(object sourceObject)
        {
            // Hands the source back unchanged.
            return sourceObject;
        }

        public override bool UpdatePropertyValue(object obj, string propertyName, object propertyValue)
        {
            // Changes nothing on obj and reports false.
            return false;
        }

        public override void PrepareNew<T>(ConfigurationProfileType profiletype, bool isTemporary = false)
        {
            profileId = GetNextProfileId<T>(null);
            // The profile type is always EntityTrackingProfile, whatever profiletype is passed in: the type
            // EntityTracker reads the rule details under (MgmtProfileCache by profileType, then the details).
            profileType = (int)ConfigurationProfileType.EntityTrackingProfile;
            // Needs a current delegation context, whose user becomes the creator.
            createdBy = DelegationContext.GetCurrentContext().userId;
            isInternal = false;
            isDefault = false;


            // The two UtcNow reads are separate calls and may differ by a few ticks.
            creationTime = DateTime.UtcNow;
            updateTime = DateTime.UtcNow;
            version = 1;

        }

        /// <summary>
        /// For config 5, scope type 2 and scope id 7 the joined string is "5|2|7", and its string
        /// hash is returned; .NET string hashes can differ between process runs.
        /// </summary>
        public static int HashCode(int monitoringEntityConfigId, int scopeType, int scopeId) => (string.Join('|', monitoringEntityConfigId, scopeType, scopeId) + "").GetHashCode();

        public override bool Equals(object obj)
        {
            // Only the key fields count, so a soft-deleted profile equals a live one with the same
            // key.
            return (obj is EntityTrackingProfileInfo o) ? o.monitoringEntityConfigId == monitoringEntityConfigId && o.ScopeType == ScopeType && o.ScopeId == ScopeId: false;
        }

        public override int GetHashCode() => HashCode(monitoringEntityConfigId, ScopeType, ScopeId);

        protected internal virtual void MarkAsDeleted()
        {
            IsDeleted = true;
            // The row is updated, not removed, so the soft-deleted entity keeps its key.
            DBService.Update(this, true);
        }


    }
}
