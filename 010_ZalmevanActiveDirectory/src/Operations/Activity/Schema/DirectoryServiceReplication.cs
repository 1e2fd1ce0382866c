using NHibernate.Mapping.ByCode;
using System.Collections.Generic;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    /// <summary>
    /// Record for directory replication events. It keeps only raw event fields, so Transform adds
    /// nothing beyond the base step.
    /// </summary>
    public class DirectoryServiceReplication : ActiveDirectoryAuditRecord
    {
        #region Properties

        /// <summary>
        /// Property - Destination DC’s name
        /// </summary>
        public virtual string DestinationDRA {
            get; set;
        }

        /// <summary>
        /// Property - Source DC’s name
        /// </summary>
        public virtual string SourceDRA {
            get; set;
        }

        /// <summary>
        /// Property - IP address of source DC
        /// </summary>
        public virtual string SourceAddr {
            get; set;
        }

        /// <summary>
        /// Property - Partition info
        /// </summary>
        public virtual string NamingContext {
            get; set;
        }

        /// <summary>
        /// Property - Replication options
        /// </summary>
        public virtual int? Options {
            get; set;
        }

        /// <summary>
        /// Property - Status codes which are used to initiate replication between DCs
        /// </summary>
        public virtual int? StatusCode {
            get; set;
        }

        /// <summary>
        /// Property - Session Id
        /// </summary>
        public virtual int? SessionID {
            get; set;
        }

        /// <summary>
        /// Property - USN of the starting log for replication
        /// </summary>
        public virtual string StartUSN {
            get; set;
        }

        /// <summary>
        /// Property - USN of the ending log for replication
        /// </summary>
        public virtual string EndUSN {
            get; set;
        }

        //Property for Event 4929

        /// <summary>
        /// Property - Object changed during DC replication
        /// </summary>
        public virtual string Object {
            get; set;
        }

        //Property for Event 1649 and 1650

        /// <summary>
        /// Property - Modification type based on event ID
        /// Value     Event ID
        /// Add       4928
        /// Delete	  4930
        /// Modify	  4929
        /// Move	  4931
        /// </summary>
        public virtual string Attribute {
            get; set;
        }

        /// <summary>
        /// Property - Type of change
        /// Event ID 4931
        /// 0 - Start of Move Detection
        /// 1 - Move Detected
        /// 2 - Move confinmed
        /// 3 - Move failed
        /// </summary>
        public virtual int? TypeOfChange {
            get;set;
        }

        /// <summary>
        /// Property - Updated values of attributes affected by the change
        /// </summary>
        public virtual string NewValue {
            get; set;
        }

        /// <summary>
        /// Property - USN of the modified attribute
        /// </summary>
        public virtual string USN {
            get; set;
        }

        /// <summary>
        /// Property - Condition within replication component on DC which caused the events to trigger
        /// 1644 Events:
        /// Replication = 0,
        /// Internally = 1,
        /// Report = 3,
        /// ModifyDS = 4,
        /// DSStartup = 5,
        /// Inbound = 6,
        /// Outbound = 7,
        /// Query = 10,
        /// Retrieval = 12
        ///
        /// 1645 - Events:
        /// CheckPartners	= 0,
        /// MarkSourceBad	= 1,
        /// Sync	= 2,	
        /// Update	= 3,
        /// Outbound notification = 4,
        /// Outbound path	= 5
        ///
        /// </summary>
        public virtual int? ReplicationEvent {
            get; set;
        }

        /// <summary>
        /// Property - Indicates the outcome of the audit process
        /// Value   Description
        /// 0	Success
        /// 5	Access denied
        /// 13567	Object Not Found
        /// </summary>
        public virtual int? AuditStatusCode {
            get; set;
        }

        /// <summary>
        /// Property - Status code of the DC
        /// 0	The operation completed successfully.
        /// 5	Access denied.
        /// 8430	The naming context is not present on the source DC.
        /// 8524	The DSA operation is unable tp prove that the object's class was appropriate to the class of the parent.
        /// 8535	The referenced domain does not exist.
        /// 8606	Insufficient attributes were given to create an object.
        /// 8649	This operation is not supported with an RODC.
        /// 8650	The attempted write on a read-only DC failed.
        /// </summary>
        public virtual int? ReplicationStatusCode {
            get; set;
        }

        #endregion

        /// <summary>
        /// Format the captured data with the fields
        /// </summary>
        public override void Transform()
        {
            // No fields here need deriving; the base step is still called so the shared fields are
            // transformed the same way as in the other record types.
            base.Transform();
        }

        /// <summary>
        /// Equality depends only on the same five identity fields used by the other audit records:
        /// TenantId, MachineId, Computer, EventID and EventRecordID.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not DirectoryServiceReplication toEqual)
                return false;
            if ((toEqual.TenantId == TenantId) && (toEqual.MachineId == MachineId) && (toEqual.Computer == Computer) && (toEqual.EventID == EventID) && (toEqual.EventRecordID == EventRecordID))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The hash is built from the same five fields as Equals, joined with "|", so equal records
        /// always produce equal hash codes.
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
}
