/*
 * Holds daily per-tenant counts of active users, in total and for each feature. Equality and
 * hashing use only tenant and date, so at most one distinct record exists per tenant per day when
 * these objects are kept in sets or dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsActiveUser : BaseReportObject
    {
        #region Member Variables
        public virtual long ActiveUsers { get; set; }
        public virtual long ActiveIMUsers { get; set; }
        public virtual long ActiveAudioUsers { get; set; }
        public virtual long ActiveVideoUsers { get; set; }
        public virtual long ActiveApplicationSharingUsers { get; set; }
        public virtual long ActiveFileTransferUsers { get; set; }
        public virtual long ActivePSTNConferencingUsers { get; set; }
        public virtual System.DateTime Date { get; set; }
        /// <summary>
        /// ID and TenantName are not part of Equals or GetHashCode.
        /// </summary>
        public virtual long ID { get; set; }
        public virtual string TenantName { get; set; }
        #endregion

        public override bool Equals(object obj)
        {
            CsActiveUser input = (CsActiveUser)obj;

            // All the user counts are ignored, so two snapshots for the same tenant and day
            // compare equal even when their numbers differ.
            if (input?.TenantId == this.TenantId
                && input.Date == this.Date)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes "tenant|date", which stays consistent with Equals because both use the same
            // two fields.
            return string.Join("|", new List<object>() { this.TenantId, Date }).GetHashCode();
        }
    }
}
