/*
 * Holds one Exchange data-loss-prevention audit record and its NHibernate joined-subclass mapping.
 * The DLP constructor copies the message metadata and stores ExceptionInfo and PolicyDetails as
 * JSON text. Transform then fills the T_ columns from From and the To, CC and BCC lists. The map
 * stores sender and recipients only through those T_ columns, so Transform has to run before a
 * record is saved. TenantId and Id together identify a record for Equals, GetHashCode and the
 * table key.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class ComplianceDLPExchange : AuditRecord
    {
        public virtual string MessageID { get; set; }

        public virtual string From { get; set; }

        // JSON Transform
        public virtual string T_From { get; set; }

        public virtual List<string> To { get; set; }
        public virtual string T_To { get; set; }
        
        public virtual List<string> CC { get; set; }
        public virtual string T_CC { get; set; }

        public virtual List<string> BCC { get; set; }
        public virtual string T_BCC { get; set; }

        public virtual string Subject { get; set; }

        public virtual DateTime Sent { get; set; }
        
        public virtual Int32 RecipientCount { get; set; }

        public virtual string ExceptionInfo { get; set; }

        public virtual string PolicyDetails { get; set; }

        public virtual bool SensitiveInfoDetectionIsIncluded { get; set; }

        public virtual string IncidentId { get; set; }
        
        /// <summary>
        /// Parameterless constructor that NHibernate needs to materialize rows; every column keeps
        /// its default value.
        /// </summary>
        public ComplianceDLPExchange() : base() 
        {
        }

        /// <summary>
        /// dlp and its ExchangeMetaData are dereferenced without checks, so both must be non-null;
        /// the recipient lists are assigned by reference, and TenantId and Id are not set here.
        /// </summary>
        public ComplianceDLPExchange(DLP dlp)
        {
            MessageID = dlp.ExchangeMetaData.MessageID;
            From = dlp.ExchangeMetaData.From;
            To = dlp.ExchangeMetaData.To;
            CC = dlp.ExchangeMetaData.CC;
            BCC = dlp.ExchangeMetaData.BCC;
            Subject = dlp.ExchangeMetaData.Subject;
            Sent = dlp.ExchangeMetaData.Sent;
            RecipientCount = dlp.ExchangeMetaData.RecipientCount;
            // Nested structures become JSON text because the table has one string column for each.
            ExceptionInfo = dlp.ExceptionInfo.ToJsonString();
            PolicyDetails = dlp.PolicyDetails.ToJsonString();
            SensitiveInfoDetectionIsIncluded = dlp.SensitiveInfoDetectionIsIncluded;
            IncidentId = dlp.IncidentId;
        }

        /// <summary>
        /// Two records are equal when TenantId and Id match; the other columns are not compared.
        /// Any object that is not this type, and a null argument, compare as not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var e = obj as ComplianceDLPExchange;
            if (e != null && e.TenantId == TenantId && e.Id == Id)
                return true;
            return false;
        }

        /// <summary>
        /// Hashes the same pair Equals compares, joined with a bar, so equal records hash alike;
        /// TenantId 5 and Id 7 hash the string "5|7".
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { TenantId, Id })
                .GetHashCode();
        }

        public override void Transform()
        {
            try
            {
                base.Transform();

                T_From = From;
                // Recipient lists become JSON arrays because only the T_ strings are mapped to
                // columns.
                T_To = To.ToJsonString();
                T_BCC = BCC.ToJsonString();
                T_CC = CC.ToJsonString();
            }
            catch (Exception ex)
            {
                // Any failure, from the base transform or a serialization, is logged and
                // swallowed, so T_ columns after the failing step keep their previous values.
                Log.Exception(ex);
            }
        }
    }

    public class ComplianceDLPExchangeMap : JoinedSubclassMapping<ComplianceDLPExchange>
    {
        /// <summary>
        /// The table name is the class name run through the shared underscore helper, prefixed with
        /// O365Audit_.
        /// </summary>
        public static string tableName = $"O365Audit_{StringUtil.CamelCaseToUnderscroreCase(nameof(ComplianceDLPExchange))}";
        public ComplianceDLPExchangeMap()
        {
            Table(tableName);

            // The joined-subclass key reuses the base record's TenantId and Id, and deleting the
            // base row cascades to this row.
            Key(k =>
            {
                k.Columns
                    (
                        c1 => c1.Name("TenantId"),
                        c2 => c2.Name("Id")
                    );
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            // From, To, CC and BCC have no columns of their own; only their T_ forms are mapped.
            this.Property(x => x.MessageID, mapping => { mapping.Length(4001); });
            this.Property(x => x.T_From, mapping => { mapping.Length(4001); });
            this.Property(x => x.T_To, mapping => { mapping.Length(4001); });
            this.Property(x => x.T_CC, mapping => { mapping.Length(4001); });
            this.Property(x => x.T_BCC, mapping => { mapping.Length(4001); });
            this.Property(x => x.Subject, mapping => { mapping.Length(4001); });
            this.Property(x => x.Sent);
            this.Property(x => x.RecipientCount);
            this.Property(x => x.ExceptionInfo, mapping => { mapping.Length(4001); });
            this.Property(x => x.PolicyDetails, mapping => { mapping.Length(4001); });
            this.Property(x => x.SensitiveInfoDetectionIsIncluded);
            this.Property(x => x.IncidentId, mapping => { mapping.Length(4001); });
        }
    }
}
