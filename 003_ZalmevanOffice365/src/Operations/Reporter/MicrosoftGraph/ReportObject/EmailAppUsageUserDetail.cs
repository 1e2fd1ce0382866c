/*
 * Maps one row of the per-user email app usage report to a database table and reduces its per-app
 * lists to counts for storage. The mapping class builds the table name from the UsageReport prefix
 * and the underscored type name. It keys rows on tenant, refresh date, user id and principal name,
 * and maps only the scalar fields and the T_ count columns. Transform must run before saving: it
 * looks up userId in UserIdCache, sets isActive from lastActivityDate, fills each T_ count from
 * its list and then clears the lists.
 */
using Zalmevan.Office365.Operations.Sync;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class EmailAppUsageUserDetailMap : ClassMapping<EmailAppUsageUserDetail>
    {
        /// <summary>
        /// Computed once, when the class is first used: the shared prefix followed by the class
        /// name as converted by CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(EmailAppUsageUserDetail));
        public EmailAppUsageUserDetailMap()
        {
            Table(tableName);
            // userId is part of the key but is only set in Transform, so Transform has to run
            // before the entity is saved.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportRefreshDate);
                map.Property(x => x.userId);
                map.Property(x => x.userPrincipalName);               
            });
            Property(x => x.reportRefreshDate);
            Property(x => x.userPrincipalName);
            Property(x => x.displayName);
            Property(x => x.isActive);
            Property(x => x.isDeleted);
            Property(x => x.deletedDate);
            Property(x => x.lastActivityDate);
            // Each app column stores a count taken from the matching list, not the list's entries.
            Property(x => x.T_mailForMac);
            Property(x => x.T_outlookForMac);
            Property(x => x.T_outlookForWindows);
            Property(x => x.T_outlookForMobile);
            Property(x => x.T_otherForMobile);
            Property(x => x.T_outlookForWeb);
            Property(x => x.T_pop3App);
            Property(x => x.T_imap4App);
            Property(x => x.T_smtpApp);
        }
    }

    public class EmailAppUsageUserDetail : UsageReport
	{
        public virtual string userPrincipalName { get; set; }
        public virtual string displayName { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual bool isActive { get; set; }
        public virtual DateTime? deletedDate { get; set; }
        public virtual DateTime? lastActivityDate { get; set; }
        /// <summary>
        /// Per-app lists as parsed from the report; none of them is mapped, and Transform reduces
        /// each to a count and then sets it to null.
        /// </summary>
        public virtual List<string> mailForMac { get; set; }
        public virtual List<string> outlookForMac { get; set; }
        public virtual List<string> outlookForWindows { get; set; }
        public virtual List<string> outlookForMobile { get; set; }
        public virtual List<string> otherForMobile { get; set; }
        public virtual List<string> outlookForWeb { get; set; }
        public virtual List<string> pop3App { get; set; }
        public virtual List<string> imap4App { get; set; }
        public virtual List<string> smtpApp { get; set; }
        /// <summary>
        /// Counts filled by Transform from the lists above. A null list gives 0, and an
        /// outlookForWeb list with two entries gives T_outlookForWeb 2.
        /// </summary>
        public virtual int T_mailForMac { get; set; }
        public virtual int T_outlookForMac { get; set; }
        public virtual int T_outlookForWindows { get; set; }
        public virtual int T_outlookForMobile { get; set; }
        public virtual int T_otherForMobile { get; set; }
        public virtual int T_outlookForWeb { get; set; }
        public virtual int T_pop3App { get; set; }
        public virtual int T_imap4App { get; set; }
        public virtual int T_smtpApp { get; set; }
        public virtual string reportPeriod { get; set; }
        public virtual Guid userId { get; set; }

		/// <summary>
		/// Equality compares tenant, refresh date and principal name only, so records that differ
		/// only in userId are equal; any exception inside returns false.
		/// </summary>
		public override bool Equals(object obj)
		{
            try
            {
                if (!(obj is EmailAppUsageUserDetail)) return false;
                EmailAppUsageUserDetail o = (EmailAppUsageUserDetail)obj;
                if (o?.tenantId == tenantId && o.reportRefreshDate == reportRefreshDate && o.userPrincipalName == userPrincipalName) return true;
            }
            catch (Exception) { }
            return false;
        }

        public override int GetHashCode()
		{
            // Hashes the same three values that Equals compares, joined with '|', so objects that
            // are equal get the same hash.
            return $"{tenantId}|{reportRefreshDate}|{userPrincipalName}".GetHashCode();
        }

        public override void Transform()
        {
            userId = UserIdCache.Get(tenantId, userPrincipalName);
            // Here, active means a last activity date is present, unlike the email activity
            // report, which uses its counts. A null date gives false whatever the app lists hold.
            isActive = lastActivityDate != null;

            // Each count is null-checked, so a list missing from the report is stored as 0 instead
            // of throwing.
            T_mailForMac = (mailForMac != null ? mailForMac.Count : 0);
			T_outlookForMac = (outlookForMac != null ? outlookForMac.Count : 0);
			T_outlookForWindows = (outlookForWindows != null ? outlookForWindows.Count : 0);
			T_outlookForMobile = (outlookForMobile != null ? outlookForMobile.Count : 0);
			T_otherForMobile = (otherForMobile != null ? otherForMobile.Count : 0);
			T_outlookForWeb = (outlookForWeb != null ? outlookForWeb.Count : 0);
			T_pop3App = (pop3App != null ? pop3App.Count : 0);
			T_imap4App = (imap4App != null ? imap4App.Count : 0);
			T_smtpApp = (smtpApp != null ? smtpApp.Count : 0);

            // The lists are cleared only after every count has been taken; clearing any of them
            // earlier would store 0 for that app.
            mailForMac = null;
            outlookForMac = null;
            outlookForWindows =null; 
            outlookForMobile = null;
            otherForMobile = null;
            outlookForWeb = null;
            pop3App = null;
            imap4App = null;
            smtpApp = null;
        }
    }
}
