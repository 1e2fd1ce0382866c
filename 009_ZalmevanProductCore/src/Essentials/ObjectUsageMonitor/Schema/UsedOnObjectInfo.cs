/*
 * Describes one kind of usage: objects of SourceObjectType used on UsedOnObjectType under a
 * category, with a set of mapper entries, each pairing a PropertyInfo with a MapperPropertyInfo.
 * HasValidMultiValueId accepts only a single multi-valued mapper whose mapper property type passes
 * TypeUtil.IsEnumerableOf against its PropertyInfo type. Identity comes from the two types and the
 * category, not from the mappers.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema
{
    public class UsedOnObjectInfo
    {
        public Type SourceObjectType { get; set; }

        public Type UsedOnObjectType { get; set; }

        public string Category { get; set; } = string.Empty;

        public HashSet<ObjectIdMapperInfo> ObjectIdsMapperInfo { get; set; } = new HashSet<ObjectIdMapperInfo>();

        public bool HasMultipleValueIds
        {
            get
            {
                return ObjectIdsMapperInfo.Any(x => x.IsMultiValued);
            }
        }

        public bool HasValidMultiValueId
        {
            get
            {
                return MultiValueIdValidator();
            }
        }

        public string MultiValueProperty
        {
            get
            {
                // Name of the first multi-valued mapper property, or null when none is flagged.
                // HashSet order is not defined, so when several are flagged the one returned is
                // arbitrary.
                return ObjectIdsMapperInfo
                    .Where(x => x.IsMultiValued)
                    .Select(x => x.MapperPropertyInfo.PropertyName)
                    .FirstOrDefault();
            }
        }

        public UsedOnObjectInfo(Type sourceObjectType, Type usedOnType, string category)
        {
            this.SourceObjectType = sourceObjectType;
            this.UsedOnObjectType = usedOnType;
            this.Category = category;
        }

        /// <summary>
        /// With none flagged it returns false without logging. With two or more it logs their
        /// property names and returns false. With exactly one it returns the IsEnumerableOf result
        /// for that mapper.
        /// </summary>
        private bool MultiValueIdValidator()
        {
            var multiValueObjectIdsMapperInfo = ObjectIdsMapperInfo
                .Where(x => x.IsMultiValued);

            if (multiValueObjectIdsMapperInfo.Count() == 1)
            {
                var objectIdUsageMapperInfo = multiValueObjectIdsMapperInfo.First();
                if (TypeUtil.IsEnumerableOf(
                        objectIdUsageMapperInfo.MapperPropertyInfo.Type,
                        objectIdUsageMapperInfo.PropertyInfo.Type))
                    return true;
            }
            else if (multiValueObjectIdsMapperInfo.Count() > 1)
            {
                Log.Error(@"Currently not supporting more than a single multi-value mapper. MultiValuedProperties: " + multiValueObjectIdsMapperInfo.Select(x => x.MapperPropertyInfo.PropertyName).ToList().ToJsonString(false));
            }

            return false;
        }

        public override int GetHashCode()
        {
            // The types turn into strings through ToString inside Join. The mapper set is left
            // out, matching Equals.
            return string.Join("|", new List<object>()
            {
                this.SourceObjectType,
                this.UsedOnObjectType,
                this.Category
            }).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj?.GetType() == typeof(UsedOnObjectInfo))
            {
                var objectInfo = (UsedOnObjectInfo)obj;
                if (objectInfo?.SourceObjectType == this.SourceObjectType
                    && objectInfo?.UsedOnObjectType == this.UsedOnObjectType
                    && objectInfo?.Category == this.Category) return true;
            }

            return false;
        }
    }
}
