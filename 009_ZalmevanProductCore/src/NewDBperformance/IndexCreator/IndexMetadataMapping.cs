/*
 * IndexMetaData is the persisted record of one created index, and IndexMetaDataMap maps it to a
 * table named from ReportScore.TablePrefix plus the converted "index_meta_data".
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using System;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources;

namespace Zalmevan.ProductCore.NewDBperformance.IndexCreator
{
    /// <summary>
    /// createIndexDynamically fills one instance for each index it creates. prefixString plus
    /// sufixString always equals indexQuery.
    /// </summary>
    public class IndexMetaData

    {
        // represent the actual index name
        public virtual Guid id { get; set; }

        // I assinged the indexName same as id for simplicty
        public virtual string indexName { get; set; }
        public virtual DateTime createdTime { get; set; }

        public virtual int associatedReport { get; set; }
        public virtual int associatedFilterId { get; set; }

        // peristantName represent the entity name like Users,Group
        public virtual string peristantName { get; set; }
        // actualTableName represent the table name
        public virtual string actualTableName { get; set; }
        public virtual string indexQuery { get; set; }
        public virtual string prefixString { get; set; }
        public virtual string sufixString { get; set; }


        /// <summary>
        /// Hashing and equality use only the Guid id, so two instances with the same id are equal
        /// whatever their other fields hold.
        /// </summary>
        public override int GetHashCode()
        {
            return id.GetHashCode();
        }
        public override bool  Equals( Object obj)
        {
            if (obj != null)
            {
                IndexMetaData otherObj = obj as IndexMetaData;
                if (otherObj == null) return false;
                return this.id.Equals(otherObj.id);
            }


            return false;
        }


    }

    public class IndexMetaDataMap : ClassMapping<IndexMetaData>
    {
        private readonly string TableName;
        public IndexMetaDataMap()
        {
            // The table name is computed in the constructor, but the mapping shown never passes it
            // to a Table call.
            this.TableName = ReportScore.TablePrefix + "index_meta_data".CamelCaseToUnderscroreCase();


            this.Id(x => x.id);
            this.Property(x => x.indexName);
            // The three statement columns get length 4001, so they can hold full CREATE INDEX
            // text, which includes the WHERE clause.
            this.Property(x => x.indexQuery, mapping => { mapping.Length(4001); });
            this.Property(x => x.prefixString, mapping => { mapping.Length(4001); });
            this.Property(x => x.sufixString, mapping => { mapping.Length(4001); });
            this.Property(x => x.peristantName);
            this.Property(x => x.actualTableName);
            this.Property(x => x.associatedFilterId);
            this.Property(x => x.associatedReport);
            this.Property(x => x.createdTime);


        }
    }
}
