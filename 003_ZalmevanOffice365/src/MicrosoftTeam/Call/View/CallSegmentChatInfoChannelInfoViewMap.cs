/*
 * Maps a read-only reporting entity onto a database view that joins call segment rows with team
 * channel, chat and user details, and also builds that view. The constructor tells NHibernate
 * which columns back each property and which eight columns together identify a row. Schema
 * generation is switched off for this entity. CreateView assembles the view's SQL from the table
 * names of other mappings plus a partition id, and first removes any table or view already holding
 * the name. The constructor and CreateView share the static viewName, so the view must exist under
 * that name before sessions query the entity.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject;
using NHibernate;
using NHibernate.Mapping.ByCode;
using System;
using System.Linq;
using NHibernate.Mapping.ByCode.Conformist;

using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
namespace Zalmevan.Office365.MicrosoftTeam.Call.View
{
    /// <summary>
    /// The mapped type has no table of its own. Every column it loads comes from the SELECT list
    /// built in CreateView, so a property added here needs a matching column in that list or in the
    /// call segment table.
    /// </summary>
    public class CallSegmentChatInfoChannelInfoViewMap : ClassMapping<CallSegmentChatInfoChannelInfoView>
    {

        /// <summary>
        /// Set once at type initialization: "o365_call_record_" followed by the result of
        /// CamelCaseToUnderscroreCase on the entity type's name. The Table call and every check,
        /// drop and create in CreateView read this field, so they all target the same name.
        /// </summary>
        public static string viewName = "o365_call_record_" + typeof(CallSegmentChatInfoChannelInfoView).Name.CamelCaseToUnderscroreCase();
        public CallSegmentChatInfoChannelInfoViewMap()
        {
            // Stops NHibernate's schema export and update from creating or altering anything under
            // this name, because the object is a view produced by CreateView rather than a table.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            // Points the entity at the view, so every query for it reads from the view.
            Table(viewName);
            // Identity is the combination of all eight columns. Two view rows that agree on all
            // eight are treated as the same entity within a session.
            ComposedId(map =>
            {

                map.Property(x => x.tenantId);
                map.Property(x => x.callId);
                map.Property(x => x.sessionId);
                map.Property(x => x.segmentId);
                map.Property(x => x.callType);
                map.Property(x => x.mediaLabel);
                map.Property(x => x.startDateTime);
                map.Property(x => x.endDateTime);
            });
            // The remaining properties are plain, non-key columns. Most arrive through the view's
            // selection of every call segment column; the ones the view adds under aliases are
            // listed further down.
            Property(x => x.version);
            Property(x => x.callerAgentHeadervalue);
            Property(x => x.callerAgentApplicationVersion);
            Property(x => x.callerAgentPlatform);
            Property(x => x.callerAgentPlatformInt);
            Property(x => x.callerAgentProductfamily);
            Property(x => x.callerServiceAgentRole);
            Property(x => x.calleeAgentHeadervalue);
            Property(x => x.calleeAgentApplicationVersion);
            Property(x => x.calleeAgentPlatform);
            Property(x => x.calleeAgentPlatformInt);
            Property(x => x.calleeAgentProductfamily);
            Property(x => x.calleeServiceAgentRole);
            Property(x => x.isFeedBackAvailable_clr);
            Property(x => x.callerFeedbackRating);
            Property(x => x.callerFeedbackText);
            Property(x => x.callerFeedbacktoken);
            Property(x => x.isFeedBackAvailable_cle);
            Property(x => x.calleeFeedbackRating);
            Property(x => x.calleeFeedbackText);
            Property(x => x.calleeFeedbacktoken);
            Property(x => x.callerTenantId);
            // The view computes caller_domain_name from the tenant domain name or the joined
            // user's domain part; the CASE expressions in CreateView show how.
            Property(x => x.callerDomainName);
            Property(x => x.iscallerisExternal);
            Property(x => x.callerUserIdentityType);
            Property(x => x.callerId);
            Property(x => x.callerUserGuid);
            Property(x => x.callerDisplayName);
            Property(x => x.callerUserType);
            Property(x => x.callerTenantIdString);
            Property(x => x.calleeTenantId);
            Property(x => x.calleeDomainName);
            Property(x => x.iscalleeisExternal);
            Property(x => x.calleeUserIdentityType);
            Property(x => x.calleeId);
            Property(x => x.calleeDisplayName);
            Property(x => x.calleeUserType);
            Property(x => x.calleeTenantIdString);
            Property(x => x.failureInfoStage);
            Property(x => x.failureInfoReason);
            Property(x => x.isFailedSession);

           
            // Network and device fields come in a _clr group and a _cle group that carry the same
            // field names, each with its own suffix.
            Property(x => x.ipAddress_clr);
            Property(x => x.subnet_clr);
            Property(x => x.connectionType_clr);
            Property(x => x.reflexiveIPAddress_clr);
            Property(x => x.relayIPAddress_clr);
            Property(x => x.macAddress_clr);
            Property(x => x.wifiVendorDriver_clr);
            Property(x => x.wifiVendorDriverVersion_clr);
            Property(x => x.wifiMicrosoftDriver_clr);
            Property(x => x.wifiMicrosoftDriverVersion_clr);
            Property(x => x.basicServiceSetIdentifier_clr);
            Property(x => x.wifiBand_clr);
            Property(x => x.wifiRadioType_clr);
            Property(x => x.networkTransportProtocol_clr);
            Property(x => x.dnsSuffix_clr);
            Property(x => x.linkSpeed_clr);
            Property(x => x.port_clr);
            Property(x => x.relayPort_clr);
            Property(x => x.wifiSignalStrength_clr);
            Property(x => x.wifiBatteryCharge_clr);
            Property(x => x.wifiChannel_clr);
            Property(x => x.sentQualityEventRatio_clr);
            Property(x => x.receivedQualityEventRatio_clr);
            Property(x => x.delayEventRatio_clr);
            Property(x => x.bandwidthLowEventRatio_clr);
            Property(x => x.traceRouteAsString_clr);
            Property(x => x.ipAddress_cle);
            Property(x => x.subnet_cle);
            Property(x => x.connectionType_cle);
            Property(x => x.reflexiveIPAddress_cle);
            Property(x => x.relayIPAddress_cle);
            Property(x => x.macAddress_cle);
            Property(x => x.wifiVendorDriver_cle);
            Property(x => x.wifiVendorDriverVersion_cle);
            Property(x => x.wifiMicrosoftDriver_cle);
            Property(x => x.wifiMicrosoftDriverVersion_cle);
            Property(x => x.basicServiceSetIdentifier_cle);
            Property(x => x.wifiBand_cle);
            Property(x => x.wifiRadioType_cle);
            Property(x => x.networkTransportProtocol_cle);
            Property(x => x.dnsSuffix_cle);
            Property(x => x.linkSpeed_cle);
            Property(x => x.port_cle);
            Property(x => x.relayPort_cle);
            Property(x => x.wifiSignalStrength_cle);
            Property(x => x.wifiBatteryCharge_cle);
            Property(x => x.wifiChannel_cle);
            Property(x => x.sentQualityEventRatio_cle);
            Property(x => x.receivedQualityEventRatio_cle);
            Property(x => x.delayEventRatio_cle);
            Property(x => x.bandwidthLowEventRatio_cle);
            Property(x => x.traceRouteAsString_cle);
            Property(x => x.captureDeviceName_cle);
            Property(x => x.captureDeviceDriver_cle);
            Property(x => x.renderDeviceName_cle);
            Property(x => x.renderDeviceDriver_cle);
            Property(x => x.sentSignalLevel_cle);
            Property(x => x.receivedSignalLevel_cle);
            Property(x => x.sentNoiseLevel_cle);
            Property(x => x.receivedNoiseLevel_cle);
            Property(x => x.howlingEventCount_cle);
            Property(x => x.initialSignalLevelRootMeanSquare_cle);
            Property(x => x.cpuInsufficentEventRatio_cle);
            Property(x => x.renderNotFunctioningEventRatio_cle);
            Property(x => x.captureNotFunctioningEventRatio_cle);
            Property(x => x.deviceGlitchEventRatio_cle);
            Property(x => x.lowSpeechToNoiseEventRatio_cle);
            Property(x => x.lowSpeechLevelEventRatio_cle);
            Property(x => x.deviceClippingEventRatio_cle);
            Property(x => x.renderZeroVolumeEventRatio_cle);
            Property(x => x.renderMuteEventRatio_cle);
            Property(x => x.micGlitchRate_cle);
            Property(x => x.speakerGlitchRate_cle);
            Property(x => x.captureDeviceName_clr);
            Property(x => x.captureDeviceDriver_clr);
            Property(x => x.renderDeviceName_clr);
            Property(x => x.renderDeviceDriver_clr);
            Property(x => x.sentSignalLevel_clr);
            Property(x => x.receivedSignalLevel_clr);
            Property(x => x.sentNoiseLevel_clr);
            Property(x => x.receivedNoiseLevel_clr);
            Property(x => x.howlingEventCount_clr);
            Property(x => x.initialSignalLevelRootMeanSquare_clr);
            Property(x => x.cpuInsufficentEventRatio_clr);
            Property(x => x.renderNotFunctioningEventRatio_clr);
            Property(x => x.captureNotFunctioningEventRatio_clr);
            Property(x => x.deviceGlitchEventRatio_clr);
            Property(x => x.lowSpeechToNoiseEventRatio_clr);
            Property(x => x.lowSpeechLevelEventRatio_clr);
            Property(x => x.deviceClippingEventRatio_clr);
            Property(x => x.renderZeroVolumeEventRatio_clr);
            Property(x => x.renderMuteEventRatio_clr);
            Property(x => x.micGlitchRate_clr);
            Property(x => x.speakerGlitchRate_clr);
            // Stream statistics come in two mirrored sets with identical field lists, suffixed
            // _clr_cle and _cle_clr.
            Property(x => x.streamEndDateTime_clr_cle);
            Property(x => x.streamStartDateTime_clr_cle);
            Property(x => x.streamId_clr_cle);
            Property(x => x.packetUtilization_clr_cle);
            Property(x => x.averageBandwidthEstimate_clr_cle);
            Property(x => x.averageJitter_clr_cle);
            Property(x => x.maxJitter_clr_cle);
            Property(x => x.averageRoundTripTime_clr_cle);
            Property(x => x.maxRoundTripTime_clr_cle);
            Property(x => x.averageAudioNetworkJitter_clr_cle);
            Property(x => x.maxAudioNetworkJitter_clr_cle);
            Property(x => x.averageAudioDegradation_clr_cle);
            Property(x => x.averagePacketLossRate_clr_cle);
            Property(x => x.maxPacketLossRate_clr_cle);
            Property(x => x.averageRatioOfConcealedSamples_clr_cle);
            Property(x => x.maxRatioOfConcealedSamples_clr_cle);
            Property(x => x.averageReceivedFrameRate_clr_cle);
            Property(x => x.averageVideoFrameLossPercentage_clr_cle);
            Property(x => x.lowFrameRateRatio_clr_cle);
            Property(x => x.averageVideoPacketLossRate_clr_cle);
            Property(x => x.averageVideoFrameRate_clr_cle);
            Property(x => x.lowVideoProcessingCapabilityRatio_clr_cle);
            Property(x => x.postForwardErrorCorrectionPacketLossRate_clr_cle);
            Property(x => x.wasMediaBypassed_clr_cle);
            Property(x => x.audioCodec_clr_cle);
            Property(x => x.videoCodec_clr_cle);
            Property(x => x.streamEndDateTime_cle_clr);
            Property(x => x.streamStartDateTime_cle_clr);
            Property(x => x.streamId_cle_clr);
            Property(x => x.packetUtilization_cle_clr);
            Property(x => x.averageBandwidthEstimate_cle_clr);
            Property(x => x.averageJitter_cle_clr);
            Property(x => x.maxJitter_cle_clr);
            Property(x => x.averageRoundTripTime_cle_clr);
            Property(x => x.maxRoundTripTime_cle_clr);
            Property(x => x.averageAudioNetworkJitter_cle_clr);
            Property(x => x.maxAudioNetworkJitter_cle_clr);
            Property(x => x.averageAudioDegradation_cle_clr);
            Property(x => x.averagePacketLossRate_cle_clr);
            Property(x => x.maxPacketLossRate_cle_clr);
            Property(x => x.averageRatioOfConcealedSamples_cle_clr);
            Property(x => x.maxRatioOfConcealedSamples_cle_clr);
            Property(x => x.averageReceivedFrameRate_cle_clr);
            Property(x => x.averageVideoFrameLossPercentage_cle_clr);
            Property(x => x.lowFrameRateRatio_cle_clr);
            Property(x => x.averageVideoPacketLossRate_cle_clr);
            Property(x => x.averageVideoFrameRate_cle_clr);
            Property(x => x.lowVideoProcessingCapabilityRatio_cle_clr);
            Property(x => x.postForwardErrorCorrectionPacketLossRate_cle_clr);
            Property(x => x.wasMediaBypassed_cle_clr);
            Property(x => x.audioCodec_cle_clr);
            Property(x => x.videoCodec_cle_clr);
            // Quality values use the same two suffixes.
            Property(x => x.audioQuality_clr_cle);
            Property(x => x.videoQuality_clr_cle);
            Property(x => x.videoBasedScreenSharingQuality_clr_cle);
            Property(x => x.audioQuality_cle_clr);
            Property(x => x.videoQuality_cle_clr);
            Property(x => x.videoBasedScreenSharingQuality_cle_clr);

            Property(x => x.isCallerIsClientAgent);
            Property(x => x.isCallerIsServiceAgent);
            Property(x => x.isCalleeIsClientAgent);
            Property(x => x.isCalleeIsServiceAgent);



            Property(x => x.meetingId);
            Property(x => x.channelId);
            // teamName, channelName and teamsId come from the left-joined channel table, and
            // chatTopic and chatCustomTopic come from the chat table. Each is null when the
            // segment has no matching row in that table.
            Property(x => x.teamName);
            Property(x => x.channelName);
            Property(x => x.teamsId);
            Property(x => x.chatTopic);
            Property(x => x.chatCustomTopic);
            Property(x => x.joinWebUrl);
            Property(x => x.joinWebUrlWithoutQuery);
            Property(x => x.chatId);
            // Caller and callee user fields come from two separate joins of the user table. They
            // are null when caller_id or callee_id matches no user object id in the same tenant.
            Property(x => x.caller_userPrincipalName);
           
            Property(x => x.caller_isGuestUser);
            Property(x => x.caller_photo48);
            Property(x => x.caller_photo96);
            Property(x => x.callee_userPrincipalName);
           
            Property(x => x.callee_isGuestUser);
            Property(x => x.callee_photo48);
            Property(x => x.callee_photo96);





        }
        /// <summary>
        /// Builds the view and returns true on success, or false after logging any exception. When
        /// dropViewIfExists is false, an existing view is not dropped first; CREATE OR REPLACE
        /// overwrites it in place.
        /// </summary>
        public static bool CreateView(bool dropViewIfExists = true)
        {
            try
            {
                // A table under the view's name is dropped whatever the flag says, since a table
                // and a view cannot share one name.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                // Dropping first lets the new definition change its column list, which a plain
                // replace of an existing view may reject. Because the view selects {1}.*, its
                // column list follows the call segment table and changes whenever that table gains
                // or loses columns.
                if (dropViewIfExists && DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);
                Log.Info("Creating View '" + viewName + "'...");

               
             
                // Placeholders: {0} is the view, {1} the call segment table, {3} the channel
                // table, {4} the chat table, {5} the user table (joined twice, as caller and
                // callee) and {6} the partition id. All joins are left joins, so every call
                // segment row appears even without matches, and a join matching more than one row
                // repeats that segment row. Channel ids are compared lower-cased on both sides,
                // and user object ids are cast to text to compare with caller_id and callee_id.
                // When caller_tenant_domain_name is set it becomes caller_domain_name; otherwise
                // the joined user's domain part is used, which is null if no user matched.
                string view_sql = "CREATE OR REPLACE VIEW {0} \r\n                      AS SELECT\r\n                      {1}.* ,{3}.group_name as team_name,{3}.display_name as channel_name,{3}.teams_id as teams_id,{4}.topic as chat_topic,{4}.custom_topic_alias as chat_custom_topic,\r\n                      caller.user_principal_name as caller_user_principal_name,\r\n                      caller.is_guest_user as caller_is_guest_user,\r\n                      caller.photo48 as caller_photo48,\r\n                      caller.photo96 as caller_photo96,\r\n                      callee.user_principal_name as callee_user_principal_name,\r\n                      callee.is_guest_user as callee_is_guest_user,\r\n                      callee.photo48 as callee_photo48,\r\n                      callee.photo96 as callee_photo96,\r\n                      case when {1}.caller_tenant_domain_name is not null then {1}.caller_tenant_domain_name  else caller.user_domain_part end as caller_domain_name,\r\n                      case when {1}.callee_tenant_domain_name is not null then {1}.callee_tenant_domain_name  else callee.user_domain_part end as callee_domain_name\r\n                      from {1} \r\n                      left join {3} on {3}.tenant_id = {1}.tenant_id AND lower({3}.id) = lower({1}.channel_id) AND {3}.partition_id = {6}\r\n                      left join {4} on {4}.tenant_id = {1}.tenant_id AND {4}.id = {1}.chat_id\r\n                      left join {5} as caller on caller.tenant_id = {1}.tenant_id AND CAST(caller.object_id as VARCHAR) = {1}.caller_id\r\n                      left join {5} as callee on callee.tenant_id = {1}.tenant_id AND CAST(callee.object_id as VARCHAR) = {1}.callee_id\r\n";
                // Arguments are positional, so their order must follow the placeholder numbers.
                // The partition id is read once here and written into the SQL as a literal, so the
                // view keeps filtering channels by that partition until CreateView runs again.
                view_sql = view_sql.FormatWith(viewName, CallSegmentMap.tableName, "", TeamsChannelsMap.tableName, ChatInfoMap.tableName,UserMap.tableName,PartitionRecordManager.GetUpdatedPartitionId<Office365.MicrosoftTeam.PersistentObjects.TeamsChannels>());
                // Passes the finished SQL and the entity type to DBService to run.
                DBService.CreateView(typeof(CallSegmentChatInfoChannelInfoView), view_sql);
            }
            catch (Exception e)
            {
                // Every failure ends here, including one raised after a drop above. In that case
                // the old table or view is already gone and no new view exists under the name.
                Log.Exception(e);
                return false;

            }
            // Reached only when every step above finished without throwing.
            return true;
        }
    }
}
