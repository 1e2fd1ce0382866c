/*
 * Holds one audit record of an action on an account: which module, sub-module and action it was,
 * who did it, when, what target it touched, and free-form description and extra info. Every
 * property is virtual so NHibernate can proxy the entity.
 */
using System;

namespace Zalmevan.ProductCore.Authentication
{
    public class AccountAudit
    {
        public virtual long id { get; set; }
        public virtual int moduleId { get; set; }

        public virtual int subModuleId { get; set; }

        public virtual int actionId { get; set; }

        public virtual string actionName { get; set; }

        public virtual Guid whoDidObjectId { get; set; }

        public virtual long whoDidAccountId { get; set; }

        public virtual string whoDidDisplayName { get; set; }

        public virtual string whoDidLoginName { get; set; }

        public virtual DateTime whatTime { get; set; }

        public virtual string targetName { get; set; }

        public virtual string targetId { get; set; }

        public virtual string targetIdType { get; set; }

        public virtual string description { get; set; }
        
        public virtual string extraInfo_str { get; set; }

        public virtual int extraInfo_int { get; set; }

        /// <summary>
        /// These two start as empty values, so a record saved without setting them stores an empty
        /// string and an empty Guid rather than null.
        /// </summary>
        public virtual string delegatedProduct { get; set; } = string.Empty;
        public virtual Guid containerId { get; set; } = Guid.Empty;
    }
}
