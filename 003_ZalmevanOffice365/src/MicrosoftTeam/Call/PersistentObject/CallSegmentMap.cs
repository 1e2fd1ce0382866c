/*
 * Maps CallSegment objects onto one relational table through NHibernate's mapping-by-code API, and
 * offers a separate step that adds an index on the segment start time. The constructor declares an
 * eight-part composite key and then the stored columns. The static tableName is shared by the
 * constructor and by createIndex, so the index is built on the same table the mapping writes to.
 * createIndex is static and needs no mapping instance. A BatchExecutionTracker gates it, so the
 * index work is only attempted while that tracker reports a pending task.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
/// <summary>
/// ClassMapping&lt;CallSegment&gt; collects the calls made in the constructor into the table, key
/// and column definitions NHibernate uses whenever it loads or saves a CallSegment.
/// </summary>
public class CallSegmentMap : ClassMapping<CallSegment>
{
    /// <summary>
    /// Computed once, when the type is first used. It is a fixed prefix plus the CLR type name of
    /// CallSegment passed through StringUtil.CamelCaseToUnderscroreCase. Renaming the CallSegment
    /// class therefore changes the table name, and rows already stored under the old name are left
    /// behind.
    /// </summary>
    public static string tableName = "o365_call_record_" + StringUtil.CamelCaseToUnderscroreCase(typeof(CallSegment).Name);

    /// <summary>
    /// Only declares metadata. Each Property call below adds one column, named from the lambda's
    /// member.
    /// </summary>
    public CallSegmentMap()
	{
        Table(tableName);

        // A row's identity is all eight values taken together, so two segments that differ only
        // in, say, endDateTime are distinct rows. Changing any of these values on a loaded object
        // gives it a key that no longer matches the stored row, rather than updating that row's
        // columns.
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

        // The remaining properties are ordinary columns outside the key, so an update of an
        // existing row can change them. Only joinWebUrlWithoutQuery overrides a column setting;
        // the rest use NHibernate's defaults for their CLR type.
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
        Property(x => x.callerTenantDomainName);
        Property(x => x.iscallerisExternal);
        Property(x => x.callerUserIdentityType);
        Property(x => x.callerId);
        Property(x => x.callerUserGuid);
        Property(x => x.callerDisplayName);
        Property(x => x.callerUserType);
        Property(x => x.callerTenantIdString);
        Property(x => x.calleeTenantId);
        Property(x => x.calleeTenantDomainName);
        Property(x => x.iscalleeisExternal);
        Property(x => x.calleeUserIdentityType);
        Property(x => x.calleeId);
        Property(x => x.calleeDisplayName);
        Property(x => x.calleeUserType);
        Property(x => x.calleeTenantIdString);
        Property(x => x.failureInfoStage);
        Property(x => x.failureInfoReason);
        Property(x => x.isFailedSession);
        // Network fields are mapped once with the _clr suffix and once with the _cle suffix. The
        // two groups hold the same 26 fields in the same order, so a field added to one group
        // normally needs its counterpart in the other.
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
        // Device and audio-level metrics follow the same pattern. Here the _cle group of 21 fields
        // comes first, and the _clr group below repeats the same fields in the same order.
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
        // Stream statistics use two-part suffixes, _clr_cle and _cle_clr. Each suffix order
        // carries the same 26 fields, from stream times through codecs.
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
        // Three quality columns for each suffix order, listed as _clr_cle first and then _cle_clr.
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
        Property(x => x.joinWebUrl);
        // This is the only column given an explicit length. 4001 is one past 4000, which
        // NHibernate's SQL Server dialects treat as the limit for a bounded string column, so on
        // those dialects the column can be generated as an unbounded text type.
        Property(x => x.joinWebUrlWithoutQuery, map => map.Length(4001));
        Property(x => x.chatId);
    }

    /// <summary>
    /// Returns true if the tracker has nothing pending or if every attempted index step succeeded,
    /// and false if any step failed. It uses the same static tableName as the mapping, so it can
    /// run without building a mapping instance.
    /// </summary>
    public static bool createIndex()
    {
        // Starts as true and is combined with each step's result by &=. One failed step keeps it
        // false even if later steps succeed.
        bool isSussess = true;

        // "DBIndex_CallSegment" names the group of index tasks for this table. A new index belongs
        // here as another Execute call with its own task name, placed before Done.
        BatchExecutionTracker createIndex = new BatchExecutionTracker("DBIndex_CallSegment", false);
        // When the tracker reports no pending task, the method makes no database call and reports
        // success.
        if (!createIndex.HasAnyPendingTask())
        {
            return true;
        }

        // The task name and the index name are the same string, tableName plus "_startdatetime".
        // The single column entry is the startDateTime property name passed through the same case
        // conversion used for the table name. The ?? fallback keeps a null conversion result out
        // of the list. Since this is the only task, isSussess ends up equal to this Execute
        // result: if Execute returns false, the method returns false.
        isSussess &= createIndex.Execute(tableName + "_startdatetime", () => DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase(nameof(CallSegment.startDateTime)) ?? "" }, tableName + "_startdatetime"));
        // Done runs after Execute whatever Execute returned, so a caller must check the returned
        // flag to know whether the index step succeeded.
        createIndex.Done();

        return isSussess;
    }
}
}
