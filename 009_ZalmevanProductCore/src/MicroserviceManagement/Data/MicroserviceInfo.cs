/*
 * Describes one microservice: its identity, display data, plugin, license flags, and role and
 * scope ids. Equality and hashing depend only on ServiceId.
 */
using System.Collections.Generic;


namespace Zalmevan.ProductCore.MicroserviceManagement.Data
{
    public class MicroserviceInfo : IMicroserviceId
    {
        public virtual int ServiceId { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual bool isEnabled { get; set; }
        public virtual string ProductName { get; set; }
        public virtual bool isRootProduct { get; set; }
        public virtual string NameIdentifier { get; set; }
        public virtual int RootProductId { get; set; }
        /// <summary>
        /// Looked up in MicroserviceConfigCache on every read. It is null when no microservice has
        /// RootProductId.
        /// </summary>
        public virtual string RootProductNameIdentifier => MicroserviceConfigCache.GetMicroserviceById(RootProductId)?.NameIdentifier;
        public virtual string pluginName { get; set; }
        public virtual string errorInfo { get; set; }
        public virtual string ShortName { get; set; }
        public virtual string baseURL { get; set; }
        public virtual int boardId { get; set; }
        public virtual int actionBoardId { get; set; }
        public virtual string productNameIdentifier { get; set; }
        public virtual string productSlideContent { get; set; }
        public virtual string ScheduledReportsFolderLocation { get; set; }
        public virtual bool isPreLoadEnabled { get; set; }
        public virtual bool isUnderDevelopment { get; set; }
        public virtual string icon { get; set; }
        public virtual string iconDetailed { get; set; }
        public virtual Dictionary<string, object> scopeDetails { get; set; }
        public virtual int ProductReaderRole { get; set; }
        public virtual int ProductManagerRole { get; set; }
        public virtual int scopeId { get; set; }
        public virtual int lowLevelDelegationId { get; set; }

        /// <summary>
        /// Ignores every field except ServiceId, so an enabled deep copy from
        /// ServiceStatus.CurrentStatus still equals its cached original.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is MicroserviceInfo info)
            {
                return ServiceId == info.ServiceId;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the string form of ServiceId, which keeps it consistent with Equals.
            return string.Join("|", new List<object>() {
                ServiceId
            }).GetHashCode();
        }
    }
}
