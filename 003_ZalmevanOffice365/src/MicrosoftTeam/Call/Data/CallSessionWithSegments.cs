/*
 * Describes one session of a call record as Newtonsoft deserializes it from JSON: the session, its
 * segments, and under each segment the media, network, device and stream quality figures. Sessions
 * and segments share the EndPoint shape. CallRecord1.HandleDeprecation turns an endpoint's
 * obsolete identity set into associatedIdentity, and the endpoint's user agent type decides
 * whether CallRecord1 may add it as a participant. Every numeric and boolean field except
 * streamDirection is nullable, so absent JSON values stay null instead of becoming zero or false.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Newtonsoft.Json;

namespace Zalmevan.Office365.MicrosoftTeam.Call.Data
{
	/// <summary>
	/// Top-level session. Its start and end are nullable here, unlike the DateTime fields on
	/// CallRecord1.
	/// </summary>
	public class CallSessionWithSegments
	{
		public virtual string id { get; set; }
		public virtual List<string> modalities { get; set; }
		public virtual DateTime? startDateTime { get; set; }
		public virtual DateTime? endDateTime { get; set; }
		public virtual FailureInfo failureInfo { get; set; }
		public virtual EndPoint caller { get; set; }
		public virtual EndPoint callee { get; set; }
		public virtual List<Segment> segments { get; set; }


		/// <summary>
		/// Participant feedback on an endpoint. tokens is typed object, so whatever JSON shape
		/// arrives binds without a fixed type.
		/// </summary>
		public class Feedback
		{
			public virtual string rating { get; set; }

			public virtual string text { get; set; }

			public virtual object tokens { get; set; }
		}

		/// <summary>
		/// Named feedback flags, each nullable so that an absent flag stays distinct from false.
		/// </summary>
		public class Tokens
		{
			public virtual bool? NoSound { get; set; }
			public virtual bool? OtherNoSound { get; set; }
			public virtual bool? Echo { get; set; }
			public virtual bool? Noisy { get; set; }
			public virtual bool? LowVolume { get; set; }
			public virtual bool? Stopped { get; set; }
			public virtual bool? DistortedSound { get; set; }
			public virtual bool? Interruptions { get; set; }
		}

		/// <summary>
		/// Stage and reason of a failure, kept as the payload's strings.
		/// </summary>
		public class FailureInfo
		{
			public virtual string stage { get; set; }
			public virtual string reason { get; set; }
		}

		/// <summary>
		/// Repeats the session's caller and callee pair and adds per-media details.
		/// HandleDeprecation fills these endpoints' associatedIdentity but never adds them as
		/// participants.
		/// </summary>
		public class Segment
		{
			public virtual string id { get; set; }
			public virtual DateTime? startDateTime { get; set; }
			public virtual DateTime? endDateTime { get; set; }
			public virtual FailureInfo failureInfo { get; set; }
			public virtual EndPoint caller { get; set; }
			public virtual EndPoint callee { get; set; }
			public virtual List<Media> media { get; set; }
		}

		/// <summary>
		/// One media line of a segment, with separate network and device data for the caller side
		/// and the callee side.
		/// </summary>
		public class Media
		{
			public virtual string label { get; set; }
			public virtual Network callerNetwork { get; set; }
			public virtual Network calleeNetwork { get; set; }
			public virtual Device callerDevice { get; set; }
			public virtual Device calleeDevice { get; set; }
			public virtual List<AVStream> streams { get; set; }
			public virtual int? quality { get; set; }
		}

		/// <summary>
		/// Per-stream quality figures for one direction of a media line.
		/// </summary>
		public class AVStream
		{
			public virtual DateTime? endDateTime { get; set; }
			public virtual DateTime? startDateTime { get; set; }
			public virtual string streamId { get; set; }
			/// <summary>
			/// Not nullable, so a missing direction leaves the enum's default value.
			/// </summary>
			public virtual MediaStreamDirection streamDirection { get; set; }
			public virtual long? packetUtilization { get; set; }
			public virtual long? averageBandwidthEstimate { get; set; }

			/// <summary>
			/// Jitter and round-trip values stay as the raw payload strings and are not parsed
			/// here, unlike the numeric rates that follow.
			/// </summary>
			public virtual string averageJitter { get; set; }
			public virtual string maxJitter { get; set; }
			public virtual string averageRoundTripTime { get; set; }
			public virtual string maxRoundTripTime { get; set; }
			public virtual string averageAudioNetworkJitter { get; set; }
			public virtual string maxAudioNetworkJitter { get; set; }
			public virtual double? averageAudioDegradation { get; set; }
			public virtual double? averagePacketLossRate { get; set; }
			public virtual double? maxPacketLossRate { get; set; }
			public virtual double? averageRatioOfConcealedSamples { get; set; }
			public virtual double? maxRatioOfConcealedSamples { get; set; }
			public virtual double? averageReceivedFrameRate { get; set; }
			public virtual double? averageVideoFrameLossPercentage { get; set; }
			public virtual double? lowFrameRateRatio { get; set; }
			public virtual double? averageVideoPacketLossRate { get; set; }
			public virtual double? averageVideoFrameRate { get; set; }
			public virtual double? lowVideoProcessingCapabilityRatio { get; set; }
			public virtual double? postForwardErrorCorrectionPacketLossRate { get; set; }
			public virtual bool? wasMediaBypassed { get; set; }

			public virtual string audioCodec { get; set; }
			public virtual string videoCodec { get; set; }
		}

		/// <summary>
		/// Device figures for one side. Counts and levels are int? and event ratios are double?.
		/// </summary>
		public class Device
		{
			public virtual string captureDeviceName { get; set; }
			public virtual string captureDeviceDriver { get; set; }
			public virtual string renderDeviceName { get; set; }
			public virtual string renderDeviceDriver { get; set; }
			public virtual int? sentSignalLevel { get; set; }
			public virtual int? receivedSignalLevel { get; set; }
			public virtual int? sentNoiseLevel { get; set; }
			public virtual int? receivedNoiseLevel { get; set; }
			public virtual int? howlingEventCount { get; set; }
			public virtual double? initialSignalLevelRootMeanSquare { get; set; }
			public virtual double? cpuInsufficentEventRatio { get; set; }
			public virtual double? renderNotFunctioningEventRatio { get; set; }
			public virtual double? captureNotFunctioningEventRatio { get; set; }
			public virtual double? deviceGlitchEventRatio { get; set; }
			public virtual double? lowSpeechToNoiseEventRatio { get; set; }
			public virtual double? lowSpeechLevelEventRatio { get; set; }
			public virtual double? deviceClippingEventRatio { get; set; }
			public virtual double? renderZeroVolumeEventRatio { get; set; }
			public virtual double? renderMuteEventRatio { get; set; }
			public virtual double? micGlitchRate { get; set; }
			public virtual double? speakerGlitchRate { get; set; }
		}

		/// <summary>
		/// Network figures for one side, from addresses and Wi-Fi details to quality event ratios
		/// and the trace route.
		/// </summary>
		public class Network
		{
			public virtual string ipAddress { get; set; }
			public virtual string subnet { get; set; }
			public virtual string connectionType { get; set; }
			public virtual string reflexiveIPAddress { get; set; }
			public virtual string relayIPAddress { get; set; }
			public virtual string macAddress { get; set; }
			public virtual string wifiVendorDriver { get; set; }
			public virtual string wifiVendorDriverVersion { get; set; }
			public virtual string wifiMicrosoftDriver { get; set; }
			public virtual string wifiMicrosoftDriverVersion { get; set; }
			public virtual string basicServiceSetIdentifier { get; set; }
			public virtual string wifiBand { get; set; }
			public virtual string wifiRadioType { get; set; }
			public virtual string networkTransportProtocol { get; set; }
			public virtual string dnsSuffix { get; set; }
			public virtual long? linkSpeed { get; set; }
			public virtual int? port { get; set; }
			public virtual int? relayPort { get; set; }
			public virtual int? wifiSignalStrength { get; set; }
			public virtual int? wifiBatteryCharge { get; set; }
			public virtual int? wifiChannel { get; set; }
			public virtual double? sentQualityEventRatio { get; set; }
			public virtual double? receivedQualityEventRatio { get; set; }
			public virtual double? delayEventRatio { get; set; }
			public virtual double? bandwidthLowEventRatio { get; set; }
			public virtual IEnumerable<TraceRouteHop> traceRouteHops { get; set; }
		}

		/// <summary>
		/// One hop of a trace route. Unlike the other types here, its properties are not virtual,
		/// and AdditionalData holds extra key/value data.
		/// </summary>
		public class TraceRouteHop
		{
			public int? hopCount { get; set; }
			public string ipAddress { get; set; }
			public string roundTripTime { get; set; }
			public IDictionary<string, object> AdditionalData { get; set; }
			public string ODataType { get; set; }
		}

		/// <summary>
		/// One end of a session or segment. CallRecord1 reads userAgent.OdataType to pick out
		/// client endpoints.
		/// </summary>
		public class EndPoint
		{
			public virtual string name { get; set; }
			public virtual int? cpuProcessorSpeedInMhz { get; set; }
			public virtual string cpuName { get; set; }
			public virtual int? cpuCoresCount { get; set; }
			public virtual UserAgent userAgent { get; set; }
			/// <summary>
			/// Legacy identity set. HandleDeprecation still reads it to build associatedIdentity
			/// when that is missing.
			/// </summary>
			[Obsolete("Deprecated")]
			public virtual CallRecord1.IdentitySet identity { get; set; }
			public virtual UserIdentity associatedIdentity { get; set; }
			public virtual Feedback feedback { get; set; }
		}

		/// <summary>
		/// Flattened identity on an endpoint. As an Identity it also gets IsExternal and IsGuest,
		/// and CallRecord1 wraps it as the user entry of a new IdentitySet.
		/// </summary>
		public class UserIdentity : CallRecord1.Identity
		{
			public override string userPrincipalName { get; set; }
			public virtual string ipAddress { get; set; }
			/// <summary>
			/// Defaults to user. The copying constructor replaces it with the type read from the
			/// identity set's attribute.
			/// </summary>
			public CallEntityIdentity identityType = CallEntityIdentity.user;
			public UserIdentity()
			{

			}
			/// <summary>
			/// Copies only id, displayName, userPrincipalName and tenantId, leaving registrantId,
			/// thumbnails and ipAddress unset. The identity argument is dereferenced, so it must
			/// not be null.
			/// </summary>
			public UserIdentity(CallRecord1.Identity identity, CallEntityIdentity callEntityIdentity)
			{
				id = identity.id;
				displayName = identity.displayName;
				userPrincipalName = identity.userPrincipalName;
				tenantId = identity.tenantId;
				identityType = callEntityIdentity;
			}
			/// <summary>
			/// Does the same domain extraction as IdentitySet.GetUserDomainName, but from this
			/// identity's own UPN.
			/// </summary>
			public virtual string GetUserDomainName()
			{
				if (userPrincipalName != null)
					return ExceptionUtil.JustTry(() => userPrincipalName.GetDomainNameFromEmail());
				return null;
			}

		}

		public class UserAgent
		{
			[JsonProperty("@odata.type")]
			public virtual string OdataType { get; set; }
			public virtual string headerValue { get; set; }
			public virtual string applicationVersion { get; set; }
			public virtual string platform { get; set; }
			public virtual string productFamily { get; set; }
			public virtual string role { get; set; }
			public virtual string AzureADAppId { get; set; }
			public virtual string CommunicationServiceId { get; set; }

		}
	}
}
