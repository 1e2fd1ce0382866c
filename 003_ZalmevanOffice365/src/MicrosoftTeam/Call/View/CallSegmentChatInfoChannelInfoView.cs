/*
 * A flat row for one call segment, holding caller and callee agent, identity, feedback, failure,
 * network, device and media-stream values, plus optional meeting, team, channel, chat and user
 * details. The property sets run in parallel and differ by the suffixes _clr, _cle, _clr_cle and
 * _cle_clr. GetTableName takes the view name from CallSegmentChatInfoChannelInfoViewMap. Equality
 * and hashing use only nine identity fields, so two rows that differ only in metrics compare
 * equal.
 */
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Call.View
{
    public class CallSegmentChatInfoChannelInfoView
    {
        /// <summary>
        /// Explicit parameterless constructor; every property starts at its type default, which is
        /// null for strings and nullable types, 0 for ints, false for bools and Guid.Empty for
        /// Guids.
        /// </summary>
        public CallSegmentChatInfoChannelInfoView()
        {
        }

        /// <summary>
        /// tenantId and callId begin the nine-field identity used by Equals and GetHashCode. callId
        /// stays null on a new instance until it is set, even though it is not marked nullable.
        /// </summary>
        public virtual int tenantId { get;  set; }
        public virtual string callId { get;  set; }

        /// <summary>
        /// Part of the identity. Lifted == makes two null versions equal, while null and 0 differ.
        /// </summary>
        public virtual int? version { get;  set; }

        /// <summary>
        /// sessionId, segmentId, callType and mediaLabel are also identity fields. The string
        /// fields are compared with ==, which is ordinal and case-sensitive.
        /// </summary>
        public virtual string? sessionId { get;  set; }
        public virtual string? segmentId { get;  set; }
        public virtual int callType { get;  set; }

        public virtual string? mediaLabel { get;  set; }

        /// <summary>
        /// Both times are identity fields. DateTime equality compares ticks only, so two values
        /// with the same ticks but a different Kind still match.
        /// </summary>
        public virtual DateTime? startDateTime { get;  set; }
        public virtual DateTime? endDateTime { get;  set; }

        /// <summary>
        /// The platform is held both as a string and as an int. Nothing in this class keeps the two
        /// in step.
        /// </summary>
        public virtual string? callerAgentHeadervalue { get;  set; }
        public virtual string? callerAgentApplicationVersion { get;  set; }
        public virtual string? callerAgentPlatform { get;  set; }
        public virtual int callerAgentPlatformInt { get;  set; }
        public virtual int callerAgentProductfamily { get;  set; }
        public virtual int callerServiceAgentRole { get;  set; }

        /// <summary>
        /// Mirrors the caller agent set for the callee side, with the same string and int platform
        /// pair.
        /// </summary>
        public virtual string? calleeAgentHeadervalue { get;  set; }
        public virtual string? calleeAgentApplicationVersion { get;  set; }
        public virtual string? calleeAgentPlatform { get;  set; }
        public virtual int calleeAgentPlatformInt { get;  set; }
        public virtual int calleeAgentProductfamily { get;  set; }
        public virtual int calleeServiceAgentRole { get;  set; }

        /// <summary>
        /// The feedback-available flags are ints, not bools. The ratings are plain ints, so an
        /// unset rating reads as 0 and cannot be told apart from a stored 0.
        /// </summary>
        public virtual int isFeedBackAvailable_clr { get;  set; }
        public virtual int callerFeedbackRating { get;  set; }
        public virtual string? callerFeedbackText { get;  set; }
        public virtual string? callerFeedbacktoken { get;  set; }
        public virtual int isFeedBackAvailable_cle { get;  set; }
        public virtual int calleeFeedbackRating { get;  set; }
        public virtual string? calleeFeedbackText { get;  set; }
        public virtual string? calleeFeedbacktoken { get;  set; }

        /// <summary>
        /// The caller's tenant appears as an int here and as a string in callerTenantIdString; both
        /// have to be set on their own.
        /// </summary>
        public virtual int callerTenantId { get;  set; }
        public virtual string? callerDomainName { get;  set; }
        /// <summary>
        /// The external flag is an int, unlike the bool agent flags further down.
        /// </summary>
        public virtual int iscallerisExternal { get;  set; }
        public virtual int callerUserIdentityType { get;  set; }
        public virtual string? callerId { get;  set; }
        /// <summary>
        /// Non-nullable, so an absent value reads as Guid.Empty. The callee set has calleeId but no
        /// matching Guid property.
        /// </summary>
        public virtual Guid callerUserGuid { get;  set; }
        public virtual string? callerDisplayName { get;  set; }
        public virtual int callerUserType { get;  set; }
        public virtual string? callerTenantIdString { get;  set; }

        /// <summary>
        /// Callee identity mirrors the caller set, except that it has no Guid property.
        /// </summary>
        public virtual int calleeTenantId { get;  set; }
        public virtual string? calleeDomainName { get;  set; }
        public virtual int iscalleeisExternal { get;  set; }
        public virtual int calleeUserIdentityType { get;  set; }
        public virtual string? calleeId { get;  set; }
        public virtual string? calleeDisplayName { get;  set; }
        public virtual int calleeUserType { get;  set; }
        public virtual string? calleeTenantIdString { get;  set; }

        /// <summary>
        /// failureInfoStage and isFailedSession are ints defaulting to 0. failureInfoReason stays
        /// null when no reason is given.
        /// </summary>
        public virtual int failureInfoStage { get;  set; }
        public virtual string ?failureInfoReason { get;  set; }
        public virtual int isFailedSession { get;  set; }

        /// <summary>
        /// Caller-suffixed network values. The non-nullable ints read 0 when unset, while the
        /// nullable numerics from linkSpeed_clr on can show a value as missing rather than zero.
        /// </summary>
        public virtual string? ipAddress_clr { get;  set; }
        public virtual string? subnet_clr { get;  set; }
        public virtual int connectionType_clr { get;  set; }
        public virtual string? reflexiveIPAddress_clr { get;  set; }
        public virtual string? relayIPAddress_clr { get;  set; }
        public virtual string? macAddress_clr { get;  set; }
        public virtual string? wifiVendorDriver_clr { get;  set; }
        public virtual string? wifiVendorDriverVersion_clr { get;  set; }
        public virtual string? wifiMicrosoftDriver_clr { get;  set; }
        public virtual string? wifiMicrosoftDriverVersion_clr { get;  set; }
        public virtual string? basicServiceSetIdentifier_clr { get;  set; }
        public virtual int wifiBand_clr { get;  set; }
        public virtual int wifiRadioType_clr { get;  set; }
        public virtual int networkTransportProtocol_clr { get;  set; }
        public virtual string? dnsSuffix_clr { get;  set; }
        public virtual long? linkSpeed_clr { get;  set; }
        public virtual int? port_clr { get;  set; }
        public virtual int? relayPort_clr { get;  set; }
        public virtual int? wifiSignalStrength_clr { get;  set; }
        public virtual int? wifiBatteryCharge_clr { get;  set; }
        public virtual int? wifiChannel_clr { get;  set; }
        public virtual double? sentQualityEventRatio_clr { get;  set; }
        public virtual double? receivedQualityEventRatio_clr { get;  set; }
        public virtual double? delayEventRatio_clr { get;  set; }
        public virtual double? bandwidthLowEventRatio_clr { get;  set; }
        public virtual string? traceRouteAsString_clr { get;  set; }

        /// <summary>
        /// Callee-suffixed network values with the same names and types as the _clr set above.
        /// </summary>
        public virtual string? ipAddress_cle { get;  set; }
        public virtual string? subnet_cle { get;  set; }
        public virtual int connectionType_cle { get;  set; }
        public virtual string? reflexiveIPAddress_cle { get;  set; }
        public virtual string? relayIPAddress_cle { get;  set; }
        public virtual string? macAddress_cle { get;  set; }
        public virtual string? wifiVendorDriver_cle { get;  set; }
        public virtual string? wifiVendorDriverVersion_cle { get;  set; }
        public virtual string? wifiMicrosoftDriver_cle { get;  set; }
        public virtual string? wifiMicrosoftDriverVersion_cle { get;  set; }
        public virtual string? basicServiceSetIdentifier_cle { get;  set; }
        public virtual int wifiBand_cle { get;  set; }
        public virtual int wifiRadioType_cle { get;  set; }
        public virtual int networkTransportProtocol_cle { get;  set; }
        public virtual string? dnsSuffix_cle { get;  set; }
        public virtual long? linkSpeed_cle { get;  set; }
        public virtual int? port_cle { get;  set; }
        public virtual int? relayPort_cle { get;  set; }
        public virtual int? wifiSignalStrength_cle { get;  set; }
        public virtual int? wifiBatteryCharge_cle { get;  set; }
        public virtual int? wifiChannel_cle { get;  set; }
        public virtual double? sentQualityEventRatio_cle { get;  set; }
        public virtual double? receivedQualityEventRatio_cle { get;  set; }
        public virtual double? delayEventRatio_cle { get;  set; }
        public virtual double? bandwidthLowEventRatio_cle { get;  set; }
        public virtual string? traceRouteAsString_cle { get;  set; }
        /// <summary>
        /// Device and audio-quality values for the _cle suffix come before the _clr set below. Each
        /// set has the same 21 properties with the same types.
        /// </summary>
        public virtual string? captureDeviceName_cle { get;  set; }
        public virtual string? captureDeviceDriver_cle { get;  set; }
        public virtual string? renderDeviceName_cle { get;  set; }
        public virtual string? renderDeviceDriver_cle { get;  set; }
        /// <summary>
        /// Signal, noise and howling counts are int?, and every event ratio and glitch rate is
        /// double?. Null means the value was not supplied, not zero.
        /// </summary>
        public virtual int? sentSignalLevel_cle { get;  set; }
        public virtual int? receivedSignalLevel_cle { get;  set; }
        public virtual int? sentNoiseLevel_cle { get;  set; }
        public virtual int? receivedNoiseLevel_cle { get;  set; }
        public virtual int? howlingEventCount_cle { get;  set; }
        public virtual double? initialSignalLevelRootMeanSquare_cle { get;  set; }
        public virtual double? cpuInsufficentEventRatio_cle { get;  set; }
        public virtual double? renderNotFunctioningEventRatio_cle { get;  set; }
        public virtual double? captureNotFunctioningEventRatio_cle { get;  set; }
        public virtual double? deviceGlitchEventRatio_cle { get;  set; }
        public virtual double? lowSpeechToNoiseEventRatio_cle { get;  set; }
        public virtual double? lowSpeechLevelEventRatio_cle { get;  set; }
        public virtual double? deviceClippingEventRatio_cle { get;  set; }
        public virtual double? renderZeroVolumeEventRatio_cle { get;  set; }
        public virtual double? renderMuteEventRatio_cle { get;  set; }
        public virtual double? micGlitchRate_cle { get;  set; }
        public virtual double? speakerGlitchRate_cle { get;  set; }


        /// <summary>
        /// The _clr copy of the 21 device and audio-quality properties above, in the same order.
        /// </summary>
        public virtual string? captureDeviceName_clr { get;  set; }
        public virtual string? captureDeviceDriver_clr { get;  set; }
        public virtual string? renderDeviceName_clr { get;  set; }
        public virtual string? renderDeviceDriver_clr { get;  set; }
        public virtual int? sentSignalLevel_clr { get;  set; }
        public virtual int? receivedSignalLevel_clr { get;  set; }
        public virtual int? sentNoiseLevel_clr { get;  set; }
        public virtual int? receivedNoiseLevel_clr { get;  set; }
        public virtual int? howlingEventCount_clr { get;  set; }
        public virtual double? initialSignalLevelRootMeanSquare_clr { get;  set; }
        public virtual double? cpuInsufficentEventRatio_clr { get;  set; }
        public virtual double? renderNotFunctioningEventRatio_clr { get;  set; }
        public virtual double? captureNotFunctioningEventRatio_clr { get;  set; }
        public virtual double? deviceGlitchEventRatio_clr { get;  set; }
        public virtual double? lowSpeechToNoiseEventRatio_clr { get;  set; }
        public virtual double? lowSpeechLevelEventRatio_clr { get;  set; }
        public virtual double? deviceClippingEventRatio_clr { get;  set; }
        public virtual double? renderZeroVolumeEventRatio_clr { get;  set; }
        public virtual double? renderMuteEventRatio_clr { get;  set; }
        public virtual double? micGlitchRate_clr { get;  set; }
        public virtual double? speakerGlitchRate_clr { get;  set; }

        /// <summary>
        /// Stream metrics for the _clr_cle suffix. The matching _cle_clr set below has the same 26
        /// properties. Jitter, round-trip and bandwidth values are long?, and rates and ratios are
        /// double?.
        /// </summary>
        public virtual DateTime? streamEndDateTime_clr_cle { get;  set; }
        public virtual DateTime? streamStartDateTime_clr_cle { get;  set; }
        public virtual string? streamId_clr_cle { get;  set; }
        public virtual long? packetUtilization_clr_cle { get;  set; }
        public virtual long? averageBandwidthEstimate_clr_cle { get;  set; }
        public virtual long? averageJitter_clr_cle { get;  set; }
        public virtual long? maxJitter_clr_cle { get;  set; }
        public virtual long? averageRoundTripTime_clr_cle { get;  set; }
        public virtual long? maxRoundTripTime_clr_cle { get;  set; }
        public virtual long? averageAudioNetworkJitter_clr_cle { get;  set; }
        public virtual long? maxAudioNetworkJitter_clr_cle { get;  set; }
        public virtual double? averageAudioDegradation_clr_cle { get;  set; }
        public virtual double? averagePacketLossRate_clr_cle { get;  set; }
        public virtual double? maxPacketLossRate_clr_cle { get;  set; }
        public virtual double? averageRatioOfConcealedSamples_clr_cle { get;  set; }
        public virtual double? maxRatioOfConcealedSamples_clr_cle { get;  set; }
        public virtual double? averageReceivedFrameRate_clr_cle { get;  set; }
        public virtual double? averageVideoFrameLossPercentage_clr_cle { get;  set; }
        public virtual double? lowFrameRateRatio_clr_cle { get;  set; }
        public virtual double? averageVideoPacketLossRate_clr_cle { get;  set; }
        public virtual double? averageVideoFrameRate_clr_cle { get;  set; }
        public virtual double? lowVideoProcessingCapabilityRatio_clr_cle { get;  set; }
        public virtual double? postForwardErrorCorrectionPacketLossRate_clr_cle { get;  set; }
        /// <summary>
        /// bool? gives three states: true, false, or not reported.
        /// </summary>
        public virtual bool? wasMediaBypassed_clr_cle { get;  set; }
        /// <summary>
        /// The codecs are plain ints, so an unset codec reads as 0.
        /// </summary>
        public virtual int audioCodec_clr_cle { get;  set; }
        public virtual int videoCodec_clr_cle { get;  set; }


        /// <summary>
        /// The second stream set, property for property the same as the _clr_cle block above.
        /// </summary>
        public virtual DateTime? streamEndDateTime_cle_clr { get;  set; }
        public virtual DateTime? streamStartDateTime_cle_clr { get;  set; }
        public virtual string? streamId_cle_clr { get;  set; }
        public virtual long? packetUtilization_cle_clr { get;  set; }
        public virtual long? averageBandwidthEstimate_cle_clr { get;  set; }
        public virtual long? averageJitter_cle_clr { get;  set; }
        public virtual long? maxJitter_cle_clr { get;  set; }
        public virtual long? averageRoundTripTime_cle_clr { get;  set; }
        public virtual long? maxRoundTripTime_cle_clr { get;  set; }
        public virtual long? averageAudioNetworkJitter_cle_clr { get;  set; }
        public virtual long? maxAudioNetworkJitter_cle_clr { get;  set; }
        public virtual double? averageAudioDegradation_cle_clr { get;  set; }
        public virtual double? averagePacketLossRate_cle_clr { get;  set; }
        public virtual double? maxPacketLossRate_cle_clr { get;  set; }
        public virtual double? averageRatioOfConcealedSamples_cle_clr { get;  set; }
        public virtual double? maxRatioOfConcealedSamples_cle_clr { get;  set; }
        public virtual double? averageReceivedFrameRate_cle_clr { get;  set; }
        public virtual double? averageVideoFrameLossPercentage_cle_clr { get;  set; }
        public virtual double? lowFrameRateRatio_cle_clr { get;  set; }
        public virtual double? averageVideoPacketLossRate_cle_clr { get;  set; }
        public virtual double? averageVideoFrameRate_cle_clr { get;  set; }
        public virtual double? lowVideoProcessingCapabilityRatio_cle_clr { get;  set; }
        public virtual double? postForwardErrorCorrectionPacketLossRate_cle_clr { get;  set; }
        public virtual bool? wasMediaBypassed_cle_clr { get;  set; }
        public virtual int audioCodec_cle_clr { get;  set; }
        public virtual int videoCodec_cle_clr { get;  set; }

        /// <summary>
        /// Quality values per stream direction, as non-nullable ints defaulting to 0.
        /// </summary>
        public virtual int audioQuality_clr_cle { get;  set; }
        public virtual int videoQuality_clr_cle { get;  set; }
        public virtual int videoBasedScreenSharingQuality_clr_cle { get;  set; }

        public virtual int audioQuality_cle_clr { get;  set; }
        public virtual int videoQuality_cle_clr { get;  set; }
        public virtual int videoBasedScreenSharingQuality_cle_clr { get;  set; }

        /// <summary>
        /// Plain bools, so an agent role that was never set reads as false.
        /// </summary>
        public virtual bool isCallerIsServiceAgent { get;  set; }
        public virtual bool isCallerIsClientAgent { get;  set; }
        public virtual bool isCalleeIsServiceAgent { get;  set; }
        public virtual bool isCalleeIsClientAgent { get;  set; }

        //optionals
        public virtual string? meetingId { get;  set; }
        /// <summary>
        /// Nullable strings stay null when the segment has no meeting, channel or chat context.
        /// </summary>
        public virtual string? channelId { get;  set; }
        public virtual string? joinWebUrl { get;  set; }
        public virtual string? joinWebUrlWithoutQuery { get;  set; }
        public virtual string? teamName { get;  set; }
        public virtual string? channelName { get;  set; }
        /// <summary>
        /// Non-nullable, so a segment with no team reads Guid.Empty rather than null.
        /// </summary>
        public virtual Guid teamsId { get;  set; }
        public virtual string? chatTopic { get;  set; }
        public virtual string? chatCustomTopic { get;  set; }
        public virtual string? chatId { get;  set; }

        /// <summary>
        /// Caller user details. caller_isGuestUser is a plain bool and reads false when unknown.
        /// </summary>
        public virtual string? caller_userPrincipalName { get;  set; }
        public virtual bool caller_isGuestUser { get;  set; }
        /// <summary>
        /// Photos are held as nullable strings, two per user.
        /// </summary>
        public virtual string ?caller_photo48 { get;  set; }
        public virtual string ?caller_photo96 { get;  set; }

        /// <summary>
        /// Callee user details, matching the caller block above.
        /// </summary>
        public virtual string ?callee_userPrincipalName { get;  set; }
        public virtual bool callee_isGuestUser { get;  set; }
        public virtual string? callee_photo48 { get;  set; }
        public virtual string? callee_photo96 { get;  set; }

        /// <summary>
        /// Virtual, and returns the view name held as a static on the map class, not a value stored
        /// in the row.
        /// </summary>
        public virtual string GetTableName()
        {
            return CallSegmentChatInfoChannelInfoViewMap.viewName;
        }

        /// <summary>
        /// Returns false for null. Any other argument is cast straight to this type, so an object
        /// of another type throws InvalidCastException rather than returning false.
        /// </summary>
        public override bool Equals(object? obj)
        {

            if (obj == null)
                return false;


            var temp = (CallSegmentChatInfoChannelInfoView)obj;

            // Only the nine identity fields are compared. For example, two rows with tenantId 5,
            // callId "abc" and the same other seven keys are equal even if their averageJitter
            // values differ.
            if (tenantId == temp.tenantId
                && callId == temp.callId
                && version == temp.version
                && callType == temp.callType
                && sessionId == temp.sessionId
                && segmentId == temp.segmentId
                && mediaLabel == temp.mediaLabel
                && startDateTime == temp.startDateTime
                && endDateTime == temp.endDateTime)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Builds one string from the same nine fields joined by "|" and hashes it. Rows that are
        /// equal under Equals give the same string and the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            // Null strings and null nullables add nothing to the string, so tenantId 5, callId
            // "abc", null version, callType 1, sessionId "s", segmentId "g" and the other three
            // fields null give "5|abc||1|s|g|||". A null and an empty sessionId therefore hash
            // alike, although Equals tells them apart.
            return (tenantId.ToString() + "|" + callId + "|" + version.ToString() + "|" + callType.ToString() + "|" + sessionId + "|" + segmentId + "|" + mediaLabel + "|" + startDateTime.ToString() + "|" + endDateTime.ToString()).GetHashCode();
        }
    }
}
