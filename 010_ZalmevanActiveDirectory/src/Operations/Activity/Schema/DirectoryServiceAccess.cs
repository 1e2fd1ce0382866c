using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using System.Xml.Serialization;
using System;
using System.Collections.Generic;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    /// <summary>
    /// Record for directory-object access and change events. It derives readable object type and
    /// object name values from the GUIDs found in the raw fields.
    /// </summary>
    public class DirectoryServiceAccess : ActiveDirectoryAuditRecord
    {
        #region Properties

        /// <summary>
        /// Property - The user performing the action
        /// Event ID - 5136, 5141
        /// </summary>
        public virtual string SubjectUserSid { get; set; }

        /// <summary>
        /// Property - The user performing the action
        /// Event ID - 5136, 5141
        /// </summary>
        public virtual string SubjectUserName { get; set; }

        /// <summary>
        /// Property - The domain of the user performing the action
        /// Event ID - 5136, 5141
        /// </summary>
        public virtual string SubjectDomainName { get; set; }

        /// <summary>
        /// Property - The login ID of the user performing the action. Used for correlation with other events from the same login session on the device.
        /// Event ID - 5136, 5141
        /// </summary>
        public virtual string SubjectLogonId { get; set; }

        /// <summary>
        /// Property - The name of the server hosting the directory service object.
        /// Event ID - 5136, 5141
        /// </summary>
        public virtual string ObjectServer { get; set; }

        /// <summary>
        ///  Property - The type of the object
        ///  Event ID - 4662
        /// </summary>
        public virtual string ObjectType { get; set; }

        /// <summary>
        ///  Property - Fully qualified DN of the object.
        ///  Event ID - 4662
        /// </summary>
        public virtual string ObjectName { get; set; }

        /// <summary>
        /// Property - The type of the operation performed on the object. It can contain one of these values: Creation ,Modification, Move, Undelete
        /// Event ID - 5136, 5141
        /// </summary>
        public virtual string OperationType { get; set; }

        /// <summary>
        /// Property - The handle ID of the object
        /// Event ID - 4662
        /// </summary>
        public virtual string HandleId { get; set; }

        /// <summary>
        /// Property - Acess list needed to access the object
        /// Event ID - 4662
        /// </summary>
        public virtual string AccessList { get; set; }

        /// <summary>
        /// Property - The access mask of the requested access in hex format
        /// Event ID - 4662
        /// </summary>
        public virtual string AccessMask { get; set; }

        /// <summary>
        /// Property - A list of properties written in the log that define the changes made in the attributes of an object
        /// </summary>
        public virtual string Properties { get; set; }

        /// <summary>
        /// Property - Other parameters associated with the operation. This property is not always used
        /// </summary>
        public virtual string AdditionalInfo { get; set; }

        /// <summary>
        /// Property - Additional parameters associated with the operation. This property is not always used
        /// </summary>
        public virtual string AdditionalInfo2 { get; set; }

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
        /// Translated Property - Maps object type (Schema GUID) to object type name
        /// </summary>
        [XmlIgnore]
        public virtual Guid? T_ObjectType { get; set; }

        /// <summary>
        /// Translated Property - Maps object type (Schema GUID) to object type name
        /// </summary>
        [XmlIgnore]
        public virtual string ObjectTypeValue { get; set; }

        /// <summary>
        /// Translated Property - Maps object name(GUID) to DN name
        /// </summary>
        [XmlIgnore]
        public virtual Guid? T_ObjectName { get; set; }

        /// <summary>
        /// Translated Property - Maps object name(GUID) to DN name
        /// </summary>
        [XmlIgnore]
        public virtual string ObjectNameValue { get; set; }

        /// <summary>
        /// Translated Property - Transforms hex format of Handle ID to long integer
        /// </summary>
        [XmlIgnore]
        public virtual long? T_HandleId { get; set; }

        /// <summary>
        /// Translated Property - Maps the Access ID to access control entry in AD object
        /// </summary>
        [XmlIgnore]
        public virtual string T_AccessList { get; set; }

        /// <summary>
        /// Translated Property - Transforms hex format of AccessMask field to integer
        /// </summary>
        [XmlIgnore]
        public virtual int? T_AccessMask { get; set; }

        /// <summary>
        /// Translated Property - Maps short names of attributes to their friendly names.
        /// </summary>
        [XmlIgnore]
        public virtual string T_Properties { get; set; }

        #endregion Translated Properties

        /// <summary>
        /// Fills the derived fields from the raw event fields. base.Transform runs first so the
        /// shared fields are ready before this class computes its own.
        /// </summary>
        public override void Transform()
        {
            base.Transform();
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);

            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId);
            // The handle ID is hex text, like the logon ID, and is stored as a nullable long.
            T_HandleId = ActiveDirectoryAuditValueTransformer.HexToLong(HandleId);
            T_AccessMask = ActiveDirectoryAuditValueTransformer.HexToInt(AccessMask);

            T_AccessList = ActiveDirectoryAuditValueTransformer.AccessListTransformer(AccessList);

            // Only builds T_Properties when the field holds real content; a value of "-" is
            // treated the same as empty, and in those cases T_Properties is not assigned here.
            if (!string.IsNullOrWhiteSpace(Properties) && Properties != "-")
            {
                T_Properties = "";
                // Each entry is on its own line. Empty lines are dropped by the split, and lines
                // holding only whitespace are skipped by the check below.
                foreach (string prop in Properties.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!string.IsNullOrWhiteSpace(prop))
                    {
                        // Entries that start with "%%" are message-table references and are
                        // replaced with their translated text; all other entries are copied as
                        // they are after trimming.
                        if (prop.Trim().Substring(0, 2) == "%%")
                        {
                            T_Properties += ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(prop.Trim()) + " ";
                        }
                        else
                        {
                            T_Properties += prop.Trim() + " ";
                        }
                    }
                }
                // Removes the single trailing space left by the last entry appended in the loop
                // above, so the translated entries end up separated by single spaces.
                T_Properties = T_Properties.Substring(0, T_Properties.Length - 1);

            }

            Guid guidValue = new Guid();
            // "-" and null give a null ObjectTypeValue. Otherwise the first character is dropped
            // and the rest is parsed as a braced GUID (format "B"), so "%{…}" is read as "{…}". A
            // value that parses is mapped to its schema name; one that doesn't is kept as the raw
            // text.
            ObjectTypeValue = ObjectType != null && ObjectType != "-" ? (ObjectType.Length > 0 && Guid.TryParseExact(ObjectType.Substring(1), "B", out guidValue) ? ActiveDirectoryAuditValueTransformer.ParseSchemaIdGuid(guidValue.ToString()) : ObjectType) : null;
            // Stores whatever guidValue holds after the parse attempt above.
            T_ObjectType = guidValue;

            // Same parsing as the object type. A parsed GUID is looked up by objectGUID and
            // replaced with the object's distinguishedName; text that doesn't parse is kept as it
            // is.
            ObjectNameValue = ObjectName != null && ObjectName != "-" ? (ObjectName.Length > 0 && Guid.TryParseExact(ObjectName.Substring(1), "B", out guidValue) ? ActiveDirectoryAuditValueTransformer.GUIDTransformer(guidValue, "objectGUID", "distinguishedName") : ObjectName) : null;
            // guidValue is reused from the object type step, so this line must stay after the
            // object name parse, which overwrites it.
            T_ObjectName = !string.IsNullOrEmpty(ObjectName) && ObjectName != "-" ? guidValue : null; 
        }

        /// <summary>
        /// Equality uses only the five identity fields that also form the mapped key, so two copies
        /// of the same event compare equal even if their other fields differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            DirectoryServiceAccess toEqual = obj as DirectoryServiceAccess;
            if (toEqual == null)
                return false;
            if ((toEqual.TenantId == TenantId) && (toEqual.MachineId == MachineId) && (toEqual.Computer == Computer) && (toEqual.EventID == EventID) && (toEqual.EventRecordID == EventRecordID))
                return true;
            return false;
        }
        /// <summary>
        /// Hashes the same five fields that Equals compares, keeping hash codes consistent with
        /// equality.
        /// </summary>
        public override int GetHashCode()
        {
            List<object> hashKeys = new List<object>();
            hashKeys.Add(TenantId);
            hashKeys.Add(MachineId);
            hashKeys.Add(Computer);
            hashKeys.Add(EventID);
            hashKeys.Add(EventRecordID);
            return string.Join("|", hashKeys).GetHashCode();
        }
    }

    /// <summary>
    /// Joined-subclass map for DirectoryServiceAccess; rows are linked to the base audit table
    /// through the five-column key.
    /// </summary>
    public class DirectoryServiceAccessMap : JoinedSubclassMapping<DirectoryServiceAccess>
    {
        /// <summary>
        /// The table name comes from the class name with the "ad_audit_" prefix, so renaming the
        /// class changes the table.
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(DirectoryServiceAccess).Name);

        public DirectoryServiceAccessMap()
            : base()
        {
            Table(tableName);
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"),
                          c2 => c2.Name("MachineId"),
                          c3 => c3.Name("Computer"),
                          c4 => c4.Name("EventID"),
                          c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                // Deleting the base audit row cascades to remove the matching row in this table.
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            Property(p => p.SubjectUserSid);
            Property(p => p.T_SubjectUserSid);
            // The user name column is given a length above 4000, so it is not limited to the
            // default string column size.
            Property(p => p.SubjectUserName, mapping =>
            {
                mapping.Length(4001);
            });
            Property(p => p.SubjectDomainName);
            Property(p => p.T_SubjectLogonId);

            Property(p => p.ObjectServer);
            Property(p => p.T_ObjectType);
            Property(p => p.ObjectTypeValue);
            Property(p => p.T_ObjectName);
            Property(p => p.ObjectNameValue);

            Property(p => p.OperationType);
            Property(p => p.T_HandleId);
            Property(p => p.AccessList);
            Property(p => p.T_AccessList);
            Property(p => p.T_AccessMask);

            // Both the raw property list and its translation can be long multi-line text, so both
            // columns get the larger length.
            Property(p => p.Properties, mapping => mapping.Length(4001));
            Property(p => p.T_Properties, mapping => mapping.Length(4001));
            Property(p => p.AdditionalInfo);
            Property(p => p.AdditionalInfo2);
        }
    }
}
