/*
 * Maps the CallSession entity to its database table with NHibernate's by-code mapping and builds
 * one index on that table. The table name is the "o365_call_record_" prefix plus the class name
 * run through StringUtil.CamelCaseToUnderscroreCase, and the duration view's SQL reuses that
 * public name. Six properties together form the composite key, both URL columns get an explicit
 * length, and every other property maps with defaults. createIndex is separate from the mapping
 * and runs its index task through a BatchExecutionTracker.
 */
using System.Collections.Generic;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    public class CallSessionMap : ClassMapping<CallSession>
    {
        /// <summary>
        /// The duration view's SQL embeds this name directly. Changing the prefix or the conversion
        /// renames the table the view joins on.
        /// </summary>
        public static string tableName = "o365_call_record_" + StringUtil.CamelCaseToUnderscroreCase(typeof(CallSession).Name);

        public CallSessionMap()
        {
            Table(tableName);

            // Only the combination of tenant, call, session, type, user and user type identifies a
            // row. Two sessions that differ in any other column but match on these six resolve to
            // the same entity.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.callId);
                map.Property(x => x.SessionId);
                map.Property(x => x.type);
                map.Property(x => x.userId);
                map.Property(x => x.userType);
            });

            Property(x => x.userGuid);
            Property(x => x.version);
            Property(x => x.CallStartTime);
            Property(x => x.CallEndTime);
            Property(x => x.startDateTime);
            Property(x => x.endDateTime);
            // The duration view joins only sessions whose flag equals 1. Sessions with any other
            // value never reach its sums.
            Property(x => x.forUniqueParticipant);


            Property(x => x.userAgentHeadervalue);
            Property(x => x.userAgentApplicationVersion);
            Property(x => x.userAgentPlatform);
            Property(x => x.userAgentPlatformInt);
            Property(x => x.userAgentProductfamily);

            Property(x => x.serviceAgentRole);

            Property(x => x.isFeedbackAvailable);
            Property(x => x.userFeedbackRating);
            Property(x => x.userFeedbackText);
            Property(x => x.userFeedbacktoken);


            Property(x => x.userTenantId);
            Property(x => x.isExternalUser);
            Property(x => x.userIdentityType);
            Property(x => x.userDisplayName);
            Property(x => x.userPrincipalName);
            Property(x => x.userTenantIdString);
            Property(x => x.userTenantDomainName);


            Property(x => x.isCaller);
            Property(x => x.isOrganizer);

            Property(x => x.modalities);

            Property(x => x.isVoiceMail);
            Property(x => x.isMissedCall);
            Property(x => x.totalParticipants);
            Property(x => x.userCallDurationInSecs);
            Property(x => x.userAudioTimeInSecs);
            Property(x => x.userVideoTimeInSecs);
            Property(x => x.userVideoBasedScreenSharingTimeInSecs);
            Property(x => x.userScreenSharingTimeInSecs);
            Property(x => x.userDataTimeInSecs);
            Property(x => x.userTimePercentageToTotalCallTimeInSecs);
            Property(x => x.clientPlatformUsage);
            Property(x => x.productFamilyUsage);

            Property(x => x.sessionCallDurationInSecs);
            Property(x => x.sessionTimePercentageToTotalCallTimeInSecs);

            Property(x => x.isExternalUserParticipatedinacall);
            Property(x => x.isExternalUserIsaCaller);

            Property(x => x.failureInfoStage);
            Property(x => x.failureInfoReason);
            Property(x => x.isFailedSession);

            // An explicit length of 4001 replaces NHibernate's default string length of 255, so
            // long meeting join URLs are not cut to the default column size.
            Property(x => x.joinWebUrl, mapping =>
            {
                mapping.Length(4001);

            });
            Property(x => x.meetingId);

            Property(x => x.audioQuality);
            Property(x => x.videoQuality);
            Property(x => x.videoBasedScreenSharingQuality);

            Property(x => x.captureDeviceName_audio);
            Property(x => x.captureDeviceDriver_audio);
            Property(x => x.renderDeviceName_audio);
            Property(x => x.renderDeviceDriver_audio);

            Property(x => x.captureDeviceName_video);
            Property(x => x.captureDeviceDriver_video);
            Property(x => x.renderDeviceName_video);
            Property(x => x.renderDeviceDriver_video);

            Property(x => x.audioMuteEventRatio);
            Property(x => x.audioRenderZeroVolumeEventRatio);

            Property(x => x.wifiSignalStrength);
            Property(x => x.wifiBatteryCharge);
            Property(x => x.wifiChannel);
            Property(x => x.ipAddress);
            Property(x => x.subnet);
            Property(x => x.reflexiveIPAddress);
            Property(x => x.macAddress);
            Property(x => x.basicServiceSetIdentifier);
            Property(x => x.wifiBand);
            Property(x => x.wifiRadioType);

            Property(x => x.networkConnectionTypesCombinedEnum);

            Property(x => x.isServiceAgentSession);
            Property(x => x.isClientAgentSession);

            Property(x => x.isSeparatedFromOneToOneSession);

            Property(x => x.segmentCount);

            Property(x => x.userFirstJoinTime);
            Property(x => x.userLastEndTime);

            Property(x => x.userBehindTheCallDurationInSecs);
            Property(x => x.userLeftEarlyDurationInSecs);
            Property(x => x.userTotalRejoinCount);

            Property(x => x.channelId);

            // Same length as joinWebUrl, because this value is derived from the same URLs.
            Property(x => x.joinWebUrlWithoutQuery, mapping =>
            {
                mapping.Length(4001);

            });
            Property(x => x.chatId);

            Property(x => x.userEndPointName);
            Property(x => x.userEndPointCpuProcessorSpeedInMhz);
            Property(x => x.userEndPointCpuName);
            Property(x => x.userEndPointCpuCoresCount);

            Property(x => x.isLateJoinedUser);
            Property(x => x.isQuickLeftUser);
            Property(x => x.isMostRejoinFound);
            Property(x => x.UserTotalParticipationDurationIsLessThan20Percent);
        }


        /// <summary>
        /// Returns true either when there is nothing to do or when every executed index task
        /// reports success.
        /// </summary>
        public static bool createIndex()
        {
            bool success = true;

            BatchExecutionTracker tracker = new BatchExecutionTracker("DBIndex_CallSession", false);
            // If the tracker reports no pending task, the method returns true at once. No DDL is
            // issued and Done is not called.
            if (!tracker.HasAnyPendingTask()) return true;

            // The key name passed to Execute identifies the task to the tracker, and the last
            // CreateIndex argument is the index name; the two are separate strings. Column names
            // pass through the same camel-case conversion, so they must match the columns the
            // mapping produces. Both keys sort descending.
            success &= tracker.Execute(tableName + "_callstartime_userfirstjointime",
                () => {
                    return DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase("CallStartTime") + " Desc",StringUtil.CamelCaseToUnderscroreCase("userFirstJoinTime") + " Desc"  }, tableName + "_callstarttime_userfirstjointime",false);
                });
            

            // Done runs even when the index task returned false. The failure only reaches the
            // caller through the returned value.
            tracker.Done();
            return success;
        }
    }
}
