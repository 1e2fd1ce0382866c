using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class DetailedFileShare : ActiveDirectoryAuditRecord
    {
        #region Properties

        /// <summary>
        /// Property - The user performing the action
        /// Event ID - 5145
        /// </summary>
        public virtual string SubjectUserSid { get; set; }

        /// <summary>
        /// Property - The user performing the action
        /// Event ID - 5145
        /// </summary>
        public virtual string SubjectUserName { get; set; }

        /// <summary>
        /// Property - The domain of the user performing the action
        /// Event ID - 5145
        /// </summary>
        public virtual string SubjectDomainName { get; set; }

        /// <summary>
        /// Property - The login ID of the user performing the action. Used for correlation with other events from the same login session on the device.
        /// Event ID - 5145
        /// </summary>
        public virtual string SubjectLogonId { get; set; }

        /// <summary>
        /// Property - The type of the object (e.g. File)
        /// Event ID - 5145
        /// </summary>
        public virtual string ObjectType { get; set; }

        /// <summary>
        /// Property - The client source IP address of the client that performed the action
        /// Event ID - 5145
        /// </summary>
        public virtual string IpAddress { get; set; }

        /// <summary>
        /// Property - The client port of the client that performed the action
        /// Event ID - 5145
        /// </summary>
        public virtual string IpPort { get; set; }

        /// <summary>
        /// Property - The name of the share that was being accessed (e.g. \\*\Documents)
        /// Event ID - 5145
        /// </summary>
        public virtual string ShareName { get; set; }

        /// <summary>
        /// Property - The path of the local directory that the share is connected to (e.g. D:\Shares\Documents)
        /// Event ID - 5145
        /// </summary>
        public virtual string ShareLocalPath { get; set; }

        /// <summary>
        /// Property - The path of the object that required access relative to the share name (e.g. report.txt)
        /// Event ID - 5145
        /// </summary>
        public virtual string RelativeTargetName { get; set; }

        /// <summary>
        /// Property - The access request mask submitted by the client. This field identifies the exact bits that were requested to be granted at the time of share access.
        /// Event ID - 5145
        /// </summary>
        public virtual string AccessMask { get; set; }

        /// <summary>
        /// Property - Access list needed to access the object.
        /// Event ID - 5145
        /// </summary>
        public virtual string AccessList { get; set; }

        /// <summary>
        /// Property - Since the same access flags are used for most objects, reason strings were added to differentiate between the objects. Depending on the access requested, this would specify a reason.
        /// Event ID - 5145
        /// </summary>
        public virtual string AccessReason { get; set; }

        #endregion

        #region Transformed Properties

        /// <summary>
        /// Translated Property - Maps the SID of SubjectUserSid to user name in AD
        /// </summary>
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }

        /// <summary>
        /// Translated Property - Transforms hex format of SubjectLogonId field to long integer
        /// </summary>
        [XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }

        /// <summary>
        /// Translated Property - Transforms hex format of AccessMask field to integer
        /// </summary>
        [XmlIgnore]
        public virtual int? T_AccessMask { get; set; }

        /// <summary>
        /// Translated Property - Maps the Access ID to access control entry in AD object
        /// </summary>
        [XmlIgnore]
        public virtual string T_AccessList { get; set; }

        /// <summary>
        /// Translated Property - Maps the translates bits that identify specific access such as ReadDATA, WriteData to access rights
        /// </summary>
        [XmlIgnore]
        public virtual string T_AccessReason { get; set; }

        #endregion Translated Properties

        /// <summary>
        /// Fills the derived T_ fields from the raw event fields. Call it after the raw fields are
        /// set, because each derived value is computed once here and is not refreshed when a raw
        /// field changes later.
        /// </summary>
        public override void Transform()
        {
            // The base record is transformed first so the shared audit fields are ready before
            // this subclass adds its own derived values.
            base.Transform();
            // Stores the resolved user name next to the raw SID, so the stored row keeps both the
            // original identifier and the readable form.
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);

            // The logon ID arrives as hex text and is stored as a nullable long, so it can be
            // compared numerically with the logon IDs of other events from the same session.
            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId);
            // The access mask is stored as a nullable int so individual bits can be tested in
            // queries; the raw hex text itself is not mapped to a column.
            T_AccessMask = ActiveDirectoryAuditValueTransformer.HexToInt(AccessMask);

            // The reason and list translations can be long, which is why the map gives their
            // columns a length of 4001.
            T_AccessReason = ActiveDirectoryAuditValueTransformer.AccessReasonTransformer(AccessReason);
            T_AccessList = ActiveDirectoryAuditValueTransformer.AccessListTransformer(AccessList);
        }

        /// <summary>
        /// Two records are equal when the same five fields match: TenantId, MachineId, Computer,
        /// EventID and EventRecordID. These are the same columns used for the table key, so
        /// identity in memory matches identity in the database.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not DetailedFileShare toEqual)
                return false;
            if ((toEqual.TenantId == TenantId) && (toEqual.MachineId == MachineId) && (toEqual.Computer == Computer) && (toEqual.EventID == EventID) && (toEqual.EventRecordID == EventRecordID))
                return true;
            return false;
        }
        /// <summary>
        /// Hashes the same five fields that Equals compares, so records that are equal also get
        /// equal hash codes, which NHibernate and hashed collections rely on.
        /// </summary>
        public override int GetHashCode()
        {
            List<object> hashKeys = new List<object>();
            hashKeys.Add(TenantId);
            hashKeys.Add(MachineId);
            hashKeys.Add(Computer);
            hashKeys.Add(EventID);
            hashKeys.Add(EventRecordID);
            // Joins the keys with "|" before hashing; for example, keys t, m, c, 5145 and 42 give
            // "t|m|c|5145|42".
            return string.Join("|", hashKeys).GetHashCode();
        }
    }

    /// <summary>
    /// Maps DetailedFileShare as a joined subclass, so its fields are stored in their own table and
    /// joined to the base audit table through the five-column key.
    /// </summary>
    public class DetailedFileShareMap : JoinedSubclassMapping<DetailedFileShare>
    {
        /// <summary>
        /// Builds the table name by adding the "ad_audit_" prefix to the converted class name.
        /// Renaming the class therefore changes the table it maps to.
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(DetailedFileShare).Name);

        public DetailedFileShareMap()
            : base()
        {
            Table(tableName);
            // The key columns must match the base record's identity fields and be in the same
            // order, because they link each row in this table to its base row.
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), 
                          c2 => c2.Name("MachineId"), 
                          c3 => c3.Name("Computer"), 
                          c4 => c4.Name("EventID"), 
                          c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                // With cascade delete, deleting the base audit row also removes the matching row
                // in this table.
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            Property(p => p.SubjectUserSid);
            Property(p => p.T_SubjectUserSid);
            Property(p => p.SubjectUserName);
            Property(p => p.SubjectDomainName);
            Property(p => p.T_SubjectLogonId);
            Property(p => p.ObjectType);
            Property(p => p.IpAddress);
            Property(p => p.IpPort);
            Property(p => p.ShareName);
            Property(p => p.ShareLocalPath);
            Property(p => p.RelativeTargetName);
            Property(p => p.T_AccessMask);
            Property(p => p.AccessList);
            // A length above 4000 is given so the translated access list is not limited to the
            // default string column size.
            Property(p => p.T_AccessList, mapping => mapping.Length(4001));
            Property(p => p.AccessReason);
            // Same reason as T_AccessList: the translated reason text can exceed the default
            // string column length.
            Property(p => p.T_AccessReason, mapping => mapping.Length(4001));
        }
    }

}
