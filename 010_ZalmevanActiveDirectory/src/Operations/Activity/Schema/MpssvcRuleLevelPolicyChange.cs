using System.Collections.Generic;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    /// <summary>
    /// Firewall rule-level policy change event. Its identity is the five-part key also used for the
    /// mapping's table key.
    /// </summary>
    public class MpssvcRuleLevelPolicyChange : ActiveDirectoryAuditRecord
    {
        public virtual string GroupPolicyApplied { get; set; }

        public virtual string Profile { get; set; }                                 //mpssvc audit: profile
        public virtual string OperationMode { get; set; }                           //mpssvc audit: operational mode
        public virtual string RemoteAdminEnabled { get; set; }                      //mpssvc audit: remote admin enabled
        public virtual string MulticastFlowsEnabled { get; set; }                   //mpssvc audit: multicast enabled
        public virtual string LogDroppedPacketsEnabled { get; set; }                //mpssvc audit: dropped packets enabled
        public virtual string LogSuccessfulConnectionsEnabled { get; set; }         //mpssvc audit: successful connections enabled

        public virtual string ProfileUsed { get; set; }                             //mpssvc audit: used profile

        public virtual string RuleId { get; set; }                                  //mpssvc audit: rule ID
        public virtual string RuleName { get; set; }                                //mpssvc audit: rule name

        public virtual string ProfileChanged { get; set; }                          //mpssvc audit: changed profile

        public virtual string SettingType { get; set; }                             //mpssvc audit: setting type
        public virtual string SettingValue { get; set; }                            //mpssvc audit: setting value

        public virtual string ReasonForRejection { get; set; }                      //mpssvc audit: rejection reason
        public virtual string ActiveProfile { get; set; }                           //mpssvc audit: active profile
        public virtual string RuleAttr { get; set; }                                //mpssvc audit: rule attributes
        public virtual string Error { get; set; }                                   //mpssvc audit: error type
        public virtual string Reason { get; set; }                                  //mpssvc audit: reason

        /// <summary>
        /// Adds no conversion of its own; only the base record's Transform runs.
        /// </summary>
        public override void Transform()
        {
            base.Transform();
        }

        /// <summary>
        /// Two records are equal when tenant, machine, computer, event ID and record ID all match,
        /// whatever the payload fields hold.
        /// </summary>
        public override bool Equals(object obj)
        {
            // An object of another type, or a null argument, is never equal to this record.
            MpssvcRuleLevelPolicyChange activity = obj as MpssvcRuleLevelPolicyChange;
            if (activity == null)
            {
                return false;
            }
            if (activity.TenantId == this.TenantId && activity.MachineId == this.MachineId && activity.Computer == this.Computer && activity.EventID == this.EventID && activity.EventRecordID == this.EventRecordID)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Builds the hash from the same five fields Equals compares, so equal records share a
            // hash.
            List<object> key = new List<object>() { TenantId, MachineId, Computer, EventID, EventRecordID };
            // Joining with "|" turns null members into empty text. For example, tenant 1, machine
            // 2, computer "DC1", event 4624 and record 77 give "1|2|DC1|4624|77".
            return string.Join("|", key).GetHashCode();
        }
    }
}
