/*
 * Tracks a processing status and creation time for each audit record of a tenant, and moves
 * batches of these rows into the database. PrepareAuditProcessData turns one record into a
 * delimited text line. Callers collect such lines and pass them to persistToTable, which writes
 * them to a CSV file, loads that file through DBService and then deletes it.
 * AuditRecordProcessStatusMap keys the table on TenantId and Id, the same pair that Equals and
 * GetHashCode use.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class AuditRecordProcessStatus
    {

        /// <summary>
        /// Field delimiter for lines built by PrepareAuditProcessData; it is static and writable,
        /// so a change applies to every later line.
        /// </summary>
        public static char separator = (char)7;

        public virtual int TenantId { get; set; }
        public virtual Guid Id { get; set; }

        public virtual int puRuleProcessStatus { get; set; }

        public virtual DateTime CreationTime { get; set; }
        public AuditRecordProcessStatus(int tenantId, Guid id, DateTime creationTime)
        {
            Id = id;
            TenantId = tenantId;
            CreationTime = creationTime;
        }

        public AuditRecordProcessStatus() { }

        public override int GetHashCode()
        {
            return $"{TenantId}_{Id}".GetHashCode();
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            AuditRecordProcessStatus objAsPersonObj = obj as AuditRecordProcessStatus;
            if (objAsPersonObj == null) return false;
            if (TenantId == objAsPersonObj.TenantId && Id == objAsPersonObj.Id) return true;
            return false;
        }


        /// <summary>
        /// Fields run tenant, id, state, creation time; the time keeps whole seconds only, so times
        /// a few milliseconds apart give the same text.
        /// </summary>
        public static string PrepareAuditProcessData(int tenantId, Guid id, DateTime creationTime, int state = 1)
        {
            return $"{tenantId}{separator}{id}{separator}{state}{separator}{creationTime.ToString("yyyy-MM-dd HH:mm:ss")}";
        }

        public static void persistToTable(List<string> auditProcessedData, int tenantId, string recordType, bool doUpdate = false, int state = 0)
        {
            // State is used only in this file name, so each state gets its own file for a given
            // tenant and record type.
            string filePath = $"{ProductCore.AutomatedDataCollection.Constants.PuRuleCacheBackupPath}\\{tenantId}_{recordType}_{state}" + ".csv";

            try
            {
                // An empty list returns before any file is written or any database call is made.
                if (auditProcessedData.Count == 0)
                {
                    return;
                }

                FileUtil.WriteBulkText(filePath, auditProcessedData, true);
                bool result = false;
                // The bulk writer is tried only when doUpdate is false; the CSV insert runs when
                // doUpdate is true or when the bulk writer returns false.
                if (!doUpdate)
                {
                    result = DBService.BulkStreamWriter(filePath, "", typeof(AuditRecordProcessStatus));
                }

                if (!result)
                {
                    DBService.InsertAuditProcessTableUsingCSV(filePath, typeof(AuditRecordProcessStatus));

                }

                FileUtil.DeleteFile(filePath);
            }
            catch (Exception ex)
            {
                Log.Error("AuditRecordProcess Updation failed  :" + ex.ToJsonString());
                Log.PuruleError("AuditRecordProcess Updation failed : " + ex.ToJsonString());
            }
        }
    }

    public class AuditRecordProcessStatusMap : ClassMapping<AuditRecordProcessStatus>
    {
        public static string tableName = "O365Audit_" + typeof(AuditRecordProcessStatus).Name.CamelCaseToUnderscroreCase();
        public AuditRecordProcessStatusMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Id);
            });
            Property(x => x.puRuleProcessStatus);
            Property(x => x.CreationTime);

        }
    }
}
