/*
 * Holds one call segment's caller-side, callee-side and per-direction media quality data as flat
 * properties, filled from the nested CallSessionWithSegments objects through the Populate
 * overloads. Each overload takes one nested object and returns without changes when that object is
 * null. Otherwise it writes either the _clr or the _cle group of fields, chosen by a flag, or for
 * streams the _clr_cle or _cle_clr group, chosen by the stream direction, and it turns enum-like
 * text into ints with intEnumParser. The endpoint overload hands the identity to
 * PopulateCallerIdentity or PopulateCalleeIdentity, which compare that party's tenant GUID with
 * tenantIdGuid, derived from tenantId through ScopeInfoCache, so tenantId has to be set before
 * endpoints are populated. Equality and hashing use only the nine identifying columns, and
 * GetTableName returns the table name held by CallSegmentMap.
 */
using System;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.MicrosoftTeam.Call.Data;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Common.Extensions;
using NHibernate;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    /// <summary>
    /// Every member is declared virtual, which matches NHibernate's requirement for proxied entity
    /// classes, so new members should be virtual as well.
    /// </summary>
    public class CallSegment
    {
        /// <summary>
        /// Integer tenant key. tenantIdGuid is computed from it on each read, and both identity
        /// methods compare the other party's tenant against that GUID, so assign this before
        /// calling Populate with an endpoint.
        /// </summary>
        public virtual int tenantId { get; set; }

        /// <summary>
        /// Derived on every read by asking ScopeInfoCache&lt;TenantInfo&gt; for the GUID of
        /// tenantId. The empty setter discards any assigned value, so writing this property never
        /// changes what it returns.
        /// </summary>
        public virtual Guid tenantIdGuid
        {
            get => ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId, false);
            set { }
        }

        /// <summary>
        /// This field, together with tenantId, version, sessionId, segmentId, callType, mediaLabel,
        /// startDateTime and endDateTime, makes up the nine fields that Equals and GetHashCode use.
        /// Every measurement field below plays no part in equality.
        /// </summary>
        public virtual string callId { get; set; }
        public virtual int? version { get; set; }
        public virtual string sessionId { get; set; }
        public virtual string segmentId { get; set; }
        public virtual int callType { get; set; }
        public virtual string mediaLabel { get; set; }
        public virtual DateTime? startDateTime { get; set; }
        public virtual DateTime? endDateTime { get; set; }
        public virtual string callerAgentHeadervalue { get; set; }
        public virtual string callerAgentApplicationVersion { get; set; }
        /// <summary>
        /// callerAgentPlatform keeps the raw platform text, and callerAgentPlatformInt holds the
        /// same text parsed by intEnumParser with ClientPlatform.Unknown passed as the default.
        /// </summary>
        public virtual string callerAgentPlatform { get; set; }
        public virtual int callerAgentPlatformInt { get; set; }
        public virtual int callerAgentProductfamily { get; set; }
        public virtual int callerServiceAgentRole { get; set; }
        public virtual string calleeAgentHeadervalue { get; set; }
        public virtual string calleeAgentApplicationVersion { get; set; }
        public virtual string calleeAgentPlatform { get; set; }
        public virtual int calleeAgentPlatformInt { get; set; }
        public virtual int calleeAgentProductfamily { get; set; }
        public virtual int calleeServiceAgentRole { get; set; }
        /// <summary>
        /// Becomes 0 when callerFeedbackRating is 0 or 1 and 1 for any other rating. Populate
        /// computes it right after the rating.
        /// </summary>
        public virtual int isFeedBackAvailable_clr { get; set; }
        /// <summary>
        /// Becomes 0 when the endpoint carries no feedback object, because the null-conditional
        /// chain falls back through ?? 0.
        /// </summary>
        public virtual int callerFeedbackRating { get; set; }
        public virtual string callerFeedbackText { get; set; }
        /// <summary>
        /// JSON text produced by ToJsonString(true) from the feedback tokens, or null when there is
        /// no feedback object.
        /// </summary>
        public virtual string callerFeedbacktoken { get; set; }
        public virtual int isFeedBackAvailable_cle { get; set; }
        public virtual int calleeFeedbackRating { get; set; }
        public virtual string calleeFeedbackText { get; set; }
        public virtual string calleeFeedbacktoken { get; set; }
        /// <summary>
        /// Scope id looked up from the caller's tenant GUID, or -99 when the cache does not hold
        /// that GUID. It is left unchanged when the tenant string does not parse as a GUID.
        /// </summary>
        public virtual int callerTenantId { get; set; }
        public virtual string callerTenantDomainName { get; set; }
        /// <summary>
        /// Set to 1 only when the caller tenant GUID parses and differs from tenantIdGuid. Nothing
        /// in this class sets it back to 0.
        /// </summary>
        public virtual int iscallerisExternal { get; set; }
        /// <summary>
        /// Becomes 0 for a parsed tenant that differs from tenantIdGuid and 1 for a matching
        /// tenant. It stays untouched when the tenant string does not parse.
        /// </summary>
        public virtual int callerUserIdentityType { get; set; }
        /// <summary>
        /// These four flags are only ever set to true, from the user agent's OdataType text. A
        /// party can end up with both its client and service flag set if the text contains both
        /// markers, and with neither if userAgent or OdataType is null.
        /// </summary>
        public virtual bool isCallerIsServiceAgent { get; set; }
        public virtual bool isCallerIsClientAgent { get; set; }
        public virtual bool isCalleeIsServiceAgent { get; set; }
        public virtual bool isCalleeIsClientAgent { get; set; }
        public virtual string callerId { get; set; }
        /// <summary>
        /// callerId read as a GUID, or Guid.Empty when that read fails. The callee side has no
        /// matching field.
        /// </summary>
        public virtual Guid callerUserGuid { get; set; }
        public virtual string callerDisplayName { get; set; }
        public virtual int callerUserType { get; set; }
        /// <summary>
        /// Raw tenant text from the identity, stored even when it does not parse as a GUID and the
        /// numeric tenant fields stay unset.
        /// </summary>
        public virtual string callerTenantIdString { get; set; }
        public virtual int calleeTenantId { get; set; }
        public virtual string calleeTenantDomainName { get; set; }
        public virtual int iscalleeisExternal { get; set; }
        public virtual int calleeUserIdentityType { get; set; }
        public virtual string calleeId { get; set; }
        public virtual string calleeDisplayName { get; set; }
        public virtual int calleeUserType { get; set; }
        public virtual string calleeTenantIdString { get; set; }
        /// <summary>
        /// Int from intEnumParser over the stage text. Both this field and isFailedSession stay 0
        /// when no failure info is ever supplied.
        /// </summary>
        public virtual int failureInfoStage { get; set; }
        public virtual string failureInfoReason { get; set; }
        public virtual int isFailedSession { get; set; }
        public virtual string ipAddress_clr { get; set; }
        public virtual string subnet_clr { get; set; }
        public virtual int connectionType_clr { get; set; }
        public virtual string reflexiveIPAddress_clr { get; set; }
        public virtual string relayIPAddress_clr { get; set; }
        public virtual string macAddress_clr { get; set; }
        public virtual string wifiVendorDriver_clr { get; set; }
        public virtual string wifiVendorDriverVersion_clr { get; set; }
        public virtual string wifiMicrosoftDriver_clr { get; set; }
        public virtual string wifiMicrosoftDriverVersion_clr { get; set; }
        public virtual string basicServiceSetIdentifier_clr { get; set; }
        public virtual int wifiBand_clr { get; set; }
        public virtual int wifiRadioType_clr { get; set; }
        public virtual int networkTransportProtocol_clr { get; set; }
        public virtual string dnsSuffix_clr { get; set; }
        public virtual long? linkSpeed_clr { get; set; }
        public virtual int? port_clr { get; set; }
        public virtual int? relayPort_clr { get; set; }
        public virtual int? wifiSignalStrength_clr { get; set; }
        public virtual int? wifiBatteryCharge_clr { get; set; }
        public virtual int? wifiChannel_clr { get; set; }
        public virtual double? sentQualityEventRatio_clr { get; set; }
        public virtual double? receivedQualityEventRatio_clr { get; set; }
        public virtual double? delayEventRatio_clr { get; set; }
        public virtual double? bandwidthLowEventRatio_clr { get; set; }
        /// <summary>
        /// JSON from ToJsonString(true) over the hop list, or null when the hop list is null.
        /// </summary>
        public virtual string traceRouteAsString_clr { get; set; }
        public virtual string ipAddress_cle { get; set; }
        public virtual string subnet_cle { get; set; }
        public virtual int connectionType_cle { get; set; }
        public virtual string reflexiveIPAddress_cle { get; set; }
        public virtual string relayIPAddress_cle { get; set; }
        public virtual string macAddress_cle { get; set; }
        public virtual string wifiVendorDriver_cle { get; set; }
        public virtual string wifiVendorDriverVersion_cle { get; set; }
        public virtual string wifiMicrosoftDriver_cle { get; set; }
        public virtual string wifiMicrosoftDriverVersion_cle { get; set; }
        public virtual string basicServiceSetIdentifier_cle { get; set; }
        public virtual int wifiBand_cle { get; set; }
        public virtual int wifiRadioType_cle { get; set; }
        public virtual int networkTransportProtocol_cle { get; set; }
        public virtual string dnsSuffix_cle { get; set; }
        public virtual long? linkSpeed_cle { get; set; }
        public virtual int? port_cle { get; set; }
        public virtual int? relayPort_cle { get; set; }
        public virtual int? wifiSignalStrength_cle { get; set; }
        public virtual int? wifiBatteryCharge_cle { get; set; }
        public virtual int? wifiChannel_cle { get; set; }
        public virtual double? sentQualityEventRatio_cle { get; set; }
        public virtual double? receivedQualityEventRatio_cle { get; set; }
        public virtual double? delayEventRatio_cle { get; set; }
        public virtual double? bandwidthLowEventRatio_cle { get; set; }
        public virtual string traceRouteAsString_cle { get; set; }
        public virtual string captureDeviceName_cle { get; set; }
        public virtual string captureDeviceDriver_cle { get; set; }
        public virtual string renderDeviceName_cle { get; set; }
        public virtual string renderDeviceDriver_cle { get; set; }
        public virtual int? sentSignalLevel_cle { get; set; }
        public virtual int? receivedSignalLevel_cle { get; set; }
        public virtual int? sentNoiseLevel_cle { get; set; }
        public virtual int? receivedNoiseLevel_cle { get; set; }
        public virtual int? howlingEventCount_cle { get; set; }
        public virtual double? initialSignalLevelRootMeanSquare_cle { get; set; }
        public virtual double? cpuInsufficentEventRatio_cle { get; set; }
        public virtual double? renderNotFunctioningEventRatio_cle { get; set; }
        public virtual double? captureNotFunctioningEventRatio_cle { get; set; }
        public virtual double? deviceGlitchEventRatio_cle { get; set; }
        public virtual double? lowSpeechToNoiseEventRatio_cle { get; set; }
        public virtual double? lowSpeechLevelEventRatio_cle { get; set; }
        public virtual double? deviceClippingEventRatio_cle { get; set; }
        public virtual double? renderZeroVolumeEventRatio_cle { get; set; }
        public virtual double? renderMuteEventRatio_cle { get; set; }
        public virtual double? micGlitchRate_cle { get; set; }
        public virtual double? speakerGlitchRate_cle { get; set; }
        public virtual string captureDeviceName_clr { get; set; }
        public virtual string captureDeviceDriver_clr { get; set; }
        public virtual string renderDeviceName_clr { get; set; }
        public virtual string renderDeviceDriver_clr { get; set; }
        public virtual int? sentSignalLevel_clr { get; set; }
        public virtual int? receivedSignalLevel_clr { get; set; }
        public virtual int? sentNoiseLevel_clr { get; set; }
        public virtual int? receivedNoiseLevel_clr { get; set; }
        public virtual int? howlingEventCount_clr { get; set; }
        public virtual double? initialSignalLevelRootMeanSquare_clr { get; set; }
        public virtual double? cpuInsufficentEventRatio_clr { get; set; }
        public virtual double? renderNotFunctioningEventRatio_clr { get; set; }
        public virtual double? captureNotFunctioningEventRatio_clr { get; set; }
        public virtual double? deviceGlitchEventRatio_clr { get; set; }
        public virtual double? lowSpeechToNoiseEventRatio_clr { get; set; }
        public virtual double? lowSpeechLevelEventRatio_clr { get; set; }
        public virtual double? deviceClippingEventRatio_clr { get; set; }
        public virtual double? renderZeroVolumeEventRatio_clr { get; set; }
        public virtual double? renderMuteEventRatio_clr { get; set; }
        public virtual double? micGlitchRate_clr { get; set; }
        public virtual double? speakerGlitchRate_clr { get; set; }
        /// <summary>
        /// Per-direction stream metrics. The _clr_cle group is written only for streams whose
        /// direction is CallerToCallee, and the _cle_clr group further down is written for any
        /// other direction.
        /// </summary>
        public virtual DateTime? streamEndDateTime_clr_cle { get; set; }
        public virtual DateTime? streamStartDateTime_clr_cle { get; set; }
        public virtual string streamId_clr_cle { get; set; }
        public virtual long? packetUtilization_clr_cle { get; set; }
        public virtual long? averageBandwidthEstimate_clr_cle { get; set; }
        /// <summary>
        /// The jitter and round-trip fields hold the long? result of
        /// PeriodPatternUtil.ConvertToMilliSec1 rather than the raw stream value.
        /// </summary>
        public virtual long? averageJitter_clr_cle { get; set; }
        public virtual long? maxJitter_clr_cle { get; set; }
        public virtual long? averageRoundTripTime_clr_cle { get; set; }
        public virtual long? maxRoundTripTime_clr_cle { get; set; }
        public virtual long? averageAudioNetworkJitter_clr_cle { get; set; }
        public virtual long? maxAudioNetworkJitter_clr_cle { get; set; }
        public virtual double? averageAudioDegradation_clr_cle { get; set; }
        public virtual double? averagePacketLossRate_clr_cle { get; set; }
        public virtual double? maxPacketLossRate_clr_cle { get; set; }
        public virtual double? averageRatioOfConcealedSamples_clr_cle { get; set; }
        public virtual double? maxRatioOfConcealedSamples_clr_cle { get; set; }
        public virtual double? averageReceivedFrameRate_clr_cle { get; set; }
        public virtual double? averageVideoFrameLossPercentage_clr_cle { get; set; }
        public virtual double? lowFrameRateRatio_clr_cle { get; set; }
        public virtual double? averageVideoPacketLossRate_clr_cle { get; set; }
        public virtual double? averageVideoFrameRate_clr_cle { get; set; }
        public virtual double? lowVideoProcessingCapabilityRatio_clr_cle { get; set; }
        public virtual double? postForwardErrorCorrectionPacketLossRate_clr_cle { get; set; }
        public virtual bool? wasMediaBypassed_clr_cle { get; set; }
        /// <summary>
        /// Codec stored as the int returned by intEnumParser, with the codec enum's Unknown member
        /// passed as the default.
        /// </summary>
        public virtual int audioCodec_clr_cle { get; set; }
        public virtual int videoCodec_clr_cle { get; set; }
        public virtual DateTime? streamEndDateTime_cle_clr { get; set; }
        public virtual DateTime? streamStartDateTime_cle_clr { get; set; }
        public virtual string streamId_cle_clr { get; set; }
        public virtual long? packetUtilization_cle_clr { get; set; }
        public virtual long? averageBandwidthEstimate_cle_clr { get; set; }
        public virtual long? averageJitter_cle_clr { get; set; }
        public virtual long? maxJitter_cle_clr { get; set; }
        public virtual long? averageRoundTripTime_cle_clr { get; set; }
        public virtual long? maxRoundTripTime_cle_clr { get; set; }
        public virtual long? averageAudioNetworkJitter_cle_clr { get; set; }
        public virtual long? maxAudioNetworkJitter_cle_clr { get; set; }
        public virtual double? averageAudioDegradation_cle_clr { get; set; }
        public virtual double? averagePacketLossRate_cle_clr { get; set; }
        public virtual double? maxPacketLossRate_cle_clr { get; set; }
        public virtual double? averageRatioOfConcealedSamples_cle_clr { get; set; }
        public virtual double? maxRatioOfConcealedSamples_cle_clr { get; set; }
        public virtual double? averageReceivedFrameRate_cle_clr { get; set; }
        public virtual double? averageVideoFrameLossPercentage_cle_clr { get; set; }
        public virtual double? lowFrameRateRatio_cle_clr { get; set; }
        public virtual double? averageVideoPacketLossRate_cle_clr { get; set; }
        public virtual double? averageVideoFrameRate_cle_clr { get; set; }
        public virtual double? lowVideoProcessingCapabilityRatio_cle_clr { get; set; }
        public virtual double? postForwardErrorCorrectionPacketLossRate_cle_clr { get; set; }
        public virtual bool? wasMediaBypassed_cle_clr { get; set; }
        public virtual int audioCodec_cle_clr { get; set; }
        public virtual int videoCodec_cle_clr { get; set; }
        /// <summary>
        /// No method in this class writes these six quality fields or the meeting, channel, join
        /// URL and chat fields after them.
        /// </summary>
        public virtual int audioQuality_clr_cle { get; set; }
        public virtual int videoQuality_clr_cle { get; set; }
        public virtual int videoBasedScreenSharingQuality_clr_cle { get; set; }
        public virtual int audioQuality_cle_clr { get; set; }
        public virtual int videoQuality_cle_clr { get; set; }
        public virtual int videoBasedScreenSharingQuality_cle_clr { get; set; }
        public virtual string meetingId { get; set; }
        public virtual string channelId { get; set; }
        public virtual string joinWebUrl { get; set; }
        public virtual string joinWebUrlWithoutQuery { get; set; }
        public virtual string chatId { get; set; }

        /// <summary>
        /// Marks the segment as failed only when failure info is present. A null argument leaves
        /// isFailedSession, failureInfoReason and failureInfoStage as they were, so this method
        /// never clears a segment that is already marked failed.
        /// </summary>
        public virtual void Populate(CallSessionWithSegments.FailureInfo failureInfo)
        {
            if (failureInfo == null)
                return;
            isFailedSession = 1;
            failureInfoReason = failureInfo.reason;
            // intEnumParser turns the stage text into an int, with FailureStage.Unknown passed as
            // its default value.
            failureInfoStage = failureInfo.stage.intEnumParser<FailureStage>(FailureStage.Unknown, true);
        }

        /// <summary>
        /// Copies the device block into the _clr fields when isCaller is true and into the _cle
        /// fields otherwise. Both branches copy the same twenty-one source members, so they must be
        /// changed together. A null device changes nothing, which lets values from an earlier call
        /// survive.
        /// </summary>
        public virtual void Populate(CallSessionWithSegments.Device device, bool isCaller)
        {
            if (device == null)
                return;
            if (isCaller)
            {
                captureDeviceName_clr = device.captureDeviceName;
                captureDeviceDriver_clr = device.captureDeviceDriver;
                renderDeviceName_clr = device.renderDeviceName;
                renderDeviceDriver_clr = device.renderDeviceDriver;
                sentSignalLevel_clr = device.sentSignalLevel;
                receivedSignalLevel_clr = device.receivedSignalLevel;
                sentNoiseLevel_clr = device.sentNoiseLevel;
                receivedNoiseLevel_clr = device.receivedNoiseLevel;
                howlingEventCount_clr = device.howlingEventCount;
                initialSignalLevelRootMeanSquare_clr = device.initialSignalLevelRootMeanSquare;
                cpuInsufficentEventRatio_clr = device.cpuInsufficentEventRatio;
                renderNotFunctioningEventRatio_clr = device.renderNotFunctioningEventRatio;
                captureNotFunctioningEventRatio_clr = device.captureNotFunctioningEventRatio;
                deviceGlitchEventRatio_clr = device.deviceGlitchEventRatio;
                lowSpeechToNoiseEventRatio_clr = device.lowSpeechToNoiseEventRatio;
                lowSpeechLevelEventRatio_clr = device.lowSpeechLevelEventRatio;
                deviceClippingEventRatio_clr = device.deviceClippingEventRatio;
                renderZeroVolumeEventRatio_clr = device.renderZeroVolumeEventRatio;
                renderMuteEventRatio_clr = device.renderMuteEventRatio;
                micGlitchRate_clr = device.micGlitchRate;
                speakerGlitchRate_clr = device.speakerGlitchRate;
            }
            else
            {
                captureDeviceName_cle = device.captureDeviceName;
                captureDeviceDriver_cle = device.captureDeviceDriver;
                renderDeviceName_cle = device.renderDeviceName;
                renderDeviceDriver_cle = device.renderDeviceDriver;
                sentSignalLevel_cle = device.sentSignalLevel;
                receivedSignalLevel_cle = device.receivedSignalLevel;
                sentNoiseLevel_cle = device.sentNoiseLevel;
                receivedNoiseLevel_cle = device.receivedNoiseLevel;
                howlingEventCount_cle = device.howlingEventCount;
                initialSignalLevelRootMeanSquare_cle = device.initialSignalLevelRootMeanSquare;
                cpuInsufficentEventRatio_cle = device.cpuInsufficentEventRatio;
                renderNotFunctioningEventRatio_cle = device.renderNotFunctioningEventRatio;
                captureNotFunctioningEventRatio_cle = device.captureNotFunctioningEventRatio;
                deviceGlitchEventRatio_cle = device.deviceGlitchEventRatio;
                lowSpeechToNoiseEventRatio_cle = device.lowSpeechToNoiseEventRatio;
                lowSpeechLevelEventRatio_cle = device.lowSpeechLevelEventRatio;
                deviceClippingEventRatio_cle = device.deviceClippingEventRatio;
                renderZeroVolumeEventRatio_cle = device.renderZeroVolumeEventRatio;
                renderMuteEventRatio_cle = device.renderMuteEventRatio;
                micGlitchRate_cle = device.micGlitchRate;
                speakerGlitchRate_cle = device.speakerGlitchRate;
            }
        }

        /// <summary>
        /// Uses the same split as the device overload: isCaller selects the _clr or _cle fields,
        /// and a null network is a no-op. Strings and numbers are copied as they are. Connection
        /// type, wifi band, radio type and transport protocol become ints through intEnumParser,
        /// each with its own Unknown member as the default.
        /// </summary>
        public virtual void Populate(CallSessionWithSegments.Network network, bool isCaller)
        {
            if (network == null)
                return;
            if (isCaller)
            {
                ipAddress_clr = network.ipAddress;
                subnet_clr = network.subnet;
                connectionType_clr = network.connectionType.intEnumParser<NetworkConnectionType>(NetworkConnectionType.Unknown, true);
                reflexiveIPAddress_clr = network.reflexiveIPAddress;
                relayIPAddress_clr = network.relayIPAddress;
                macAddress_clr = network.macAddress;
                wifiVendorDriver_clr = network.wifiVendorDriver;
                wifiVendorDriverVersion_clr = network.wifiVendorDriverVersion;
                wifiMicrosoftDriver_clr = network.wifiMicrosoftDriver;
                wifiMicrosoftDriverVersion_clr = network.wifiMicrosoftDriverVersion;
                basicServiceSetIdentifier_clr = network.basicServiceSetIdentifier;
                wifiBand_clr = network.wifiBand.intEnumParser<WifiBand>(WifiBand.Unknown, true);
                wifiRadioType_clr = network.wifiRadioType.intEnumParser<WifiRadioType>(WifiRadioType.Unknown, true);
                networkTransportProtocol_clr = network.networkTransportProtocol.intEnumParser<NetworkTransportProtocol>(NetworkTransportProtocol.Unknown, true);
                dnsSuffix_clr = network.dnsSuffix;
                linkSpeed_clr = network.linkSpeed;
                port_clr = network.port;
                relayPort_clr = network.relayPort;
                wifiSignalStrength_clr = network.wifiSignalStrength;
                wifiBatteryCharge_clr = network.wifiBatteryCharge;
                wifiChannel_clr = network.wifiChannel;
                sentQualityEventRatio_clr = network.sentQualityEventRatio;
                receivedQualityEventRatio_clr = network.receivedQualityEventRatio;
                delayEventRatio_clr = network.delayEventRatio;
                bandwidthLowEventRatio_clr = network.bandwidthLowEventRatio;
                // The null-conditional call leaves traceRouteAsString_clr null when there are no
                // hops instead of calling ToJsonString on a null list.
                traceRouteAsString_clr = network.traceRouteHops?.ToJsonString(true);
            }
            else
            {
                ipAddress_cle = network.ipAddress;
                subnet_cle = network.subnet;
                connectionType_cle = network.connectionType.intEnumParser<NetworkConnectionType>(NetworkConnectionType.Unknown, true);
                reflexiveIPAddress_cle = network.reflexiveIPAddress;
                relayIPAddress_cle = network.relayIPAddress;
                macAddress_cle = network.macAddress;
                wifiVendorDriver_cle = network.wifiVendorDriver;
                wifiVendorDriverVersion_cle = network.wifiVendorDriverVersion;
                wifiMicrosoftDriver_cle = network.wifiMicrosoftDriver;
                wifiMicrosoftDriverVersion_cle = network.wifiMicrosoftDriverVersion;
                basicServiceSetIdentifier_cle = network.basicServiceSetIdentifier;
                wifiBand_cle = network.wifiBand.intEnumParser<WifiBand>(WifiBand.Unknown, true);
                wifiRadioType_cle = network.wifiRadioType.intEnumParser<WifiRadioType>(WifiRadioType.Unknown, true);
                networkTransportProtocol_cle = network.networkTransportProtocol.intEnumParser<NetworkTransportProtocol>(NetworkTransportProtocol.Unknown, true);
                dnsSuffix_cle = network.dnsSuffix;
                linkSpeed_cle = network.linkSpeed;
                port_cle = network.port;
                relayPort_cle = network.relayPort;
                wifiSignalStrength_cle = network.wifiSignalStrength;
                wifiBatteryCharge_cle = network.wifiBatteryCharge;
                wifiChannel_cle = network.wifiChannel;
                sentQualityEventRatio_cle = network.sentQualityEventRatio;
                receivedQualityEventRatio_cle = network.receivedQualityEventRatio;
                delayEventRatio_cle = network.delayEventRatio;
                bandwidthLowEventRatio_cle = network.bandwidthLowEventRatio;
                traceRouteAsString_cle = network.traceRouteHops?.ToJsonString(true);
            }
        }

        /// <summary>
        /// Unlike the other overloads, this one takes no flag, because the stream's own direction
        /// picks the field group. A null stream is a no-op. Filling both groups takes two calls,
        /// one per direction, and a later stream with the same direction overwrites the earlier
        /// one's values.
        /// </summary>
        public virtual void Populate(CallSessionWithSegments.AVStream stream)
        {
            if (stream == null)
                return;
            // Only CallerToCallee goes to the _clr_cle fields. Every other direction value,
            // whatever it is, lands in the _cle_clr branch.
            if (stream.streamDirection == MediaStreamDirection.CallerToCallee)
            {
                streamEndDateTime_clr_cle = stream.endDateTime;
                streamStartDateTime_clr_cle = stream.startDateTime;
                streamId_clr_cle = stream.streamId;
                packetUtilization_clr_cle = stream.packetUtilization;
                averageBandwidthEstimate_clr_cle = stream.averageBandwidthEstimate;
                // Jitter and round-trip values pass through PeriodPatternUtil.ConvertToMilliSec1
                // before they are stored. The loss, ratio, frame-rate and bypass values that
                // follow are copied unchanged.
                averageJitter_clr_cle = PeriodPatternUtil.ConvertToMilliSec1(stream.averageJitter);
                maxJitter_clr_cle = PeriodPatternUtil.ConvertToMilliSec1(stream.maxJitter);
                averageRoundTripTime_clr_cle = PeriodPatternUtil.ConvertToMilliSec1(stream.averageRoundTripTime);
                maxRoundTripTime_clr_cle = PeriodPatternUtil.ConvertToMilliSec1(stream.maxRoundTripTime);
                averageAudioNetworkJitter_clr_cle = PeriodPatternUtil.ConvertToMilliSec1(stream.averageAudioNetworkJitter);
                maxAudioNetworkJitter_clr_cle = PeriodPatternUtil.ConvertToMilliSec1(stream.maxAudioNetworkJitter);
                averageAudioDegradation_clr_cle = stream.averageAudioDegradation;
                averagePacketLossRate_clr_cle = stream.averagePacketLossRate;
                maxPacketLossRate_clr_cle = stream.maxPacketLossRate;
                averageRatioOfConcealedSamples_clr_cle = stream.averageRatioOfConcealedSamples;
                maxRatioOfConcealedSamples_clr_cle = stream.maxRatioOfConcealedSamples;
                averageReceivedFrameRate_clr_cle = stream.averageReceivedFrameRate;
                averageVideoFrameLossPercentage_clr_cle = stream.averageVideoFrameLossPercentage;
                lowFrameRateRatio_clr_cle = stream.lowFrameRateRatio;
                averageVideoPacketLossRate_clr_cle = stream.averageVideoPacketLossRate;
                averageVideoFrameRate_clr_cle = stream.averageVideoFrameRate;
                lowVideoProcessingCapabilityRatio_clr_cle = stream.lowVideoProcessingCapabilityRatio;
                postForwardErrorCorrectionPacketLossRate_clr_cle = stream.postForwardErrorCorrectionPacketLossRate;
                wasMediaBypassed_clr_cle = stream.wasMediaBypassed;
                // Codec text becomes an int through intEnumParser, with AudioCodec.Unknown or
                // VideoCodec.Unknown passed as the default.
                audioCodec_clr_cle =  stream.audioCodec.intEnumParser<AudioCodec>(AudioCodec.Unknown, true);
                videoCodec_clr_cle =  stream.videoCodec.intEnumParser<VideoCodec>(VideoCodec.Unknown, true);
            }
            else
            {
                streamEndDateTime_cle_clr = stream.endDateTime;
                streamStartDateTime_cle_clr = stream.startDateTime;
                streamId_cle_clr = stream.streamId;
                packetUtilization_cle_clr = stream.packetUtilization;
                averageBandwidthEstimate_cle_clr = stream.averageBandwidthEstimate;
                averageJitter_cle_clr = PeriodPatternUtil.ConvertToMilliSec1(stream.averageJitter);
                maxJitter_cle_clr = PeriodPatternUtil.ConvertToMilliSec1(stream.maxJitter);
                averageRoundTripTime_cle_clr = PeriodPatternUtil.ConvertToMilliSec1(stream.averageRoundTripTime);
                maxRoundTripTime_cle_clr = PeriodPatternUtil.ConvertToMilliSec1(stream.maxRoundTripTime);
                averageAudioNetworkJitter_cle_clr = PeriodPatternUtil.ConvertToMilliSec1(stream.averageAudioNetworkJitter);
                maxAudioNetworkJitter_cle_clr = PeriodPatternUtil.ConvertToMilliSec1(stream.maxAudioNetworkJitter);
                averageAudioDegradation_cle_clr = stream.averageAudioDegradation;
                averagePacketLossRate_cle_clr = stream.averagePacketLossRate;
                maxPacketLossRate_cle_clr = stream.maxPacketLossRate;
                averageRatioOfConcealedSamples_cle_clr = stream.averageRatioOfConcealedSamples;
                maxRatioOfConcealedSamples_cle_clr = stream.maxRatioOfConcealedSamples;
                averageReceivedFrameRate_cle_clr = stream.averageReceivedFrameRate;
                averageVideoFrameLossPercentage_cle_clr = stream.averageVideoFrameLossPercentage;
                lowFrameRateRatio_cle_clr = stream.lowFrameRateRatio;
                averageVideoPacketLossRate_cle_clr = stream.averageVideoPacketLossRate;
                averageVideoFrameRate_cle_clr = stream.averageVideoFrameRate;
                lowVideoProcessingCapabilityRatio_cle_clr = stream.lowVideoProcessingCapabilityRatio;
                postForwardErrorCorrectionPacketLossRate_cle_clr = stream.postForwardErrorCorrectionPacketLossRate;
                wasMediaBypassed_cle_clr = stream.wasMediaBypassed;
                audioCodec_cle_clr =  stream.audioCodec.intEnumParser<AudioCodec>(AudioCodec.Unknown, true);
                videoCodec_cle_clr =  stream.videoCodec.intEnumParser<VideoCodec>(VideoCodec.Unknown, true);
            }
        }

        /// <summary>
        /// Fills one party's agent, feedback and identity fields. The parameter is named caller,
        /// but isCaller decides which side is written. The method returns with nothing changed when
        /// the endpoint or its associatedIdentity is null, so an endpoint that has a user agent but
        /// no identity records no agent data either.
        /// </summary>
        public virtual void Populate(CallSessionWithSegments.EndPoint caller, bool isCaller)
        {
            if (caller == null || caller.associatedIdentity == null)
                return;
            if (isCaller)
            {
                // Agent fields are set only when userAgent exists. Feedback and identity are still
                // processed when it is missing.
                if (caller.userAgent != null)
                {
                    callerAgentHeadervalue = caller.userAgent.headerValue;
                    callerAgentApplicationVersion = caller.userAgent.applicationVersion;
                    callerAgentProductfamily = caller.userAgent.productFamily.intEnumParser<ProductFamily>(ProductFamily.Unknown, true);
                    callerAgentPlatform = caller.userAgent.platform;
                    callerAgentPlatformInt = caller.userAgent.platform.intEnumParser<ClientPlatform>(ClientPlatform.Unknown, true);
                    callerServiceAgentRole = caller.userAgent.role.intEnumParser<ServiceRole>(ServiceRole.Unknown, true);
                }

                // When feedback is missing, the null-conditional chain yields null and ?? 0 turns
                // it into 0. For example, no feedback gives a rating of 0, and the next lines then
                // set isFeedBackAvailable_clr to 0.
                callerFeedbackRating = caller.feedback?.rating.intEnumParser<UserFeedbackRating>(UserFeedbackRating.UnKnown, true) ?? 0;
                callerFeedbackText = caller.feedback?.text;
                callerFeedbacktoken = caller.feedback?.tokens.ToJsonString(true);
                // Ratings 0 and 1 both count as no feedback available. For example, a rating
                // parsed to 3 gives 1.
                isFeedBackAvailable_clr = callerFeedbackRating == 0 || callerFeedbackRating == 1 ? 0 : 1;
                // Must run after tenantId is set, because PopulateCallerIdentity compares the
                // caller's tenant with tenantIdGuid.
                PopulateCallerIdentity(caller.associatedIdentity);

                // The OdataType text is matched by substring with string.Contains, which is
                // ordinal and case-sensitive. Each check is independent, and a null userAgent or
                // OdataType makes ?? false skip it. Nothing here resets a flag to false.
                if(caller.userAgent?.OdataType?.Contains("clientUserAgent") ?? false)
                {
                    isCallerIsClientAgent = true;
                }

                if(caller.userAgent?.OdataType?.Contains("serviceUserAgent") ?? false)
                {
                    isCallerIsServiceAgent = true;
                }
            }
            else
            {
                // Mirrors the caller branch field for field, writing the callee and _cle members
                // and calling PopulateCalleeIdentity instead.
                if (caller.userAgent != null)
                {
                    calleeAgentHeadervalue = caller.userAgent.headerValue;
                    calleeAgentApplicationVersion = caller.userAgent.applicationVersion;
                    calleeAgentProductfamily = caller.userAgent.productFamily.intEnumParser<ProductFamily>(ProductFamily.Unknown, true);
                    calleeAgentPlatform = caller.userAgent.platform;
                    calleeAgentPlatformInt = caller.userAgent.platform.intEnumParser<ClientPlatform>(ClientPlatform.Unknown, true);
                    calleeServiceAgentRole = caller.userAgent.role.intEnumParser<ServiceRole>(ServiceRole.Unknown, true);
                }

                calleeFeedbackRating = caller.feedback?.rating.intEnumParser<UserFeedbackRating>(UserFeedbackRating.UnKnown, true) ?? 0;
                calleeFeedbackText = caller.feedback?.text;
                calleeFeedbacktoken = caller.feedback?.tokens.ToJsonString(true);
                isFeedBackAvailable_cle = calleeFeedbackRating == 0 || calleeFeedbackRating == 1 ? 0 : 1;
                PopulateCalleeIdentity(caller.associatedIdentity);

                if(caller.userAgent?.OdataType?.Contains("clientUserAgent") ?? false)
                {
                    isCalleeIsClientAgent = true;
                }

                if(caller.userAgent?.OdataType?.Contains("serviceUserAgent") ?? false)
                {
                    isCalleeIsServiceAgent = true;
                }
            }
        }

        /// <summary>
        /// Copies the identity into the callee fields and classifies its tenant against
        /// tenantIdGuid. The identity must not be null, since this method does not check it;
        /// Populate with an endpoint screens it before calling. identityType is stored through a
        /// plain int cast.
        /// </summary>
        public virtual void PopulateCalleeIdentity(CallSessionWithSegments.UserIdentity idenity)
        {
            calleeId = idenity.id;
            calleeDisplayName = idenity.displayName;
            calleeTenantIdString = idenity.tenantId;
            calleeUserType = (int)idenity.identityType;
            // When the tenant string is null, empty or not a GUID, TryParse returns false.
            // calleeTenantId, calleeTenantDomainName, iscalleeisExternal and
            // calleeUserIdentityType are then all left untouched.
            bool calleeTenantValid = Guid.TryParse(calleeTenantIdString, out Guid calleeTenantGuid);
            if (calleeTenantValid)
            {
                // A tenant id that the cache does not know is stored as -99 rather than 0. This
                // keeps it apart from an unset tenant. A malformed or empty string is treated as
                // no tenant id.
                calleeTenantId = ScopeInfoCache<TenantInfo>.HasScopeGuid(calleeTenantGuid)
                    ? ScopeInfoCache<TenantInfo>.GetScopeId(calleeTenantGuid, false)
                    : -99;
                calleeTenantDomainName = idenity.GetUserDomainName();
            }
            // Example: with tenantId resolving to GUID A, a callee tenant string for GUID B gives
            // iscalleeisExternal 1 and calleeUserIdentityType 0, while one for GUID A gives
            // calleeUserIdentityType 1 and leaves iscalleeisExternal unchanged. A valid GUID that
            // is missing from the cache is still compared here, even though calleeTenantId was set
            // to -99.
            if (calleeTenantValid && tenantIdGuid != calleeTenantGuid)
            {
                iscalleeisExternal = 1;
                calleeUserIdentityType = 0;
            }
            else if (calleeTenantValid)
                calleeUserIdentityType = 1;
        }

        /// <summary>
        /// Caller counterpart of PopulateCalleeIdentity, with the same tenant rules plus an attempt
        /// to read callerId as a GUID. The identity must be non-null, which Populate with an
        /// endpoint ensures before calling.
        /// </summary>
        public virtual void PopulateCallerIdentity(CallSessionWithSegments.UserIdentity identity)
        {
            callerId = identity.id;
            // new Guid throws on text that is not a GUID or is null, and ExceptionUtil.Try is
            // given Guid.Empty as the value to use instead. A non-GUID caller id therefore stores
            // Guid.Empty.
            callerUserGuid = ExceptionUtil.Try(() => new Guid(callerId), Guid.Empty);
            callerDisplayName = identity.displayName;
            callerTenantIdString = identity.tenantId;
            callerUserType = (int)identity.identityType;
            // Uses the same parse gate as the callee side: an unparseable tenant string leaves
            // every tenant-derived caller field unchanged.
            bool callerTenantValid = Guid.TryParse(callerTenantIdString, out Guid callerTenantGuid);
            if (callerTenantValid)
            {
                // The caller side uses the same lookup. Tenants missing from the cache map to -99,
                // and an unparseable tenant string is treated as no tenant id.
                callerTenantId = ScopeInfoCache<TenantInfo>.HasScopeGuid(callerTenantGuid)
                    ? ScopeInfoCache<TenantInfo>.GetScopeId(callerTenantGuid, false)
                    : -99;
                callerTenantDomainName = identity.GetUserDomainName();
            }
            // A parsed tenant GUID that differs from tenantIdGuid marks the caller external. A
            // matching GUID sets callerUserIdentityType to 1 without clearing iscallerisExternal.
            if (callerTenantValid && tenantIdGuid != callerTenantGuid)
            {
                iscallerisExternal = 1;
                callerUserIdentityType = 0;
            }
            else if (callerTenantValid)
                callerUserIdentityType = 1;
        }

        /// <summary>
        /// The name comes from the static CallSegmentMap.tableName, so every instance reports the
        /// same table.
        /// </summary>
        public virtual string GetTableName()
        {
            return CallSegmentMap.tableName;
        }

        /// <summary>
        /// Two segments are equal when their nine identifying fields match, and every measurement,
        /// agent, feedback and identity field is ignored. Only null is screened; any other argument
        /// is cast straight to CallSegment. Strings compare by value, and nullable fields match
        /// when both are null.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;
            CallSegment input = (CallSegment)obj;
            if (
                this.tenantId == input.tenantId &&
                this.callId == input.callId &&
                this.version == input.version &&
                this.sessionId == input.sessionId &&
                this.segmentId == input.segmentId &&
                this.callType == input.callType &&
                this.mediaLabel == input.mediaLabel &&
                this.startDateTime == input.startDateTime &&
                this.endDateTime == input.endDateTime
                )
                return true;
            else
                return false;
        }
        /// <summary>
        /// Joins the same nine fields with a pipe and hashes the resulting string, so objects that
        /// are equal under Equals get equal hashes. The field order differs from Equals but is
        /// fixed, which is all that consistency needs. Null values format as empty text, so
        /// tenantId 5, callId "a" and a null version start the string as 5|a||. String hash codes
        /// in .NET Core vary between processes, so this value must not be stored.
        /// </summary>
        public override int GetHashCode()
        {
            return ($"{this.tenantId}|{this.callId}|{this.version}|{this.callType}|{this.sessionId}|{this.segmentId}|{this.mediaLabel}|{this.startDateTime}|{this.endDateTime}").GetHashCode();
        }
    }
}
