/*
 * Holds the base fields shared by common-settings entities; each new instance gets a fresh random
 * DroidId. GetTableName prefixes common_settings_ to the type name after
 * CamelCaseToUnderscroreCase.
 */
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.CommonSettings.Models
{
    public class EssentialsParams
    {
        public EssentialsParams()
        {
            DroidId = Guid.NewGuid();
        }

        public virtual int DataSourceTypeId { get; set; }
        public virtual Guid ObjectId { get; set; }
        public virtual Guid DroidId { get; set; }
        public virtual int DataSourceType { get; set; }
        public virtual Dictionary<int, List<int>> DataSourceInfo { get; set; }

        /// <summary>
        /// The raw SQL in ProductUser writes common_settings_product_user literally, and that text
        /// must equal this result for ProductUser.
        /// </summary>
        public static string GetTableName<T>()
        {
            return "common_settings_" + StringUtil.CamelCaseToUnderscroreCase(typeof(T).Name);
        }
    }
}
