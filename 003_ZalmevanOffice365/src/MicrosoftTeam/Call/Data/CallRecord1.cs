/*
 * Holds one deserialized call record and normalizes it after it arrives. HandleDeprecation
 * rebuilds the v2 organizer and participant lists from the legacy identity sets and fills each
 * session and segment endpoint's associatedIdentity. CacheOrganizer, GetCallType and the id
 * getters then read organizer_v2 and participants_v2. An identity set is resolved by reflection,
 * which picks the first populated Identity property and, for the type, the IdentityTypeAttribute
 * on that property. Call type, meeting, channel and chat ids all come from the path segments of
 * joinWebUrl, and tenant checks compare against the tenant GUID held in ScopeInfoCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using System.Reflection;
using Zalmevan.Common.Utils;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Operations.Setup.Tenant;
using System.Web;
using Zalmevan.Office365.Operations.Sync;

namespace Zalmevan.Office365.MicrosoftTeam.Call.Data
{
	/// <summary>
	/// Root shape of a call record. The nested types describe who took part, and each IdentitySet
	/// property carries its identity kind as an attribute.
	/// </summary>
	public class CallRecord1
	{
		/// <summary>
		/// Pairs an identity set with a flat id, the shape used by the v2 organizer and participant
		/// lists.
		/// </summary>
		public class IdentitySetV2
		{
			public IdentitySetV2()
			{

			}
			public IdentitySetV2(string id, IdentitySet identity)
			{
				this.id = id;
				this.identity = identity;
			}
			public virtual string id { get; set; }
			public virtual IdentitySet identity { get; set; }

			/// <summary>
			/// Delegates to the static reflection lookup, which gives unKnown when no tagged
			/// property is set.
			/// </summary>
			public CallEntityIdentity GetIdentityType() => CallRecord1.GetIdentityType(identity);
		}

		/// <summary>
		/// Tags each Identity property of IdentitySet with the entity kind it represents.
		/// GetIdentityType reads the tag of the first populated property.
		/// </summary>
		public class IdentityTypeAttribute : System.Attribute
		{
			public CallEntityIdentity _identityType = CallEntityIdentity.unKnown;
			public IdentityTypeAttribute(CallEntityIdentity identityType)
			{
				_identityType = identityType;
			}
		}

		/// <summary>
		/// Mirrors the payload's identity set. The reflection lookups stop at the first non-null
		/// Identity property they meet, so a set with several filled properties yields just one of
		/// them.
		/// </summary>
		public class IdentitySet
		{
			[IdentityType(CallEntityIdentity.acsuser)]
			public virtual Identity acsUser { get; set; }
			[IdentityType(CallEntityIdentity.spooluser)]
			public virtual Identity spoolUser { get; set; }
			[IdentityType(CallEntityIdentity.phone)]
			public virtual Identity phone { get; set; }
			[IdentityType(CallEntityIdentity.guest)]
			public virtual Identity guest { get; set; }
			[IdentityType(CallEntityIdentity.encrypted)]
			public virtual Identity encrypted { get; set; }
			[IdentityType(CallEntityIdentity.onpremises)]
			public virtual Identity onPremises { get; set; }
			[IdentityType(CallEntityIdentity.acsapplicationinstance)]
			public virtual Identity acsApplicationInstance { get; set; }
			[IdentityType(CallEntityIdentity.spoolapplicationinstance)]
			public virtual Identity spoolApplicationInstance { get; set; }
			[IdentityType(CallEntityIdentity.applicationinstance)]
			public virtual Identity applicationInstance { get; set; }
			[IdentityType(CallEntityIdentity.application)]
			public virtual Identity application { get; set; }
			[IdentityType(CallEntityIdentity.device)]
			public virtual Identity device { get; set; }
			[IdentityType(CallEntityIdentity.user)]
			public virtual Identity user { get; set; }

			/// <summary>
			/// These flags are bool, not Identity, so the reflection lookups pass over them.
			/// </summary>
			public virtual bool isServiceUserAgent { get; set; }
			public virtual bool isClientUserAgent { get; set; }
			public Identity GetSingleIdentity() => CallRecord1.GetSingleIdentity(this);
			/// <summary>
			/// Takes the domain from the UPN of the single resolved identity. With no identity or
			/// no UPN the result is null and the extraction is never attempted.
			/// </summary>
			public virtual string GetUserDomainName()
			{
				string upn = this?.GetSingleIdentity()?.userPrincipalName;
				if (upn != null)
					return ExceptionUtil.JustTry(() => upn.GetDomainNameFromEmail());
				return null;
			}

		}

		/// <summary>
		/// One participant identity as sent in the payload. Its tenantId is compared as a string
		/// with the syncing tenant's GUID.
		/// </summary>
		public class Identity
		{
			public virtual string id { get; set; }
			public virtual string displayName { get; set; }
			public virtual object thumbnails { get; set; }
			public virtual string tenantId { get; set; }
			public virtual string registrantId { get; set; }
			public virtual string userPrincipalName { get; set; }

			/// <summary>
			/// External means a tenantId is present and differs from the tenant GUID cached for
			/// tenantIdInt. An identity with no tenantId counts as internal.
			/// </summary>
			internal bool IsExternal(int tenantIdInt)
			{
				if(tenantId != null)
				{
					var _tntGuid = ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantIdInt);
					// Guid.ToString yields the lowercase hyphenated form and the string comparison
					// is ordinal, so a tenantId in another casing or format also counts as
					// different.
					if (_tntGuid.ToString() != tenantId)
						return true;
					return false;
				}
				return false;
			}

			/// <summary>
			/// A guest needs three things: the identity's tenant equals the syncing tenant, its id
			/// parses as a GUID, and the UPN cached for that id contains #EXT# in any casing.
			/// Anything else returns false, including a non-GUID id.
			/// </summary>
			internal bool IsGuest(int tenantIdInt)
			{
				if(tenantId != null)
				{
					var _tntGuid = ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantIdInt);
					if (_tntGuid.ToString() == tenantId) // guests are inside our's organization
					{
						if (Guid.TryParse(id, out Guid _userIdGuid))
						{
							var _userUpn = UserIdCache.getUpn(tenantIdInt, _userIdGuid);
							// When the cache has no UPN for the id, the identity is not treated as a guest.
							if (_userUpn != null && _userUpn.Contains("#EXT#", StringComparison.OrdinalIgnoreCase)) // may be guest (or) external user
							{
								return true;
							}
						}
					}
					return false;
				}
				return false;
			}
		}

		public virtual string id { get; set; }
		public virtual int? version { get; set; }
		public virtual string type { get; set; }
		public virtual List<string> modalities { get; set; }
		public virtual DateTime lastModifiedDateTime { get; set; }
		public virtual DateTime startDateTime { get; set; }
		public virtual DateTime endDateTime { get; set; }
		public virtual string joinWebUrl { get; set; }

		public virtual IdentitySet organizer { get; set; }
		public virtual IdentitySetV2 organizer_v2 { get; set; }
		public virtual List<IdentitySet> participants { get; set; }
		/// <summary>
		/// Newtonsoft maps the OData paging key that sits beside the list onto this property. The
		/// same pattern repeats for participants_v2 and sessions.
		/// </summary>
		[JsonProperty("participants@odata.nextLink")]
		public virtual string participantsNextLink { get; set; }
		public virtual List<IdentitySetV2> participants_v2 { get; set; }
		[JsonProperty("participants_v2@odata.nextLink")]
		public virtual string participantsV2NextLink { get; set; }
		public virtual List<CallSessionWithSegments> sessions { get; set; }
		[JsonProperty("sessions@odata.nextLink")]
		public virtual string sessionsNextLink { get; set; }

		/// <summary>
		/// Organizer values copied out by CacheOrganizer. isExternalUserIsaCaller1 holds 1 for an
		/// external organizer and 0 otherwise.
		/// </summary>
		public virtual string organizerUserId1 { get; set; }
		public virtual string organizerUserTenantId1 { get; set; }
		public virtual int isExternalUserIsaCaller1 { get; set; }
		/// <summary>
		/// Reads organizer_v2 and its single identity, so it depends on both being present;
		/// HandleDeprecation supplies them for payloads that carry only organizer. The external
		/// check runs against the tenant GUID cached for tenantId.
		/// </summary>
		internal void CacheOrganizer(int tenantId)
		{
			// cache organizer details
			organizerUserId1 = organizer_v2.id;
			organizerUserTenantId1 = organizer_v2.identity.GetSingleIdentity().tenantId;
			isExternalUserIsaCaller1 = organizer_v2.identity.GetSingleIdentity().IsExternal(tenantId) ? 1 : 0;
		}
		/// <summary>
		/// Folds every modality string into one flags value by OR, starting from UnKnown. Each
		/// string goes through EnumParser with UnKnown as its fallback.
		/// </summary>
		public Modality GetModalities()
		{
			var _topLevelModalities = Modality.UnKnown;
			foreach (var _modality in modalities)
			{
				_topLevelModalities |= _modality.EnumParser(Modality.UnKnown);
			}
		
			return _topLevelModalities;
		}
		/// <summary>
		/// Ids of service-agent participants. GetCallType subtracts their count from
		/// participants_v2 before it treats a group call as peer-to-peer.
		/// </summary>
		public HashSet<string> serviceAgentUserIds = new HashSet<string>();

		/// <summary>
		/// Brings a record that has only the legacy fields up to the v2 shape, in place. Each step
		/// fills only what is null or missing. The steps run in a set order because later ones read
		/// what earlier ones built.
		/// </summary>
		public virtual void HandleDeprecation(Guid syncingTenant)
		{
			// organizer_v2 is built first because the session step below reads its tenant.
			if (organizer != null && organizer_v2 == null)
			{
				organizer_v2 = new IdentitySetV2(GetSingleIdentity(organizer).id, organizer);
			}

			// Each legacy set is wrapped with the id of its single resolved identity.
			if (participants != null && participants_v2 == null)  //client wont be having participants_v2
			{
				participants_v2 = new List<IdentitySetV2>();
				foreach (var participant in participants)
				{
					participants_v2.Add(new IdentitySetV2(GetSingleIdentity(participant).id, participant));
				}
			}
			// When both lists exist but the legacy one is longer, each legacy entry whose id is
			// missing from the v2 list is appended. For example, legacy ids a, b, c against v2 id
			// a appends b and c.
			if (participants != null && participants_v2 != null && participants.Count > participants_v2.Count)
			{
				foreach (var participant in participants)
				{
					if (participants_v2.Any(x => x.id == participant.GetSingleIdentity().id))// participants will be having serivceAgentIDs
						continue;
					participants_v2.Add(new IdentitySetV2(GetSingleIdentity(participant).id, participant));
				}
			}
			if (sessions != null)
			{
				// True when the tenant being synced is not the organizer's tenant, and only then
				// are endpoint users appended as participants. It reads organizer_v2, so it relies
				// on the organizer step above when the payload lacks it.
				bool shouldAppendEndpointParticipantV2 = syncingTenant.ToString() != organizer_v2.identity.GetSingleIdentity().tenantId;
				foreach (var session in sessions)
				{
					// Where associatedIdentity is still empty, fills it from the obsolete identity
					// set and records the type read from that set's attribute.
					if (session.caller?.identity != null && session.caller?.associatedIdentity == null)
					{
						session.caller.associatedIdentity = new CallSessionWithSegments.UserIdentity(session.caller.identity.GetSingleIdentity(), GetIdentityType(session.caller.identity));
					}
					if (session.callee?.identity != null && session.callee?.associatedIdentity == null)
					{
						session.callee.associatedIdentity = new CallSessionWithSegments.UserIdentity(session.callee.identity.GetSingleIdentity(), GetIdentityType(session.callee.identity));
					}

					// A caller is appended with its identity as the user entry only if it uses a
					// client user agent, is absent from participants_v2, and shares the
					// organizer's tenant. The callee block below applies the same rule.
					if (session.caller?.associatedIdentity != null && participants_v2 != null)
					{
						if (session.caller?.userAgent?.OdataType?.Contains("clientUserAgent") == true && !participants_v2.Any(x => x.id == session.caller?.associatedIdentity.id))
						{
							if (shouldAppendEndpointParticipantV2)
								if (organizer_v2.identity.GetSingleIdentity().tenantId == session.caller?.associatedIdentity?.tenantId)
								{
									participants_v2.Add(new IdentitySetV2(session.caller.associatedIdentity.id, new IdentitySet() { user = session.caller.associatedIdentity })); //This should not be synced , hack to populate participant.tenantDisplayName
								}
						}
					}
					if (session.callee?.associatedIdentity != null && participants_v2 != null)
					{
						if (session.callee?.userAgent?.OdataType?.Contains("clientUserAgent") == true && !participants_v2.Any(x => x.id == session.callee?.associatedIdentity.id))
						{
							if (shouldAppendEndpointParticipantV2)
								if (organizer_v2.identity.GetSingleIdentity().tenantId == session.callee?.associatedIdentity?.tenantId)
								{
									participants_v2.Add(new IdentitySetV2(session.callee.associatedIdentity.id, new IdentitySet() { user = session.callee.associatedIdentity })); //This should not be synced , hack to populate participant.tenantDisplayName
								}
						}
					}

					// Segment endpoints get the same associatedIdentity filling as session
					// endpoints but are never added to participants.
					if (session.segments != null)
					{
						foreach (var kv in session.segments)
						{
							if (kv.caller?.identity != null && kv.caller?.associatedIdentity == null)
							{
								kv.caller.associatedIdentity = new CallSessionWithSegments.UserIdentity(kv.caller.identity.GetSingleIdentity(), GetIdentityType(kv.caller.identity));
							}
							if (kv.callee?.identity != null && kv.callee?.associatedIdentity == null)
							{
								kv.callee.associatedIdentity = new CallSessionWithSegments.UserIdentity(kv.callee.identity.GetSingleIdentity(), GetIdentityType(kv.callee.identity));
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Starts from the payload's type string and refines it. A group call with a join URL
		/// becomes Meeting1 or ChannelMeeting1 from the URL path, and a remaining group call with
		/// exactly two non-service-agent participants becomes PeerToPeer.
		/// </summary>
		public virtual CallType GetCallType()
		{
			CallType callTypeEnumValue = type.EnumParser(CallType.Unknown); //1:1 call or Group call or peerToPeer
			if (callTypeEnumValue == CallType.GroupCall && joinWebUrl != null)//more than 2 participants
			{
				Uri teamJoinWebUrl = new Uri(joinWebUrl);

				// For a path like /l/meetup-join/<thread>/<number>, Uri.Segments is "/", "l/",
				// "meetup-join/", "<thread>/", "<number>". Index 3 is the thread and index 4 the
				// trailing number. A thread containing "meeting" gives Meeting1; otherwise a
				// trailing segment longer than three characters gives ChannelMeeting1.
				if (teamJoinWebUrl.Segments.Length > 3) //Meeting or Channel Meeting
				{
					//Meeting embedded in a channel too has channel meeting id in URL but #json_response from Microsoft Teams identifies this as Meeting
					if (teamJoinWebUrl.Segments[3].Contains("meeting")) callTypeEnumValue = CallType.Meeting1;
					else if (teamJoinWebUrl.Segments.Length > 4 && teamJoinWebUrl.Segments[4].Length > 3) callTypeEnumValue = CallType.ChannelMeeting1;
				}
			}
			if (callTypeEnumValue == CallType.GroupCall)
			{
				// Example: 4 entries in participants_v2 and 2 service-agent ids leaves 2, so the
				// result is PeerToPeer. With 5 entries and 2 ids it stays GroupCall. Meeting1 and
				// ChannelMeeting1 results skip this check.
				if (participants_v2.Count - serviceAgentUserIds.Count == 2)
					callTypeEnumValue = CallType.PeerToPeer;
			}
			return callTypeEnumValue;
		}

		/// <summary>
		/// The meeting form returns the decoded thread segment with its slash removed. The channel
		/// form returns that thread, then ";", then segment 4 undecoded. Any other URL, or one that
		/// Uri rejects, gives null, and the exception is logged.
		/// </summary>
		public virtual string GetMeetingId()
		{
			if (joinWebUrl == null)
				return null;
			try
			{
				var url = new Uri(joinWebUrl);
				//eg path : https://teams.microsoft.com/l/meetup-join/19%3ameeting_...%40thread.v2/0?context=...
				if (url.Segments.Length > 3 && url.Segments[3].Contains("meeting"))
					return HttpUtility.UrlDecode(url.Segments[3].Replace("/",""));


				//eg path : https://teams.microsoft.com/l/meetup-join/19:...@thread.tacv2/<number>?context=...
				//this url has the meeting id in 4th segment of url;
				if (url.Segments.Length > 4 && url.Segments[4].Length > 3)
					return HttpUtility.UrlDecode(url.Segments[3].Replace("/", "")) + ";" + url.Segments[4];
				
			}
			catch (Exception ex) { Log.Exception(ex); }
			return null;
		}
		/// <summary>
		/// Percent-decodes the whole URL. The result is null when there is no URL or decoding
		/// throws.
		/// </summary>
		public virtual string GetDecodedJoinWebUrl()
		{
			if (joinWebUrl == null)
				return null;
			try
			{
				return HttpUtility.UrlDecode(joinWebUrl);
			}
			catch (Exception ex) { Log.Exception(ex); }
			return null;
		}
		/// <summary>
		/// Decodes first, then lets UriBuilder parse the result and clears its query, so the rest
		/// of the URL is kept.
		/// </summary>
		public virtual string GetDecodedJoinWebUrlWithoutQuery()
		{
			if (joinWebUrl == null)
				return null;
			try
			{
				var UriBuilder = new UriBuilder(HttpUtility.UrlDecode(joinWebUrl));
				// Remove/Empty the query
				UriBuilder.Query = ""; // Clear query string
				return UriBuilder.Uri.ToString();
			}
			catch (Exception ex) { Log.Exception(ex); }
			return null;
		}

		/// <summary>
		/// Applies only to ChannelMeeting1 records, and returns the decoded thread segment at index
		/// 3 as the channel id.
		/// </summary>
		public virtual string GetChannelId()
		{
			if (joinWebUrl == null || GetCallType() != CallType.ChannelMeeting1)
				return null;
			try
			{
				var url = new Uri(joinWebUrl);
				return HttpUtility.UrlDecode(url.Segments[3].Replace("/", ""));
			}
			catch (Exception ex) { Log.Exception(ex); }
			return null;
		}
		/// <summary>
		/// Accepts Meeting1 and GroupCall, so a group call that GetCallType turns into PeerToPeer
		/// (two non-agent participants) gets null. The chat id is the decoded thread segment at
		/// index 3.
		/// </summary>
		public virtual string GetChatId()
		{
			if (joinWebUrl == null || (GetCallType() != CallType.Meeting1 && GetCallType() != CallType.GroupCall))
				return null;
			try
			{
				var url = new Uri(joinWebUrl);
				return HttpUtility.UrlDecode(url.Segments[3].Replace("/", ""));
			}
			catch (Exception ex) { Log.Exception(ex); }
			return null;
		}
		//Extract the channel meeting id from Url
		public virtual string GetChannelMeeting1Id()
		{
			// Returns path segment 4 raw, with no decoding and no call-type check, so any URL with
			// five or more segments yields a value.
			if (joinWebUrl == null)
				return null;
			try
			{
				var url = new Uri(joinWebUrl);
				if (url.Segments.Length > 4) //this url has the meeting id in 4th segment of url;
					return url.Segments[4];
			}
			catch (Exception ex) { Log.Exception(ex); }
			return null;
		}

		//gets identity type from a single user already picked, identityType will be just informational as identityset has it.
		public static Identity GetSingleIdentity(IdentitySet identity)
		{
			// Walks IdentitySet's public properties and looks only at those typed Identity.
			// Returns the first non-null one, or null when none is set.
			foreach (var prop in typeof(IdentitySet).GetProperties())
			{
				if (prop.PropertyType == typeof(Identity))
					if (prop.GetValue(identity) != null)
						return (Identity)prop.GetValue(identity);
			}
			return null;
		}

		/// <summary>
		/// Makes the same walk, limited to Identity properties that carry IdentityTypeAttribute.
		/// Returns the tag of the first non-null one, or unKnown when none is populated.
		/// </summary>
		public static CallEntityIdentity GetIdentityType(IdentitySet identity)
		{
			foreach (var prop in typeof(IdentitySet).GetProperties())
			{
				Attribute attr = Attribute.GetCustomAttribute(prop, typeof(IdentityTypeAttribute));
				if (attr != null)
				{
					if (prop.PropertyType == typeof(Identity))
						if (prop.GetValue(identity) != null)
							return ((IdentityTypeAttribute)attr)._identityType;
				}
			}
			return CallEntityIdentity.unKnown;
		}
	}
}
