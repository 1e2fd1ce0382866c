/*
 * Keeps one record per object key, mapped with NHibernate, listing the templates applied to that
 * object and, for each attribute global identifier, the template that last set it.
 * TemplatedObject.UpdateOrDelete drives it: after saving a templated object, it fetches or creates
 * this record, merges it through UpdateTemplateToObject and saves it. When a templated object has
 * no changes left, RemoveTemplates takes its template id off the record and deletes the record
 * once none remain. Reads go through GetTemplatedObjects, whose static cache hands the same
 * instance to every caller, so changes to a returned record show through the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Essentials.Mgmt.Template;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Newtonsoft.Json;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using NHibernate.Mapping.ByCode;
using NHibernate.Metadata;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Template
{
    public class ObjectTemplateInfo
    {
        public virtual string ObjectInfo { get; set; }
        public virtual string Persistent { get; set; }
        public virtual List<int> AppliedTemplates { get; set; }
        public virtual Dictionary<string, int> TemplatesByAttribute { get; set; }
        public virtual string LastUpdatedBy { get; set; }
        public virtual DateTime LastUpdatedOn { get; set; }

        /// <summary>
        /// Process-wide cache keyed by object key; filled only by GetTemplatedObjects and evicted
        /// when RemoveTemplates deletes the record.
        /// </summary>
        public static Dictionary<string, ObjectTemplateInfo> templateAppliedObj = new Dictionary<string, ObjectTemplateInfo>();

        /// <summary>
        /// Equality rests on ObjectInfo alone and ignores Persistent; GetHashCode hashes that same
        /// single value, so equal records hash alike.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj is ObjectTemplateInfo) { ObjectTemplateInfo o = (ObjectTemplateInfo)obj; if (o?.ObjectInfo == ObjectInfo) return true; };
            return false;
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<dynamic> { ObjectInfo }).GetHashCode();
        }
        public ObjectTemplateInfo() { }
        /// <summary>
        /// Starts a record for one object key. ObjectInfo takes the TemplatedObject's ObjectDetail
        /// key string, not its dictionary, and both collections start empty so
        /// UpdateTemplateToObject can add to them.
        /// </summary>
        public ObjectTemplateInfo(TemplatedObject templatedObject) {

            ObjectInfo = templatedObject.ObjectDetail;
            Persistent = templatedObject.Persistent;
            AppliedTemplates = new List<int>();
            TemplatesByAttribute = new Dictionary<string, int>();
        }

        public virtual void UpdateTemplateToObject(TemplatedObject managementTemplateObjectInfo)
        {
            if (!AppliedTemplates.Contains(managementTemplateObjectInfo.TemplateId))
                AppliedTemplates.Add(managementTemplateObjectInfo.TemplateId);

            // Reads every attribute summary row for this object key, across all templates, and
            // records the row's TemplateId under its global identifier; when two rows share an
            // identifier, the last one read wins. Example: rows (attrA, 5) and (attrB, 7) give
            // {attrA: 5, attrB: 7}.
            var templateFieldInfo = DBService.FetchDatabaseItems<MgmtAttributeSummary>(Restrictions.Eq("ObjectInfo", managementTemplateObjectInfo.ObjectDetail)).ToList();

            foreach (var templateField in templateFieldInfo)
            {               
                if (TemplatesByAttribute.ContainsKey(templateField.GlobalIdentifier))
                    TemplatesByAttribute[templateField.GlobalIdentifier] = templateField.TemplateId;
                else
                    TemplatesByAttribute.Add(templateField.GlobalIdentifier, templateField.TemplateId);
            }
            LastUpdatedBy = managementTemplateObjectInfo.CreatedBy;
            LastUpdatedOn = managementTemplateObjectInfo.LastUpdatedOn;
        }

        /// <summary>
        /// Does nothing when no record exists for the object key. The record comes from
        /// GetTemplatedObjects, so removing the id also changes the cached instance. Example: with
        /// AppliedTemplates [3, 5], removing 5 leaves [3] and the row is updated; removing 3
        /// afterwards empties the list, so the row is deleted and the cache entry evicted.
        /// </summary>
        public static void RemoveTemplates(TemplatedObject managementTemplateObjectInfo) {

            var templatedObject = GetTemplatedObjects(managementTemplateObjectInfo.ObjectDetail);

            if (templatedObject != null)
            {
                if(templatedObject.AppliedTemplates.Contains(managementTemplateObjectInfo.TemplateId))
                    templatedObject.AppliedTemplates.Remove(managementTemplateObjectInfo.TemplateId);

                if (templatedObject.AppliedTemplates.Count == 0)
                {
                    DBService.DeleteDatabaseItems<ObjectTemplateInfo>(Restrictions.Eq("ObjectInfo", managementTemplateObjectInfo.ObjectDetail));
                    lock (templateAppliedObj)
                    {
                        templateAppliedObj.Remove(managementTemplateObjectInfo.ObjectDetail);
                    }
                }
                else
                {
                    DBService.Update(templatedObject, true);
                }
            }
        }

        /// <summary>
        /// The cache is checked under the lock, but the database fetch runs outside it, so two
        /// callers may both fetch and the later cache write wins. A null result is not cached, so
        /// lookups for objects without a record reach the database every time.
        /// </summary>
        public static ObjectTemplateInfo GetTemplatedObjects(string objectInfo)
        {
            lock (templateAppliedObj)
            {
                if (templateAppliedObj.ContainsKey(objectInfo))
                    return templateAppliedObj[objectInfo];
            }
            
            var templatedObjInfo = DBService.FetchDatabaseFirstItem<ObjectTemplateInfo>(Restrictions.Eq("ObjectInfo", objectInfo));
            
            if(templatedObjInfo!=null)
            {
                lock (templateAppliedObj)
                {
                    templateAppliedObj[objectInfo] = templatedObjInfo;
                }
            }
            return templatedObjInfo;
        }

    }

    public class ObjectTemplateInfoMap : ClassMapping<ObjectTemplateInfo>
    {
        public ObjectTemplateInfoMap()
        {            
            Table(tableName);
            ComposedId(id => { id.Property(x => x.Persistent); 
                id.Property(x => x.ObjectInfo, mapping => { mapping.Length(4001); });
            }
            );                       
            Property(x => x.AppliedTemplates, mapping => { mapping.Type<JsonType<List<int>>>(); mapping.Column(col => col.SqlType("json")); });
            Property(x => x.TemplatesByAttribute, mapping => { mapping.Type<JsonType<Dictionary<string,int>>>(); mapping.Column(col => col.SqlType("json")); });
            Property(x => x.LastUpdatedBy);
            Property(x => x.LastUpdatedOn);
        }

        public static string tableName = TemplateObjectInfo.tablePreffix + (StringUtil.CamelCaseToUnderscroreCase(typeof(ObjectTemplateInfo).Name));
    }
}
