/*
 * Records, for each template and object key, which attribute values the template changed, and maps
 * that record to a table with NHibernate. A TemplatedObject is built from a TemplateObjectInfo and
 * collects changes through AddOrRemovedAttributes. It is then passed to UpdateOrDelete, which
 * calls Persist to count the changes. With changes, the row is saved and merged into the object's
 * ObjectTemplateInfo; without them, the row is deleted and the template is removed from that
 * record. GetObjectKey turns a primary-key dictionary into the ObjectDetail string that every
 * lookup here filters on.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Metadata;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Template
{
    public class TemplatedObject
    {
        public virtual int TemplateId { set; get; }
        public virtual string Persistent { set; get; }
        public virtual Dictionary<string, object> ObjectInfo { get; set; }        
        public virtual string ObjectDetail { set; get; }
        public virtual Dictionary<string, object> changesByGlobalId { get; set; }
        public virtual int PropertiesChangedCount { set; get; }
        public virtual BitArray ChangedAttributes { set; get; }
        public virtual string CreatedBy { get; set; }
        public virtual bool ByInteractiveMode { set; get; }
        public virtual string LastUpdatedBy { get; set; }
        public virtual DateTime LastUpdatedOn { get; set; }

        /// <summary>
        /// Equality compares TemplateId, ObjectDetail and Persistent, while the mapped identity is
        /// only TemplateId and ObjectDetail. GetHashCode joins the same three values, so equal
        /// objects hash alike.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            if (obj is TemplatedObject) { TemplatedObject o = (TemplatedObject)obj; if (o?.TemplateId == TemplateId && o.ObjectDetail == ObjectDetail && o.Persistent == Persistent) return true; };            
            return false;
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<dynamic> { TemplateId, ObjectDetail, Persistent }).GetHashCode();
        }

        /// <summary>
        /// This and the next method are reverse lookups over the same table. This one returns the
        /// ids of every template with a row for the object key; the next returns the ObjectDetail
        /// keys of every object with a row for a template. Both return an empty list when nothing
        /// matches.
        /// </summary>
        public static List<int> GetTemplateForObject(string objectKey)
        {
            var tempObjs = DBService.FetchDatabaseItems<TemplatedObject>(Restrictions.Eq("ObjectDetail", objectKey));

            List<int> templateIds = new List<int>();
            foreach (var tempObj in tempObjs)
            {
                templateIds.Add(tempObj.TemplateId);
            }
            return templateIds;
        }

        public static List<Object> GetObjectForTemplate(int templateId)
        {
            var templateDetailsInfo = DBService.FetchDatabaseItems<TemplatedObject>(Restrictions.Eq("TemplateId", templateId));

            List<Object> objectInfos = new List<Object>();
            foreach (var templateObject in templateDetailsInfo)
            {
                objectInfos.Add(templateObject.ObjectDetail);
            }
            return objectInfos;
        }

        public TemplatedObject()
        {

        }
        /// <summary>
        /// Copies matching properties from the JSON form of templateObjectInfo onto this instance,
        /// so ObjectInfo must arrive through that JSON before the key is derived from it. CreatedBy
        /// is then overwritten with UsedBy.
        /// </summary>
        public TemplatedObject(TemplateObjectInfo templateObjectInfo) { 

            JsonConvert.PopulateObject(templateObjectInfo.ToJsonString(false),this);
            ObjectDetail = GetObjectKey(ObjectInfo);
            CreatedBy = templateObjectInfo.UsedBy;
        }

        public static TemplatedObject GetObject(int templateId,Dictionary<string,object> primaryKey)
        {
            // The key is built with GetObjectKey, so the caller's dictionary may list its entries
            // in any order and still match the stored ObjectDetail.
            var criteria = Restrictions.And(Restrictions.Eq("TemplateId", templateId), Restrictions.Eq("ObjectDetail", GetObjectKey(primaryKey)));

            var managementTemplateObjectInfo = DBService.FetchDatabaseFirstItem<TemplatedObject>(criteria);
            return managementTemplateObjectInfo;
        }

        /// <summary>
        /// When AddOrRemove is true, the attribute's CurrentValue is recorded in changesByGlobalId
        /// and its bit is set; when false, the entry is dropped and the bit cleared.
        /// changesByGlobalId must already be non-null, because nothing here creates it.
        /// </summary>
        public virtual void AddOrRemovedAttributes(MgmtAttributeSummary managementTemplateObjectDetailInfo,bool AddOrRemove)
        {
            var attribute = ManagementObjectManager.GetInfo(managementTemplateObjectDetailInfo.GlobalIdentifier);
            // The bit array is created on first use with one bit per attribute known for the
            // summary's Persistent value, and keeps that length afterwards.
            if(ChangedAttributes == null)
               ChangedAttributes = new BitArray(AttributesCache.GetAttributesesByIdMap(managementTemplateObjectDetailInfo.Persistent).Count);

            int Count = ChangedAttributes.Length;
            // roleFlag is the bit index. When it falls outside the array, no bit changes but the
            // change dictionary is still updated. Example: with 10 bits, roleFlag 3 sets bit 3 and
            // roleFlag 12 touches no bit.
            if(attribute.roleFlag >=0 && attribute.roleFlag < Count)
               ChangedAttributes.Set(attribute.roleFlag, AddOrRemove);
            LastUpdatedBy = managementTemplateObjectDetailInfo.LastUpdatedBy;
            
            if(AddOrRemove)
            {
               changesByGlobalId[managementTemplateObjectDetailInfo.GlobalIdentifier] = managementTemplateObjectDetailInfo.CurrentValue;
            }
            else
            {
                if (changesByGlobalId.ContainsKey(managementTemplateObjectDetailInfo.GlobalIdentifier))
                {
                    changesByGlobalId.Remove(managementTemplateObjectDetailInfo.GlobalIdentifier);
                }
            }
        }

        /// <summary>
        /// Writes nothing to the database. It only sets the change count from changesByGlobalId and
        /// copies the audit fields, and UpdateOrDelete relies on it being called first.
        /// </summary>
        public virtual void Persist(TemplateObjectInfo templateObjectInfo)
        {
          PropertiesChangedCount = changesByGlobalId.Count;
          LastUpdatedBy = templateObjectInfo.UsedBy;
          LastUpdatedOn = templateObjectInfo.LastUpdatedOn;
          ByInteractiveMode = templateObjectInfo.byInteractiveMode;
        }


        public static void UpdateOrDelete(TemplateObjectInfo templateObjectInfo, List<TemplatedObject> managementTemplateObjects) { 
            foreach(var managementTemplateObject in managementTemplateObjects)
            {
                managementTemplateObject.Persist(templateObjectInfo);
                // A positive count keeps the row. It is saved, then the object's
                // ObjectTemplateInfo is fetched or, if none exists, created, and the update flag
                // tells InsertOrUpdate which of the two cases applies.
                if (managementTemplateObject.PropertiesChangedCount > 0)
                {        
                    DBService.InsertIfUpdateFails(managementTemplateObject);
                    var templatedObject = ObjectTemplateInfo.GetTemplatedObjects(managementTemplateObject.ObjectDetail);
                    bool update = true;
                    if(templatedObject == null)
                    {
                        templatedObject = new ObjectTemplateInfo(managementTemplateObject);
                        update = false;
                    }

                    templatedObject.UpdateTemplateToObject(managementTemplateObject);
                    DBService.InsertOrUpdate(templatedObject, update);
                }
                else
                {
                    // Deletion is filtered on the id columns, TemplateId and ObjectDetail.
                    var criteria = Restrictions.And(Restrictions.Eq("TemplateId", managementTemplateObject.TemplateId), Restrictions.Eq("ObjectDetail", managementTemplateObject.ObjectDetail));
                    // Zero changes means the template no longer alters this object, so its row is
                    // removed and its template id is taken off the object's ObjectTemplateInfo.
                    DBService.DeleteDatabaseItems<TemplatedObject>(criteria);
                    ObjectTemplateInfo.RemoveTemplates(managementTemplateObject);
                }
            }
        }

        /// <summary>
        /// Entries are sorted by key and only the values are joined with "|", so key order in the
        /// input does not matter. Example: {b: 2, a: 1} gives "1|2".
        /// </summary>
        public static string GetObjectKey(Dictionary<string, object> primaryKey)
        {
            primaryKey = primaryKey.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            return string.Join("|", primaryKey.Values);
        }
    }

    public class TemplatedObjectMap : ClassMapping<TemplatedObject>
    {
        public TemplatedObjectMap()
        {
            Table(tableName);
            ComposedId(id => { id.Property(x => x.TemplateId);
                id.Property(x => x.ObjectDetail, mapping => { mapping.Length(4001); });
            } );                       
            Property(x => x.Persistent);                       
            Property(x => x.ByInteractiveMode);                       
            Property(x => x.ObjectInfo, mapping => {
                mapping.Type<JsonType<Dictionary<String, object>>>(); mapping.Column(col => col.SqlType("json")); });                       
            Property(x => x.changesByGlobalId, mapping => { mapping.Type<JsonType<Dictionary<String, object>>>(); mapping.Column(col => col.SqlType("json")); });                       
            Property(x => x.PropertiesChangedCount);                       
            // The BitArray is stored through BitArrayUserType in a varbit column, and the two
            // dictionaries are serialized by JsonType into json columns.
            Property(x => x.ChangedAttributes, mapping => { mapping.Type<BitArrayUserType>(new { UserTypeName = "BitArray" });mapping.Column(col => { col.SqlType("varbit"); }); });                       
            Property(x => x.CreatedBy);
            Property(x => x.LastUpdatedBy);
            Property(x => x.LastUpdatedOn);
        }
        public static string tableName = TemplateObjectInfo.tablePreffix + (StringUtil.CamelCaseToUnderscroreCase(typeof(TemplatedObject).Name));
    }
}
