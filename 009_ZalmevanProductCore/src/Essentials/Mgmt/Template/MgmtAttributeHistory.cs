/*
 * Stores one row per version of a management attribute's value, holding the previous value, the
 * template that set it and who changed it. Rows are built from a MgmtAttributeSummary.
 * MgmtAttributeHistoryMap maps the class to a table whose name is TemplateObjectInfo.tablePreffix
 * followed by the class name in underscore form, with a composite key made of Persistent,
 * versionId, ObjectInfo and GlobalIdentifier. CreateIndexes adds three single-column indexes
 * through a BatchExecutionTracker.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Template
{
    public class MgmtAttributeHistory
    {
        // Version of the attribute
        public virtual int versionId {get;set;}

        public virtual long ExecutionId { get; set; }
        public virtual string Persistent {get;set;}
        public virtual string ObjectInfo { get; set; }

        // Name of the attribute
        public virtual string AttributeName {get;set;}
        public virtual string GlobalIdentifier {get;set;}
        // Value of the attribute
        public virtual string CurrentValue {get;set;}
        public virtual int TemplateId { get; set; }         // To identify the updated attribute in mgmt object templates

        // Previous value of the attribute before change
        public virtual string PreviousValue {get;set;}
        public virtual int PreviousTemplateId { get; set; }

        // Who modified the attribute
        public virtual string ModifiedBy {get;set;}

        // Date and time when the attribute was updated
        public virtual DateTime UpdatedOn {get;set;}
        public virtual bool IsUpdatedByTemplate { get; set; }
        public virtual bool ByInteractiveMode { get; set; }

        /// <summary>
        /// Two records are equal when ObjectInfo, GlobalIdentifier and versionId match. Persistent
        /// is not compared, although the mapped composite id includes it.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj is MgmtAttributeHistory &&
                ((MgmtAttributeHistory)obj)?.ObjectInfo == ObjectInfo &&
                ((MgmtAttributeHistory)obj).GlobalIdentifier == GlobalIdentifier &&
                ((MgmtAttributeHistory)obj).versionId == versionId);
        }

        public override int GetHashCode()
        {
            // Uses the same three members as Equals, so equal records hash alike. For example,
            // ObjectInfo "a", GlobalIdentifier "g" and versionId 3 hash the string "a|g|3".
            // string.Join turns a null member into an empty segment.
            return string.Join("|", new List<object>() { ObjectInfo, GlobalIdentifier, versionId }).GetHashCode();
        }

        public MgmtAttributeHistory() { }

        /// <summary>
        /// PopulateObject runs first so the summary's same-named values, such as versionId,
        /// ObjectInfo, CurrentValue, PreviousValue and TemplateId, are copied before the members
        /// whose names differ are set. IsUpdatedByTemplate depends on the TemplateId copied in this
        /// step, so it must come last.
        /// </summary>
        public MgmtAttributeHistory(TemplateObjectInfo templateInfo, MgmtAttributeSummary objectDetailInfo)
        {
            JsonConvert.PopulateObject(objectDetailInfo.ToJsonString(), this);
            this.ModifiedBy = templateInfo.UsedBy;
            this.UpdatedOn = objectDetailInfo.LastUpdatedOn;
            this.ByInteractiveMode = objectDetailInfo.isLastUpdateByInteractiveMode;
            // A TemplateId of -1 marks a change not made by a template. For example, TemplateId 7
            // gives true and -1 gives false.
            this.IsUpdatedByTemplate = TemplateId != -1;
        }
    }
    public class MgmtAttributeHistoryMap : ClassMapping<MgmtAttributeHistory>
    {
        /// <summary>
        /// The static field is computed once and shared by the mapping and CreateIndexes.
        /// </summary>
        public static string tableName = TemplateObjectInfo.tablePreffix + nameof(MgmtAttributeHistory).CamelCaseToUnderscroreCase();
        public MgmtAttributeHistoryMap()
        {
            this.Table(tableName);
            ComposedId(id =>
            {
                id.Property(x => x.Persistent);
                id.Property(x => x.versionId);
                id.Property(x => x.ObjectInfo);
                id.Property(x => x.GlobalIdentifier);
            });
            this.Property(x => x.ExecutionId);
            this.Property(x => x.AttributeName);
            this.Property(x => x.CurrentValue);
            this.Property(x => x.TemplateId);
            this.Property(x => x.PreviousValue);
            this.Property(x => x.PreviousTemplateId);
            this.Property(x => x.ByInteractiveMode);
            this.Property(x => x.ModifiedBy);
            this.Property(x => x.UpdatedOn);
            this.Property(x => x.IsUpdatedByTemplate);
        }

        /// <summary>
        /// Returns true at once when the tracker reports nothing pending. Otherwise it runs each
        /// named index step, calls Done, and returns whether the tracker still reports pending
        /// tasks. Index step names use the same underscore form as the column names, for example
        /// tableName + "_execution_id".
        /// </summary>
        public static bool CreateIndexes()
        {
            var tracker = new BatchExecutionTracker("DBIndex_MgmtAttributeHistory");
            if (!tracker.HasAnyPendingTask())
                return true;

            tracker.Execute(tableName + "_execution_id", () => DBService.CreateIndex(tableName, new List<string> { nameof(MgmtAttributeHistory.ExecutionId).CamelCaseToUnderscroreCase() }));
            tracker.Execute(tableName + "_object_info", () => DBService.CreateIndex(tableName, new List<string> { nameof(MgmtAttributeHistory.ObjectInfo).CamelCaseToUnderscroreCase() }));
            tracker.Execute(tableName + "_update_on", () => DBService.CreateIndex(tableName, new List<string> { nameof(MgmtAttributeHistory.UpdatedOn).CamelCaseToUnderscroreCase() }));
            tracker.Done();
            var dbIndex = !tracker.HasAnyPendingTask();
            Log.Info($"DBIndex Status: {dbIndex}");
            return dbIndex;
        }

    }
}
