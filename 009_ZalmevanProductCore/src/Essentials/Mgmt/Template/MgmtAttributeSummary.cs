/*
 * Keeps the current value of each attribute of a management object, together with the template
 * that last set it. Each change is linked to a MgmtAttributeHistory row and to TemplatedObject
 * records. CreateOrUpdate loads every stored summary of one object, moves attributes whose
 * template changed, and creates summaries for attributes seen for the first time. It then writes
 * the new rows and history in one bulk call and the stored summaries in another. A dictionary of
 * TemplatedObject keyed by template id is shared between CreateOrUpdate and UpdateObject across
 * calls, so each template object is fetched at most once while the dictionary lives.
 * UpdateBySnapshot rebuilds a TemplateObjectInfo from a snapshot row by reflection, and GetObject
 * queries summaries by object key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Template
{
    public class MgmtAttributeSummary
    {
        public virtual int TemplateId { get; set; }
        public virtual string Persistent { get; set; }
        public virtual string ObjectInfo { get; set; } 
        public virtual long AttributeId { get; set; }
        /// <summary>
        /// Starts at 1 in the constructor and is raised only by UpdateObject when the template
        /// changes.
        /// </summary>
        public virtual int versionId { get; set; }
        public virtual string AttributeName { get; set; }
        public virtual string GlobalIdentifier { get; set; }
        public virtual string CurrentValue { get; set; }
        public virtual string PreviousValue { get; set; }
        public virtual int PreviousTemplateId { get; set; }
        public virtual bool isLastUpdateByInteractiveMode { get; set; }
        public virtual string ObjectDetail { get; set; }
        public virtual string CreatedBy { get; set; }
        public virtual DateTime CreatedOn { get; set; }
        public virtual string LastUpdatedBy { get; set; }
        public virtual DateTime LastUpdatedOn { get; set; }

        /// <summary>
        /// Identity is TemplateId, ObjectInfo, Persistent and GlobalIdentifier. Because
        /// UpdateObject changes TemplateId, a summary's equality and hash change when it moves to
        /// another template.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj is MgmtAttributeSummary && 
                ((MgmtAttributeSummary)obj)?.TemplateId == TemplateId &&
                ((MgmtAttributeSummary)obj).ObjectInfo == ObjectInfo &&
                ((MgmtAttributeSummary)obj).Persistent == Persistent &&
                ((MgmtAttributeSummary)obj).GlobalIdentifier == GlobalIdentifier);
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<object>() { TemplateId, ObjectInfo, Persistent, GlobalIdentifier }).GetHashCode();
        }

        public MgmtAttributeSummary() { }

        /// <summary>
        /// ObjectInfo stores only the key string from TemplatedObject.GetObjectKey, while
        /// ObjectDetail keeps the full primary-key dictionary as JSON. The creation and last-update
        /// fields start with the same author and time.
        /// </summary>
        public MgmtAttributeSummary(TemplateObjectInfo templateObjectInfo, string attributeName, string globalIdentifier, string value)
        {
            this.TemplateId = templateObjectInfo.TemplateId;
            this.ObjectInfo = TemplatedObject.GetObjectKey(templateObjectInfo.ObjectInfo);
            this.versionId = 1;
            this.AttributeName = attributeName;
            this.GlobalIdentifier = globalIdentifier;
            this.CurrentValue = value;
            this.CreatedBy = templateObjectInfo.UsedBy;
            this.LastUpdatedBy = templateObjectInfo.UsedBy;
            this.Persistent = templateObjectInfo.Persistent;
            this.LastUpdatedOn = templateObjectInfo.LastUpdatedOn;
            this.CreatedOn = templateObjectInfo.LastUpdatedOn;
            this.isLastUpdateByInteractiveMode = templateObjectInfo.byInteractiveMode;
            this.ObjectDetail = templateObjectInfo.ObjectInfo.ToJsonString();
        }

        public static void UpdateBySnapshot(object snapshotRow, object objectRow)
        {
            var t = snapshotRow.GetType();
            var t2 = objectRow.GetType();
            var props = t.GetProperties();
            TemplateObjectInfo templateObjectInfo = new TemplateObjectInfo();
            templateObjectInfo.ObjectInfo = new Dictionary<string, object>();
            string attributeName = null;
            object attributeValue = null;
            // Persistent is read first because it selects which primary-key attributes and
            // attribute names apply to this row.
            string persistent = props.FirstOrDefault(x => x.Name == SnapshotConfig.PERSISTENT)?.GetValue(snapshotRow)?.ToString();
            var primaryKeys = new Dictionary<string, Attributes>(StringComparer.OrdinalIgnoreCase);
            // Keys are compared ignoring case, so Add throws if two primary-key attributes differ
            // only in case.
            AttributesCache.GetPrimaryKeyAttributeList(persistent).ForEach(x => primaryKeys.Add(x.attributeName,x));

            // The cached name map is copied into a new case-insensitive dictionary, so a snapshot
            // name such as "hostname" matches "HostName". The constructor throws if two cached
            // names differ only in case.
            var attributeNameIdMap = new Dictionary<string, Attributes>(AttributesCache.GetAttributesesByNameMap(persistent).DeepCopy(),StringComparer.OrdinalIgnoreCase);
            foreach (var item in props)
            {
                var pName = item.Name;
                if (pName == SnapshotConfig.PERSISTENT)
                    templateObjectInfo.Persistent = item.GetValue(snapshotRow).ToString();
                else if (pName == SnapshotConfig.AUTHOR)
                    templateObjectInfo.UsedBy = item.GetValue(snapshotRow).ToString();
                else if (pName == SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME)
                    templateObjectInfo.LastUpdatedOn = (DateTime)item.GetValue(snapshotRow);
                else if (pName == SnapshotConfig.ATTRIBUTE_NAME)
                {
                    // The attribute's value is read through the separate ATTRIBUTE_VALUE property
                    // and needs a non-null value for ToString.
                    attributeName = item.GetValue(snapshotRow).ToString();
                    attributeValue = t.GetProperty(SnapshotConfig.ATTRIBUTE_VALUE).GetValue(snapshotRow).ToString();

                    if (attributeNameIdMap.ContainsKey(attributeName))
                    {
                        // changesByGlobalId is replaced, not extended, so it holds only the
                        // attribute from this snapshot row, keyed by its management global
                        // identifier. Unknown names are left out.
                        templateObjectInfo.changesByGlobalId = new Dictionary<string, object>() { { attributeNameIdMap[attributeName].managementGlobalIdentifier, attributeValue } };
                    }
                }
                else if (primaryKeys.ContainsKey(pName))
                    templateObjectInfo.ObjectInfo.Add(pName, item.GetValue(snapshotRow));
            }
            var objectInformation = GetObject(templateObjectInfo.ObjectInfo,templateObjectInfo.changesByGlobalId.FirstOrDefault().Key).FirstOrDefault();
        }

        /// <summary>
        /// All writes happen at the end, so an exception anywhere before them is logged and nothing
        /// is written. A duplicate GlobalIdentifier among stored rows makes Add throw and takes
        /// this path.
        /// </summary>
        public static void CreateOrUpdate(TemplateObjectInfo templateObjectInfo, Dictionary<int, TemplatedObject> templatedDict)
        {
            try
            {
                var insertList = new List<object>();
                var existingList = new Dictionary<string,MgmtAttributeSummary>();
                GetObject(templateObjectInfo.ObjectInfo).ForEach(x=>existingList.Add(x.GlobalIdentifier,x));
                TemplatedObject managementTemplateObject = null;
                // The template object is looked up in the shared dictionary first, then in the
                // database, and only then created and queued for insertion. Whichever is found is
                // cached under its TemplateId.
                if (!templatedDict.TryGetValue(templateObjectInfo.TemplateId, out managementTemplateObject))
                {
                    managementTemplateObject = TemplatedObject.GetObject(templateObjectInfo.TemplateId, templateObjectInfo.ObjectInfo);
                    if (managementTemplateObject == null)
                    {
                        managementTemplateObject = new TemplatedObject(templateObjectInfo);
                        insertList.Add(managementTemplateObject);
                    }
                    templatedDict[managementTemplateObject.TemplateId] = managementTemplateObject;
                }

                foreach (var item in templateObjectInfo.changesByGlobalId)
                {
                    MgmtAttributeSummary attrSummary = null;
                    if (existingList.ContainsKey(item.Key))
                    {
                        var previousVersionId = existingList[item.Key].versionId;
                        existingList[item.Key].UpdateObject(templateObjectInfo, managementTemplateObject, item.Value?.ToString(), templatedDict);
                        // A history row is added only when UpdateObject raised versionId. For
                        // example, stored TemplateId 5 at version 2 with incoming TemplateId 7
                        // becomes version 3 and gets history. Incoming TemplateId 5 changes
                        // nothing, even if the value differs.
                        if (existingList[item.Key].versionId != previousVersionId)
                            attrSummary = existingList[item.Key];
                    }
                    else
                    {
                        // Attributes seen for the first time are resolved by global identifier,
                        // and ids that do not resolve are logged and skipped.
                        var attributeInfo =  ManagementObjectManager.GetInfo(item.Key);
                        if (attributeInfo != null)
                        {
                            attrSummary = new MgmtAttributeSummary(templateObjectInfo, attributeInfo.attributeName, item.Key, item.Value?.ToString());
                            managementTemplateObject.AddOrRemovedAttributes(attrSummary, true);
                            insertList.Add(attrSummary);
                        }
                        else
                            Log.Error("Attribute not found for attribute id " + item.Key);
                    }
                    if (attrSummary != null)
                    {
                        var history = new MgmtAttributeHistory(templateObjectInfo, attrSummary);
                        insertList.Add(history);
                    }
                   
                }
                // New template objects, summaries and history rows go in one bulk call, then every
                // stored summary of the object is written back, whether or not it changed.
                DBService.BulkInsertOrUpdate(insertList, false, true);
                DBService.BulkInsertOrUpdate(existingList.Values.ToList(), true, true);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Does nothing when the incoming template is already this summary's template. Otherwise
        /// the current value and template become the previous ones, the new value and author are
        /// taken, versionId goes up by one, and the attribute moves from the old template object to
        /// the new one. The dictionary parameter is the same one that CreateOrUpdate passes as
        /// templatedDict.
        /// </summary>
        public virtual void UpdateObject(TemplateObjectInfo templateObjectInfo,TemplatedObject managementTemplateObject,string value, Dictionary<int, TemplatedObject> insertList)
        {
            if(templateObjectInfo.TemplateId != this.TemplateId)
            {
                this.PreviousValue = this.CurrentValue;
                this.PreviousTemplateId = this.TemplateId;
                this.TemplateId = templateObjectInfo.TemplateId;
                this.CurrentValue = value;
                this.LastUpdatedOn = templateObjectInfo.LastUpdatedOn;
                this.LastUpdatedBy = templateObjectInfo.UsedBy;
                this.isLastUpdateByInteractiveMode = templateObjectInfo.byInteractiveMode;
                this.versionId++;
                var previousTemplateObject = new TemplatedObject(templateObjectInfo);
                // The previous template object comes from the shared dictionary, or else from the
                // database, in which case it is cached for later attributes. When neither has it,
                // no removal happens.
                if (!insertList.TryGetValue(this.PreviousTemplateId, out previousTemplateObject))
                {
                    previousTemplateObject = TemplatedObject.GetObject(this.PreviousTemplateId, templateObjectInfo.ObjectInfo);
                    if (previousTemplateObject != null)
                        insertList.Add(previousTemplateObject.TemplateId, previousTemplateObject);
                }
                previousTemplateObject?.AddOrRemovedAttributes(this, false);
                managementTemplateObject.AddOrRemovedAttributes(this, true);
            }
        }

        public static List<MgmtAttributeSummary> GetObject(Dictionary<string, object> primaryKey, string globalIdentifier =null)
        {
            // The key is built with the same GetObjectKey as the constructor, so a primary-key
            // dictionary finds the summaries stored for it.
            string objectKey = TemplatedObject.GetObjectKey(primaryKey);
            ICriterion creteria = Restrictions.Eq(nameof(ObjectInfo), objectKey);
            // A null globalIdentifier returns every attribute summary of the object. A non-null
            // one adds an And on GlobalIdentifier, giving at most the matching rows.
            if (globalIdentifier != null)
                creteria = Restrictions.And(Restrictions.Eq(nameof(ObjectInfo), objectKey), Restrictions.Eq(nameof(GlobalIdentifier), globalIdentifier));
            return DBService.FetchDatabaseItems<MgmtAttributeSummary>(creteria).ToList();
        }
    }
}
