/*
 * Holds one user's Skype for Business activity row from a usage report, extending UsageReport with
 * session and conference counts, minutes, last-activity dates and assigned products. Equality and
 * hashing use tenantId, reportRefreshDate and userPrincipalName together, so two rows for the same
 * user and refresh date count as one. Transform derives userId, T_assignedProducts and
 * hasImActivity from the report fields, so it has to run after those fields are filled.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SkypeForBusinessActivityUserDetail : UsageReport
    {
        public virtual int? totalPeerToPeerSessionCount { get; set; }
        public virtual int? totalOrganizedConferenceCount { get; set; }
        public virtual int? totalParticipatedConferenceCount { get; set; }
        public virtual DateTime? peerToPeerLastActivityDate { get; set; }
        public virtual DateTime? organizedConferenceLastActivityDate { get; set; }
        public virtual DateTime? participatedConferenceLastActivityDate { get; set; }
        public virtual int? peerToPeerIMCount { get; set; }
        public virtual int? peerToPeerAudioCount { get; set; }
        public virtual int? peerToPeerAudioMinutes { get; set; }
        public virtual int? peerToPeerVideoCount { get; set; }
        public virtual int? peerToPeerVideoMinutes { get; set; }
        public virtual int? peerToPeerAppSharingCount { get; set; }
        public virtual int? peerToPeerFileTransferCount { get; set; }
        public virtual int? organizedConferenceIMCount { get; set; }
        public virtual int? organizedConferenceAudioVideoCount { get; set; }
        public virtual int? organizedConferenceAudioVideoMinutes { get; set; }
        public virtual int? organizedConferenceAppSharingCount { get; set; }
        public virtual int? organizedConferenceWebCount { get; set; }
        public virtual int? organizedConferenceDialInOut3rdPartyCount { get; set; }
        public virtual int? organizedConferenceCloudDialInOutMicrosoftCount { get; set; }
        public virtual int? organizedConferenceCloudDialInMicrosoftMinutes { get; set; }
        public virtual int? organizedConferenceCloudDialOutMicrosoftMinutes { get; set; }
        public virtual int? participatedConferenceIMCount { get; set; }
        public virtual int? participatedConferenceAudioVideoCount { get; set; }
        public virtual int? participatedConferenceAudioVideoMinutes { get; set; }
        public virtual int? participatedConferenceAppSharingCount { get; set; }
        public virtual int? participatedConferenceWebCount { get; set; }
        public virtual int? participatedConferenceDialInOut3rdPartyCount { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual DateTime? deletedDate { get; set; }
        public virtual DateTime? lastActivityDate { get; set; }
        /// <summary>
        /// Raw product list; Transform stores its JSON text in T_assignedProducts.
        /// </summary>
        public virtual List<string> assignedProducts { get; set; }
        public virtual string reportPeriod { get; set; }
        public virtual string T_assignedProducts { get; set; }

        /// <summary>
        /// Both are filled by Transform rather than taken from the report values.
        /// </summary>
        public virtual Guid userId { get; set; }
        public virtual bool hasImActivity { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                // An argument of another type throws here and is caught below, giving false; a
                // null argument also ends in false, either at the first comparison or through the
                // caught exception.
                var toCompare = (SkypeForBusinessActivityUserDetail)obj;
                if (toCompare?.tenantId == tenantId && toCompare.reportRefreshDate == reportRefreshDate
                            && toCompare.userPrincipalName == userPrincipalName)
                    return true;
            }
            catch (Exception)
            {
                Log.Dev("Exception while Equal comparison");
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the same three fields as Equals with a bar, so tenant T, date D and name u
            // give the string "T|D|u", and equal objects hash alike.
            return string.Join("|", new List<object> { tenantId, reportRefreshDate, userPrincipalName }).GetHashCode();
        }

        public override void Transform()
        {
            // Looks up the user's id in UserIdCache by tenant and principal name.
            userId = UserIdCache.Get(tenantId, userPrincipalName);
            // A null product list leaves T_assignedProducts null.
            T_assignedProducts = assignedProducts?.ToJsonString();
            // FindLastIndex returns -1 when no element matches, so the flag is true when any of
            // the three IM counts is above zero, and nulls count as zero. For example {null, 0, 3}
            // gives index 2 and true, while {null, 0, 0} gives -1 and false.
            hasImActivity = Array.FindLastIndex(new int?[] { organizedConferenceIMCount, peerToPeerIMCount, participatedConferenceIMCount },
                item => (item ?? 0) > 0) >= 0;
        }
    }
}
