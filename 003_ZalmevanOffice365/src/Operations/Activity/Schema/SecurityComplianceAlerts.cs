/*
 * Represents one security and compliance alert audit record, stored in its own table joined to the
 * base audit record. Transform reshapes the raw alert before base.Transform runs: it fills UserId,
 * swaps AlertLinks for its JSON text, parses Data, rewrites Operation from it, and sets ActionTime
 * or ReferenceId according to AlertActivity. The map keys the table on TenantId and Id, the same
 * pair Equals and GetHashCode use.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SecurityComplianceAlerts:AuditRecord
    {
        public virtual Guid AlertId { get; set; }
        public virtual List<Dictionary<string,object>> AlertLinks { get; set; }
        public virtual string T_AlertLinks { get; set; }
        public virtual string AlertType { get; set; }
        public virtual string Category { get; set; }
        public virtual string Comments { get; set; }
        public virtual string Data { get; set; }
        public virtual string Name { get; set; }
        public virtual Guid PolicyId { get; set; }
        public virtual string Severity { get; set; }
        public virtual string Source { get; set; }
        public virtual string Status { get; set; }
        public virtual string AlertEntityId { get; set; }
        public virtual string EntityType { get; set; }
        public virtual DateTime ActionTime { get; set; }
        public virtual int AlertActivity { get; set; }
        public virtual string ReferenceId { get; set; }

        public override bool Equals(object obj)
        {
            // Another type gives null. When _object is null, the ?. makes the first test false,
            // so _object.Id is never read.
            var _object = obj as SecurityComplianceAlerts;
            if (_object?.TenantId == TenantId &&  _object.Id == Id)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes "TenantId|Id", the same pair Equals compares.
            return string.Join("|", new List<object>() { TenantId, Id }).GetHashCode();
        }

        public override void Transform()
        {
            try
            {

                // Only a non-null AlertEntityId overrides UserId; otherwise the value already
                // there stays.
                if (this.AlertEntityId != null)
                    this.UserId = this.AlertEntityId;
                // AlertLinks is turned into JSON and then cleared, so only the text form, which
                // the map stores, remains; a null list leaves T_AlertLinks null.
                this.T_AlertLinks = AlertLinks?.ToJsonString();
                this.AlertLinks = null;
                var data = Data?.DeserializeFromJson<Dictionary<string,object>>();
                WorkloadId = 7;
                // Decided before the step below may overwrite Operation, so the incoming name sets
                // AlertActivity: 0 for AlertEntityGenerated and 1 for anything else.
                if (Operation == "AlertEntityGenerated")
                    AlertActivity = 0;
                else
                    AlertActivity = 1;
                // With an "op" entry such as "Create", Operation becomes "CreateAlert"; with no
                // Data or no "op", Operation stays as it was and OperationId is set to 0.
                if (data != null && data.ContainsKey("op"))
                    Operation = (string)data?["op"] + "Alert";
                else
                    OperationId = 0;
                // "ts" is read only for AlertActivity 0 and "reid" only for 1, so each record
                // fills at most one of ActionTime and ReferenceId.
                if (data != null && data.ContainsKey("ts") && AlertActivity == 0)
                    ActionTime = Convert.ToDateTime(data?["ts"]);
                if (data != null && data.ContainsKey("reid") && AlertActivity == 1)
                    ReferenceId = Convert.ToString(data?["reid"]);
                // Runs last, so the base step sees the rewritten Operation, UserId and WorkloadId.
                // If a step above throws, for example Convert.ToDateTime on text it can't parse,
                // the catches log it and this call is skipped.
                base.Transform();
            }
            catch (KeyNotFoundException e)
            {
                Log.Info("Key Not Found Exception Occured in Security Compliance Alerts");
                Log.Warn("Excpetion Occured :"+e.GetBaseException());
            }
            catch (Exception e)
            {
               Log.Exception(e); 
            }
        }

    }

    public class SecurityComplianceAlertsMap : JoinedSubclassMapping<SecurityComplianceAlerts>
    {
        public static string tableName =
            "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SecurityComplianceAlerts).Name);

        public SecurityComplianceAlertsMap()
        {
            Table(tableName);
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                // Deleting the parent audit row deletes this row as well, at the database level.
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            Property(x => x.AlertId);
            // Only the JSON text is mapped; the AlertLinks list itself is not stored.
            Property(x => x.T_AlertLinks, mapping => { mapping.Length(4001); });
            Property(x => x.AlertType, mapping => { mapping.Length(4001); });
            Property(x => x.Category, mapping => { mapping.Length(4001); });
            Property(x => x.Comments, mapping => { mapping.Length(4001); });
            Property(x => x.Data, mapping => { mapping.Length(4001); });
            Property(x => x.Name, mapping => { mapping.Length(4001); });
            Property(x => x.PolicyId);
            Property(x => x.Severity, mapping => { mapping.Length(4001); });
            Property(x => x.Source, mapping => { mapping.Length(4001); });
            Property(x => x.Status, mapping => { mapping.Length(4001); });
            Property(x => x.AlertEntityId, mapping => { mapping.Length(4001); });
            Property(x => x.EntityType, mapping => { mapping.Length(4001); });
            Property(x => x.AlertActivity);
            Property(x => x.ActionTime);
            Property(x => x.ReferenceId, mapping => { mapping.Length(4001); });
        }
    }
}
