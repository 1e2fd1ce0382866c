/*
 * Declares enums for Teams team and channel properties. Sequential enums number roles, visibility,
 * channel kinds and message permissions. The [Flags] long enums give each option one bit, so a
 * single value can hold several options.
 */
using System;
using System.Collections.Concurrent;

namespace Zalmevan.Office365.MicrosoftTeam.Data
{
	/// <summary>
	/// Members have no explicit values, so they take 0 to 4 in order, and unknown is the default.
	/// </summary>
	public enum SharedChannelType
	{
		unknown,
		hostedChannel,
		incomingChannel,
		HOST,
		HOSTED,
	}

	/// <summary>
	/// unknownFutureValue is int.MaxValue, which places it well above the real settings 1 to 4.
	/// </summary>
	public enum ChannelSettings
	{
		everyone = 1,
		moderators = 2,
		authorAndModerators = 3,
		everyoneExceptGuests = 4,
		unknownFutureValue = 2147483647
	}

	public enum ChannelReplySettings
	{
		everyone = 1,
		authorAndModerators = 2,
		unknownFutureValue = 2147483647
	}

	/// <summary>
	/// Only Unknown is set explicitly; owner, guest and member take 1, 2 and 3.
	/// </summary>
	public enum TeamsRoles
	{
		Unknown = 0,
		owner,
		guest,
		member
	}

    /// <summary>
    /// Private, Public and Hiddenmembership take 1, 2 and 3 after Unknown, which is 0.
    /// </summary>
    public enum TeamsVisibility
    {
		Unknown = 0,
		Private,
		Public,
		Hiddenmembership
    }

	/// <summary>
	/// Each setting is one bit, so settings combine with OR. For example, allowGiphy |
	/// allowCustomMemes gives 8192 + 32768 = 40960, and HasFlag tests for a single setting.
	/// </summary>
	[Flags()]
	public enum TeamsSettings : long
	{
		None = 0,
		showInTeamsSearchAndSuggestions = (1 << 0),
		allowCreateUpdateChannels = (1 << 1),
		allowDeleteChannels = (1 << 2),
		allowAddRemoveApps = (1 << 3),
		allowCreateUpdateRemoveTabs = (1 << 4),
		allowCreateUpdateRemoveConnectors = (1 << 5),
		allowGuestCreateUpdateChannels = (1 << 6),
		allowGuestDeleteChannels = (1 << 7),
		allowUserEditMessages = (1 << 8),
		allowUserDeleteMessages = (1 << 9),
		allowOwnerDeleteMessages = (1 << 10),
		allowTeamMentions = (1 << 11),
		allowChannelMentions = (1 << 12),
		allowGiphy = (1 << 13),
		allowStickersAndMemes = (1 << 14),
		allowCustomMemes = (1 << 15),
		allowCreatePrivateChannels = (1 << 16)
	}

	/// <summary>
	/// Private, Standard and Shared take 1, 2 and 3 implicitly, the same numbers as SHARED,
	/// SHAREDWITHTEAM and UNKNOWN, so each pair compares equal.
	/// </summary>
	public enum ChannelVisibility
	{
		Unknown = 0,
		Private,
		Standard,
		Shared,
		SHARED = 1,
		SHAREDWITHTEAM = 2,
		UNKNOWN = 3,
	}

	//https://docs.microsoft.com/en-us/previous-versions/office/developer/exchange-server-interoperability-guidance/hh354809(v=exchg.141)
	[System.Flags]
	public enum CreationOptions : long
	{
		Unknown = 0,
		Team = (1 << 0),
		YammerProvisioning = (1 << 1),
		ExchangeProvisioningFlags3552 = (1 << 2),
		ProvisionGroupHomepage = (1 << 3),
		HubSiteId = (1 << 4),
		SPSiteLanguage1033 = (1 << 5),
		HubSiteId00000000000000000000000000000000 = (1 << 6),
		classAssignments = (1 << 7),
		ExchangeProvisioningFlags2509 = (1 << 8),
		PLC = (1 << 9),
		ExchangeProvisioningFlags3328 = (1 << 10),
		ExchangeProvisioningFlags481 = (1 << 11),
		ExchangeProvisioningFlags227 = (1 << 12),
		SkypeSpaces = (1 << 13),
		SiteAliasVCI2 = (1 << 14),
		SPSiteLanguage2052 = (1 << 15),
		ExchangeProvisioningFlags1248 = (1 << 16),
		ExchangeProvisioningFlags2529 = (1 << 17),
		ExchangeProvisioningFlags2020 = (1 << 18),
		AllowFileSharingForGuestUsers = (1 << 19),
		SPSiteLanguage3082 = (1 << 20),
		ExchangeProvisioningFlags1508 = (1 << 21),
		ExchangeProvisioningFlags2028 = (1 << 22),
		ExchangeProvisioningFlags2016 = (1 << 23),
		ExchangeProvisioningFlags3556 = (1 << 24),
		SharePointKeepOldHomepage = (1 << 25)
	}

	[Flags()]
	public enum ResourceBehaviorOptions : long
	{
		Unknown = 0,
		AllowOnlyMembersToPost = (1 << 1),
		CalendarMemberReadOnly = (1 << 2),
		ConnectorsEnabled = (1 << 3),
		HideGroupInOutlook = (1 << 4),
		NotebookForLearningCommunitiesEnabled = (1 << 5),
		ReportToOriginator = (1 << 6),
		SharePointReadonlyForMembers = (1 << 7),
		SubscriptionEnabled = (1 << 8),
		SubscribeMembersToCalendarEvents = (1 << 9),
		SubscribeMembersToCalendarEventsDisabled = (1 << 10),
		SubscribeNewGroupMembers = (1 << 11),
		WelcomeEmailDisabled = (1 << 12),
		WelcomeEmailEnabled = (1 << 13),
		/// <summary>
		/// The @ prefix allows the keyword null to be used as a member name.
		/// </summary>
		@null = (1 << 14),
		ProfessionalLearningCommunityGroup = (1 << 15),
		ReportToOriginatorDisabled = (1 << 16),
		SubscriptionDisabled = (1 << 17),
		ConnectorsDisabled = (1 << 18),
		Stream = (1 << 19),
		SkipExchangeInstantOn = (1<<20)
	}

	[Flags()]
	public enum ResourceProvisioningOptions : long
	{
		Team = (1L << 0),
		Stream = (1L << 1),
		Unknown = (1L << 62)
	}
}
