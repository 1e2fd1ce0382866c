/*
 * Holds one entity for a resync pass with its end time and type; partialProcess starts false and
 * is set by callers.
 */
using Zalmevan.ProductCore.Entity.Costing;
using System;

namespace Zalmevan.Office365.Util
{
    public class ResyncEntityParam
    {
        public ICostableEntity entity { get; set; }

        public DateTime endDateTime { get; set; }

        public Type entityType { get; set; }

        public bool partialProcess { get; set; }

        public ResyncEntityParam(ICostableEntity entity, DateTime endDateTime, Type entityType)
        {
            this.entity = entity;
            this.endDateTime = endDateTime;
            this.entityType = entityType;
            this.partialProcess = false;
        }
    }
}
