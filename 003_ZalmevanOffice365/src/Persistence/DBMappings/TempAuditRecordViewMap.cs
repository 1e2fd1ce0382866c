/*
 * Maps TempAuditRecordView onto a database view over o365audit_audit_record, keyed by tenant id
 * and record id. CreateView and dropView create and drop the view with raw SQL. NHibernate's
 * schema actions are turned off for this mapping. Equals and GetHashCode use the same two fields
 * as the composed id.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.Office365.Persistence.DBMappings {
    public class TempAuditRecordView
    {
        public const string TablePrefix = "O365Audit_";

        public virtual int TenantId { get; set; }

        public virtual Guid Id { get; set; }

        public virtual Guid UserGuid { get; set; }

        public virtual int RecordType { get; set; }

        public virtual int WorkloadId { get; set; }

        public virtual int CategoryId { get; set; }

        public virtual int OperationId { get; set; }

        public virtual DateTime CreationTime { get; set; }

        public virtual DateTime LocalTime { get; set; }

        public virtual DateTime InsertTime { get; set; }

        public virtual string Operation { get; set; }

        public virtual Guid OrganizationId { get; set; }

        public virtual int UserType { get; set; }

        public virtual string UserKey { get; set; }
        public virtual string Workload { get; set; }

        public virtual string ResultStatus { get; set; }

        public virtual int ResultStatusId { get; set; }

        public virtual string ObjectId { get; set; }
        public virtual string UserId { get; set; }

        public virtual string ClientIp { get; set; }

        public virtual string Details { get; set; }

        public virtual int Version { get; set; }

        public virtual string OperationInfo { get; set; }

        public virtual bool IsTruncated { get; set; }
        public virtual bool isInserted { get; set; } //not in databse

        private Guid AlertsGuid = new Guid("7228f07f-efee-4159-9393-000000000001");
        /// <summary>
        /// This property and the ones for split total, sequence, OperationInfo and isInserted have
        /// no mapping below, so they are never loaded from the view.
        /// </summary>
        public virtual Guid? splitId { get; set; }
        public virtual int totalSplitRecord { get; set; }
        public virtual int seqNumber { get; set; }
        public virtual string Country { get; set; }
        public virtual string Continent { get; set; }


        /// <summary>
        /// A null argument makes the lifted comparisons false, so Equals returns false. Two objects
        /// are equal when both TenantId and Id match.
        /// </summary>
        public override bool Equals(object obj)
        {
            TempAuditRecordView objX = (TempAuditRecordView)obj;
            return objX?.TenantId == TenantId && objX?.Id == Id ? true : false;
        }

        public override int GetHashCode()
        {
            // Hashes a string such as "5|<Id guid>". Objects that are equal under Equals build the
            // same string, so they get the same hash.
            return string.Join("|", new System.Collections.Generic.List<object> { TenantId, Id }).GetHashCode();
        }
    }


    public class TempAuditRecordViewMap : ClassMapping<TempAuditRecordView>
    {
        /// <summary>
        /// Evaluated once, when the type is first used: the prefix plus the class name run through
        /// StringUtil.CamelCaseToUnderscroreCase. CreateView, dropView and Table all use this name.
        /// </summary>
        public static string tableName = TempAuditRecordView.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(TempAuditRecordView));
        public TempAuditRecordViewMap()
        {
            Table(tableName);
            // Schema tools leave this name alone. The view exists only through CreateView.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            // The pair (TenantId, Id) identifies a row, which matches Equals and GetHashCode.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Id);
            });
            Property(x => x.WorkloadId);
            Property(x => x.OperationId);
            Property(x => x.CreationTime);
            Property(x => x.LocalTime);
            Property(x => x.InsertTime);
            Property(x => x.OrganizationId);
            Property(x => x.UserType);
            Property(x => x.UserKey);
            Property(x => x.UserGuid, nullable => nullable.NotNullable(true));
            Property(x => x.ResultStatus);
            Property(x => x.ResultStatusId);
            Property(x => x.ObjectId, mapping => { mapping.Length(4001); });
            Property(x => x.UserId);
            Property(x => x.ClientIp);
            Property(x => x.Version);
            Property(x => x.Details, mapping => { mapping.Length(4001); });
            Property(x => x.RecordType);
            Property(x => x.Workload);
            Property(x => x.CategoryId, nullable => nullable.NotNullable(true));
            Property(x => x.Operation);
            Property(x => x.IsTruncated);
            Property(x => x.Country);
            Property(x => x.Continent);
        }

        /// <summary>
        /// A table already holding this name is dropped first so that "create or replace view" can
        /// take the name. The statement selects all columns of o365audit_audit_record, and List()
        /// executes it. Any exception is logged and gives false.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {                   
                        if (DBService.CheckTableExists(tableName))
                            DBService.DropTable(tableName);
                        IQuery sQLQuery = session.CreateSQLQuery("create or replace view   " + tableName + "  as select * from o365audit_audit_record");
                        sQLQuery.List();
                        Log.Info(tableName + "  view is created");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Info($"the view creation exception is  {ex}");
                return false;
            }
        }
        /// <summary>
        /// Any exception, for example when the view does not exist, is swallowed and returns false.
        /// </summary>
        public static bool dropView()
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {                    
                        IQuery sQLQuery = session.CreateSQLQuery("drop view " + tableName + " ");
                        sQLQuery.List();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
