/*
 * Describes one configured cloud storage entry and maps it with NHibernate. The constructor
 * derives the Key from the platform and an id through GetKey, keeps the platform and its enum
 * name, serializes the extra settings to a JSON string, and stamps the UTC time.
 * CloudStorageInfoMap makes Key the primary id, so each platform and id pair has at most one row.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.CloudStorage
{
    public class CloudStorageInfo
    {
        public virtual string Key { get; set; }
        public virtual CloudPlatform Platform { get; set; }
        public virtual string PlatformName { get; set; }
        public virtual DateTime ConfiguredTime { get; set; }
        public virtual string AdditionalProperties { get; set; }

        /// <summary>
        /// Static and writable, so changing it alters every key built afterwards; rows saved under
        /// the earlier format would no longer match keys from GetKey.
        /// </summary>
        public static string KeyFormat = "CloudStorage:{0} | Id:{1}";

        public CloudStorageInfo(CloudPlatform platform, int id, object additionalProperties)
        {
            Key = GetKey(platform, id);
            Platform = platform;
            AdditionalProperties = JsonConvert.SerializeObject(additionalProperties);
            PlatformName = platform.ToString();
            ConfiguredTime = DateTime.UtcNow;
        }

        /// <summary>
        /// NHibernate needs a parameterless constructor to materialize rows; it leaves every
        /// property unset.
        /// </summary>
        public CloudStorageInfo() { }

        public static string GetKey(CloudPlatform platform, int id)
        {
            // For example, a platform value and id 7 give "CloudStorage:<platform name> | Id:7".
            return KeyFormat.FormatWith(platform.ToString(), id);
        }

    }

    public class CloudStorageInfoMap : ClassMapping<CloudStorageInfo>
    {
        private static string TableName = string.Concat("productcore_", StringUtil.CamelCaseToUnderscroreCase(nameof(CloudStorageInfo)));
        public CloudStorageInfoMap()
        {
            Table(TableName);
            Id(x => x.Key);
            Property(x => x.Platform);
            Property(x => x.PlatformName);
            Property(x => x.ConfiguredTime);
            Property(x => x.AdditionalProperties, mapping => { mapping.Length(4001); });
        }
    }
}
