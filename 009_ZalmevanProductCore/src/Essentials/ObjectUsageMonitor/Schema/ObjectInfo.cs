/*
 * Describes a stored object by its full type name, an ids string, display text, its id set and an
 * NHibernate criterion built from those ids, so the object can be found again in the database. It
 * is built either from a type name and id values or directly from a live object through
 * ObjectInfoProvider. Equality and hashing use only ObjectType and IdsString.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Data;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema
{
    public class ObjectInfo : IObject
    {
        public virtual string ObjectType { get; set; } = string.Empty;

        public virtual Type? Type { get; set; }

        public virtual string ObjectTypeName { get; set; }

        public virtual string IdsString { get; set; } = string.Empty;

        public virtual string DisplayName { get; set; } = string.Empty;

        public virtual string DisplayId { get; set; } = string.Empty;

        public virtual HashSet<ObjectIdInfo> Ids { get; set; } = new HashSet<ObjectIdInfo>();

        public virtual ICriterion Criterion { get; set; }

        public ObjectInfo()
        {
        }

        public ObjectInfo(string objectType, string id, string displayName, string displayId, HashSet<ObjectIdInfo> ids)
        {
            ObjectType = objectType;
            Type = TypeUtil.GetType(ObjectType);
            this.ObjectTypeName = Type.Name;
            this.IdsString = id;
            this.DisplayName = displayName;
            this.DisplayId = displayId;
            this.Ids = ids;
            // Built from the ids argument, so Criterion matches exactly the id set stored on this
            // instance.
            Criterion = ObjectInfoProvider.CreateCriterion(ids);
        }

        public ObjectInfo(object obj)
        {
            Type = obj.GetType();
            this.ObjectType = Type.FullName;
            this.ObjectTypeName = Type.Name;
            this.IdsString = ObjectInfoProvider.GetObjectIdsString(obj);
            this.DisplayName = ObjectInfoProvider.GetObjectDisplayName(obj);
            this.DisplayId = ObjectInfoProvider.GetObjectDisplayId(obj);
            this.Ids = ObjectInfoProvider.GetObjectIds(obj);
            Criterion = ObjectInfoProvider.CreateCriterion(Ids);
        }

        public override int GetHashCode()
        {
            // Joins type name and ids string: "Shop.Order" and "42" give "Shop.Order|42". Because
            // Equals compares the same two fields, the hash agrees with equality.
            return string.Join("|", new List<object>()
            {
                this.ObjectType,
                this.IdsString
            }).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Requires the exact runtime type ObjectInfo, so subclass instances never compare
            // equal; display fields, Type and Ids are ignored.
            if (obj?.GetType() == typeof(ObjectInfo))
            {
                var objectInfo = (ObjectInfo)obj;
                if (objectInfo?.IdsString == this.IdsString
                    && objectInfo?.ObjectType == this.ObjectType) return true;
            }

            return false;
        }
    }
}
