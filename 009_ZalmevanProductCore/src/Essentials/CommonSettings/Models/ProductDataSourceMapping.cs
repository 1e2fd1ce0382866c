/*
 * Links a source object to a DroidId. The object is identified by ObjectId, DataSourceType and
 * DataSourceTypeId, and those three fields form the composite id in the map. Equals and
 * GetHashCode compare the same three fields and leave DroidId out, which matches what NHibernate
 * needs for composite keys.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using ZalmeVan.Essentials.Core.TableConfigurations;

namespace Zalmevan.ProductCore.Essentials.CommonSettings.Models
{
    public class ProductDataSourceMapping
    {
        public virtual Guid DroidId { get; set; }
        public virtual int DataSourceTypeId { get; set; }
        public virtual int DataSourceType { get; set; }
        public virtual Guid ObjectId { get; set; }
        /// <summary>
        /// Parameterless constructor for NHibernate materialization.
        /// </summary>
        public ProductDataSourceMapping()
        {
        }

        /// <summary>
        /// The argument order is droidId, objectId, dataSourceType, dataSourceTypeId, which differs
        /// from the property order; ProductUser.TryDroidIdUpdate passes them in this order.
        /// </summary>
        public ProductDataSourceMapping(Guid droidId, Guid objectId, int dataSourceType, int dataSourceTypeId)
        {
            this.DroidId = droidId;
            this.DataSourceType = dataSourceType;
            this.DataSourceTypeId = dataSourceTypeId;
            this.ObjectId = objectId;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            ProductDataSourceMapping x = (ProductDataSourceMapping)obj;
            return x.ObjectId == this.ObjectId && x.DataSourceType == this.DataSourceType && x.DataSourceTypeId == this.DataSourceTypeId;
        }

        public override int GetHashCode()
        {
            // Builds the hash from the same three fields that Equals compares, so equal instances
            // hash alike.
            return $"{ObjectId}{DataSourceType}{DataSourceTypeId}".GetHashCode();
        }
    }
    public class ProductDataSourceMappingMap : ClassMapping<ProductDataSourceMapping>, ITenant
    {
        public static string tableName = EssentialsParams.GetTableName<ProductDataSourceMapping>();
        public ProductDataSourceMappingMap()
        {
            Table(tableName);
            ComposedId(x =>
            {
                x.Property(x => x.ObjectId);
                x.Property(m => m.DataSourceType);
                x.Property(m => m.DataSourceTypeId);
            });
            Property(m => m.DroidId);
        }
    }
}
