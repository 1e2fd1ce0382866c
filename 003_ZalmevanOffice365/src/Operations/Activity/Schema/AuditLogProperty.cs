using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum AuditLogQueryStatus
    {
        NotStarted = 0,
        Running = 1,
        Succeeded = 2,
        Failed = 3,
        Cancelled = 4,
        UnknownFutureValue = 5,
    }

	public enum AuditCollectionType
	{
		None = 0,
		PowerShell = 1,
		Graph = 2
	}

	public enum AggregatedType
	{
		FailedEvents = 0,
		AllEvents = 1,
		WorkloadBased = 2,
		AdminAllEvents = 3,
		AdminFailedEvents = 4
	}

	public enum AddOnType
	{
		Bot = 1,
		Connector = 2,
		Tab = 3,
		App = 4
	}

	/// <summary>
	/// Numbering starts at 2, so zero and 1 match no period.
	/// </summary>
	public enum PeriodType_DailyWeeklyMonthly
	{
		Daily = 2,
		Weekly = 3,
		Monthly = 4
	}

	/// <summary>
	/// UnknownFutureValue is int.MaxValue, which keeps it apart from new members added later.
	/// </summary>
	public enum ConditionalAccessStatus
	{
		NotApplied = 0,
		Success = 1,
		Failure = 2,
		UnknownFutureValue = 2147483647
	}

	//https://docs.microsoft.com/en-us/microsoft-365/compliance/alerts?view=o365-worldwide#default-alert-policies
	public enum AlertsCategoryType
	{
		/// <summary>
		/// The categories are spaced 1000 apart, which leaves room for codes that fall inside each
		/// category.
		/// </summary>
		Unknown = 0,
		CommonUserActivitiesAlerts = 27_000, //Alert policies in this category can help you detect when users sign in and when new users are added to your organization. This category includes the following alert policies. For more information, see Activity alerts.
		FileAndFolderActivitiesAlerts = 28_000, //Alert policies in this category detect activities related to file and folder operations in SharePoint sites, OneDrive for Business accounts, or Teams. Alerts include when files or folders have been deleted, shared, or copied. This category includes the following alert policies. For more information, see File and folder alerts.
		FileSharingActivitiesAlerts = 29_000, //Alert policies in this category detect when content is shared with a user outside your organization or with an anonymous user. External user sharing means that someone in your organization shared a file, folder, or SharePoint site with a user outside of your organization.
                                         //External user sharing means that someone in your organization shared a file, folder, or SharePoint site with a user outside of your organization. Anonymous sharing means that someone in your organization shared a link to a file or folder in SharePoint or OneDrive and it allows anyone with the link to anonymously access the file or folder. The people who receive the link don't have to sign in or provide any form of authentication. This category includes the following alert policies. For more information, see File sharing alerts.
		SynchronizationEventsAlerts = 30_000, //Alert policies in this category can help you detect when the synchronization client has stopped unexpectedly.
                                          //Sinchronization events let you know when there is a problem with the OneDrive sync client, such as when it stops unexpectedly and someone resets the sync client on the users device. This category includes the following alert policies. For more information, see Sync alerts.
		SiteAdministrationActivitiesAlerts = 31_000 //Alert policies in this category help you detect when administrative actions are performed in SharePoint Online or OneDrive for Business, such as the creation of a site collection.
                                                    //Site administration alerts can help you discover when important changes are made in SharePoint, such as when a site collection administrator is added or removed or when a site is deleted or restored. This category includes the following alert policies. For more information, see Site administration alerts.
	}

	/// <summary>
	/// Ids 0 to 40 follow the published record-type ids; anything past 40 is local.
	/// </summary>
	public enum AuditLogRecordType // Used in UnifiedAuditLog and in processing Service Data retrieved from UnifiedAuditLogAgg.
    {
		AllRecordTypes = 0, //https://docs.microsoft.com/en-us/office/office-365-management-api/office-365-management-activity-api-schema
        ExchangeAdmin = 1,
        ExchangeItem = 2,
        ExchangeItemGroup = 3,
        SharePoint = 4,
        SyntheticProbe = 5,
        SharePointFileOperation = 6,
        OneDrive = 7,
        AzureActiveDirectory = 8,
        AzureActiveDirectoryAccountLogon = 9,
        DataCenterSecurityCmdlet = 10,
        ComplianceDLPSharePoint = 11,
        Sway = 12,
        ComplianceDLPExchange = 13,
        SharePointSharingOperation = 14,
        AzureActiveDirectoryStsLogon = 15,
        SkypeForBusinessPSTNUsage = 16,
        SkypeForBusinessUsersBlocked = 17,
        SecurityComplianceCenterEOPCmdlet = 18,
        ExchangeAggregatedOperation = 19,
        PowerBIAudit = 20,
        CRM = 21,
        MicrosoftTeams = 25,
        ThreatIntelligence = 26,
        MicrosoftStream = 32,
        SecurityComplianceAlerts = 40,
        /// <summary>
        /// 0x00002710 is 10000 and 0x00002711 is 10001, well above the published range so they
        /// cannot collide with it.
        /// </summary>
        InboxRuleChanges = 0x00002710, // Custom value (Based on AggValue)
        MicrosoftTeamsAdmin = 0x00002711 // Custom value (Based on AggValue)
    }

    public enum AuditLogWorkloadType
    {
        Unknown = 0,
        AzureActiveDirectory = 1,
        Exchange = 2,
        SharePoint = 3,
        OneDrive = 4,
        PowerBI = 5,
        Sway = 6,
        SecurityComplianceCenter = 7,
        Yammer = 8,
        MicrosoftTeams = 9,
        MicrosoftStream = 10,
    }

    [Flags()]
    public enum DlpActions : long
    {
        BlockAccess = 1L,
        NotifyUser = (1L << 1),//2
        GenerateAlert = (1L << 2),//4
        GenerateIncidentReport = (1L << 3),//8
        Unknown = (1L << 62)
    }

    /// <summary>
    /// This enum has no Flags attribute, yet its values are distinct bits; combining them with |
    /// still works, but ToString will not list the names.
    /// </summary>
    public enum RequirementProvider : long
    {
        MultiConditionalAccess = 1L,
        User = (1L << 1),//2
        MFARegistrationRequiredByIdentityProtectionPolicy = (1L << 2),//4
        AccountCompromisePolicies = (1L << 3),//8
        RiskBasedPolicy = (1L << 4),//16
        Request = (1L << 5),//32
        TenantSessionRiskPolicy = (1L << 6),//64
        SecurityDefaults = (1L << 7),//128
        MFARegistrationRequiredBySecurityDefaults = (1L << 8),//256
        enforcedForCspAdmins = (1L << 9),//512
        authenticationStrengths = (1L << 10),//1024
        ServicePrincipal = (1L << 11),//2048
        V1ConditionalAccess = (1L << 12),//4096
        V1ConditionalAccessDependency = (1L << 13),//8192
        V1ConditionalAccessPolicyIdRequested = (1L << 14),//16384
        BaselineProtection = (1L << 15),//32768
        MFARegistrationRequiredByBaselineProtection = (1L << 16),//65536
        MFARegistrationRequiredByMultiConditionalAccess = (1L << 17),//131072
        ProofUpCodeRequest = (1L << 18),//262144
        CrossTenantOutboundRule = (1L << 19),//524288
        GPSLocationCondition = (1L << 20),//1048576
        ScopeBasedAuthRequirementPolicy = (1L << 21),//2097152
        Unknown = (1L << 62),
    }

	public enum AzureActiveDirectoryEventType
	{
		AccountLogon = 0, // Entra lsit all kind of login events with Security Token Identifier (STS). It includes Graph Powershell, Exchange Online etc
		AzureApplicationAuditEvent = 1 // Entra Logged activities done on the Azure App like Members Added, Powerbi App Consent etc
	}

	public enum AzureSignInUserType
	{
		Unknown = 0,
		Member = 1,
		Guest = 2,
	}

	/// <summary>
	/// These bits are combined per sign-in; for example Password plus SMS gives 8 | 1 = 9.
	/// </summary>
	[Flags()]
	public enum AuthenticationMethodsUsed : long
	{
		SMS = 1L ,
		AuthenticatorApp = (1L << 1) ,
		AppVerificationcode = (1L << 2) ,
		Password = (1L << 3) ,
		FIDO = (1L << 4) ,
		PTA = (1L << 5) ,
		PHS = (1L << 6) ,
		Unknown = (1L << 62)
	}

	/// <summary>
	/// Like RequirementProvider, this enum holds single bits but has no Flags attribute.
	/// </summary>
	public enum AuthenticationRequirementPolicyDetail : long
	{
		ConditionalAccess = 1L ,
		PerUserMFA = (1L << 1) ,
		IdentityProtection = (1L << 2) ,
		AppRequiresMFA = (1L << 3) ,
		SecurityDefaults = (1L << 4) ,
		DelegatedadminMFArequirement = (1L << 5) ,
		AuthenticationStrengths = (1L << 6) ,
		Unknown = (1L << 62)
	}

	public enum OriginalTransferMethod
	{
		//This property is included on requests initiated to interrupt the authentication flow with MFA. Methods could include identifiers like device certificates or other method identifiers. The following table shows the possible values for this property:
		None = 0, //No transfer method.
		DeviceCodeFlow = 1, //Device code flow
		AuthenticationTransfer = 2,
		UnknownFutureValue = 2_147_483_647
	}

	public enum RiskDetail //This string type property helps interpreting the risk event in more detail. This value becomes relevant when the riskDetections:riskEventType is either adminConfirmedSigninCompromised, userPerformedSecuredPasswordChange, or adminGeneratedTemporaryPassword. When the event type is either of the admin risk types, the value can be adminDismissedAllRisk, adminConfirmedSigninSafe, adminConfirmedSigninCompromised, adminConfirmedUserCompromised, or unknownFutureValue. The default value is none. For more information, see riskDetail values.
	{
		None = 0, //None
		AdminGeneratedTemporaryPassword = 1, //Admin temporary password
		UserPerformedSecuredPasswordChange = 2, //User performed password change
		UserPerformedSecuredPasswordReset = 3, //User performed password change
		AdminConfirmedSigninSafe = 4, //Admin rule description
		AiConfirmedSigninSafe = 5, //Microsoft sign-in risk whitelisting
		UserPassedMFADrivenByRiskBasedPolicy = 6, //Sign-in risk ended
		AdminDismissedAllRiskForUser = 7, //Admin Dismissed User Risk
		AdminConfirmedSigninCompromised = 8, //Admin sign-in risk closure
		Hidden = 9, //Potentially spoofed
		AdminConfirmedUserCompromised = 10, //Admin confirm user compromised
		UnknownFutureValue = 2_147_483_647
	}

	/// <summary>
	/// The risk events are ORed into one long, and bit 62 marks values that are not recognised.
	/// </summary>
	[Flags()]
	public enum RiskEventTypes : long
	{
		UnlikelyTravel = 1L ,
		AnonymizedIPAddress = (1L << 1) ,
		MaliciousIPAddress = (1L << 2) ,
		UnfamiliarFeatures = (1L << 3) ,
		MalwareInfectedIPAddress = (1L << 4) ,
		SuspiciousIPAddress = (1L << 5) ,
		LeakedCredentials = (1L << 6) ,
		InvestigationsThreatIntelligence = (1L << 7) ,
		Generic = (1L << 8) ,
		GenericadminConfirmedUserCompromised = (1L << 9) ,
		PasswordSpray = (1L << 10) ,
		McasImpossibleTravel = (1L << 11) ,
		McasSuspiciousInboxManipulationRules = (1L << 12) ,
		InvestigationsThreatIntelligenceSigninLinked = (1L << 13) ,
		MaliciousIPAddressValidCredentialsBlockedIP = (1L << 14) ,
		AdminConfirmedUserCompromised = (1L << 15) ,
		NewCountry = (1L << 16) ,
		AnomalousToken = (1L << 17) ,
		UserReportedSuspiciousActivity = (1L << 18) ,
		SuspiciousBrowser = (1L << 19) ,
		AnomalousUserActivity = (1L << 20) ,
		SuspiciousInboxForwarding = (1L << 21) ,
		SuspiciousAPITraffic = (1L << 22) ,
		UnknownFutureValue = (1L << 62)
	}

	public enum RiskLevel
	{
		None = 0,
		Low = 1 ,
		Medium = 2 ,
		High = 3 ,
		Hidden = 4 ,
		UnknownFutureValue = 2_147_483_647
	}

	public enum RiskState
	{
		None = 0 ,
		ConfirmedSafe = 1 ,
		Remediated = 2 ,
		Dismissed = 3 ,
		AtRisk = 4 ,
		ConfirmedCompromised = 5 ,
		UnknownFutureValue = 2_147_483_647
	}

	public enum AuthenticationProtocolType
	{
		None = 0, //No Protocol Applicable
		OAuth2 = 1,
		Ropc = 2,
		WsFederation = 3, //Supports SAML and WS-Fed Token Mechanisms
		Saml20 = 4,
		DeviceCode = 5,
		AuthenticationTransfer = 6,
		NativeAuth = 7,
		ImplicitAccessTokenAndGetResponseMode = 8,
		ImplicitIdTokenAndGetResponseMode = 9,
		ImplicitAccessTokenAndPostResponseMode = 10,
		ImplicitIdTokenAndPostResponseMode = 11,
		AuthorizationCodeWithoutPkce = 12,
		AuthorizationCodeWithPkce = 13,
		ClientCredentials = 14,
		RefreshTokenGrant = 15,
		EncryptedAuthorizeResponse = 16,
		DirectUserGrant = 17,
		Kerberos = 18,
		PrtGrant = 19,
		SeamlessSso = 20,
		PrtBrokerBased = 21,
		PrtNonBrokerBased = 22,
		OnBehalfOf = 23,
		SamlOnBehalfOf = 24,
	}

	/// <summary>
	/// Outlook is bit 0, so the first app bit is 1.
	/// </summary>
	[Flags()]
	public enum M365Apps
	{
		Unknown = 0,
		Outlook = 1,
		Word = (1 << 1) ,
		Excel = (1 << 2) ,
		PowerPoint = (1 << 3) ,
		OneNote = (1 << 4) ,
		Teams = (1 << 5) 
	}

	[Flags()]
	public enum M365Platforms
	{
		Unknown = 0,
		Windows = 1,
		Mac = (1 << 1) ,
		Mobile = (1 << 2) ,
		Web = (1 << 3) ,
	}

	/// <summary>
	/// InvalidTemplate is -1, below None; Unknown is int.MaxValue.
	/// </summary>
	public enum ListServerTemplates
	{
		InvalidTemplate = -1,
		None = 0,
		GenericListTemplate = 100, //GenericList
		DocumentLibraryTemplate = 101, //DocumentLibrary
		SurveyTemplate = 102, //Survey
		LinksTemplate = 103, //Links
		AnnouncementsTemplate = 104, //Announcements
		ContactsTemplate = 105, //Contacts
		EventsTemplate = 106, //Calendar
		TasksTemplate = 107, //Undecided
		DiscussionTemplate = 108, //Discussions
		ImageLibraryTemplate = 109, //PictureLibrary
		DataSourceTemplate = 110, //UndecidedList
		WebTemplateCatalogTemplate = 111, //Webtemplates
		UserInfoCatalogTemplate = 112, //Userinformation
		WebPartGalleryTemplate = 113, //WebPartCatalog
		ListTemplateCatalogTemplate = 114, //ListTemplates
		XMLFormTemplate = 115, //InternalUsageOnly
		WebPageLibraryTemplate = 119, //SitePageLibrary
		CustomGridTemplate = 120, //Undecided (I suspect a InfoPath-List)
		ThemeCatalogTemplate = 123, //ThemeGallery
		MeetingsTemplate = 200, //Not used anymore
		AgendaTemplate = 201, //Not used anymore
		MeetingUserTemplate = 202, //Not used anymore
		DecisionTemplate = 204, //Not used anymore
		MeetingObjectiveTemplate = 207, //Not used anymore
		TextboxTemplate = 210, //Not used anymore
		ThingsToBringTemplate = 211, //Not used anymore
		HomePageLibraryTemplate = 212, //UndecidedForTeamsSites
		MySiteDocumentLibrary = 700, //PersonalDocumentSite
		IssueTrackingTemplate = 1100, //Issues
		Unknown = 0x7FFFFFFF
	}

	public enum ListBaseTypes
	{
		GenericList = 0,
		DocumentLibrary = 1,
		DiscussionBoardList = 3,
		SurveyList = 4,
		IssuesList = 5,
		/// <summary>
		/// None here is int.MaxValue, not 0; 0 is GenericList, and 2 is not used.
		/// </summary>
		None = 0x7FFFFFFF
	}

	[Flags()]
	public enum LicenseOperations
	{
		None = 0,
		Assigned = 1 ,
		Revoked = (1 << 1) 
	}

	public enum MemberRoleType 
	{
		Member = 1,
		Owner = 2,
		Guest = 3,
	}

	/// <summary>
	/// No numbers are given, so Owner is 0 and the members count up; the order must not change.
	/// </summary>
	public enum ExchangeLogonType
	{
		Owner,
		Admin,
		Delegated,
		Transport,
		SystemService,
		BestAccess,
		DelegatedAdmin
	}

	//https://learn.microsoft.com/en-us/azure/active-directory/external-identities/internal-teams-policy
	[Flags()]
	public enum CrossTenantAccessType
	{
		/// <summary>
		/// Zero is UnknownFutureValue, not none; none is bit 0 with value 1, so a default value
		/// means unknown.
		/// </summary>
		UnknownFutureValue = 0,
		none = 1,
		b2bCollaboration = 1 << 1,
		b2bDirectConnect = 1 << 2,
		microsoftSupport = 1 << 3,
		serviceProvider = 1 << 4,
		passthrough = 1 << 5
	}

    [Flags()]
    public enum DetectionTimingType
    {
        /// <summary>
        /// UnknownFutureValue is int.MaxValue, which has all the lower bits set, so HasFlag is true
        /// for every flag when it holds that value.
        /// </summary>
        UnknownFutureValue = 2147483647,
        NotDefined = 1,
        Realtime = 1 << 1,
        NearRealtime = 1 << 2,
        Offline = 1 << 3
    }

	/// <summary>
	/// The implicit numbering starts with Browser at 0, so inserting a member shifts every stored
	/// value after it.
	/// </summary>
	public enum ClientAppUsed
	{
        //https://www.cloudmine.co.jp/blog/support/article-775/  https://learn.microsoft.com/en-us/purview/audit-search-fields#management-activity
        Browser, // The logon request originated from a web browser, which can include PowerShell and Outlook on the web.
		Exchange, // The logon request originated from using Exchange PowerShell.
		ActiveSync, // The logon request originated from an Exchange ActiveSync client, such as the email app that's included on Android or iOS devices.
		ModernClients, // The logon request originated from a mobile device client, this includes devices which use modern authentication protocols.
		IMAP,  // The logon request originated from an Internet Message Access Protocol (IMAP) client.
		MAPI, // This is for internal users logging on to view there mailboxes on Microsoft Office Outlook client.
		SMTP,  // The logon request originated from an Simple Mail Transfer Protocol (SMTP) client.
		POP, // The logon request originated through POP3.
		MobileAppsAndDesktopClients, // The logon request originated from a mobile client, such as Outlook for iOS.
		ExchangeOnlinePowerShell, // The logon request originated from using Exchange Online PowerShell, which uses Remote PowerShell to connect.
		ExchangeActiveSync, // The logon request originated from an Exchange ActiveSync client, such as the email app that's included on Android or iOS devices.
		Otherclients, // The logon request originated from an older Office client (Office 2013 or Office 2010), a third-party app or service connecting via basic auth, or a service.
		AuthenticatedSMTP, // The logon request originated from a client using authenticated SMTP to send email.
		IMAP4, // The logon request originated from an Internet Message Access Protocol v4 (IMAP4) client.
		AutoDiscover, //The logon request originated from a mail app or by the Exchange AutoDiscover service.
		MAPIOverHTTP, // The logon request originated from an Outlook client using MAPI over HTTP.
		OutlookAnywhereRPCoverHTTP, // The logon request originated from an Outlook client using RPC over HTTP.
		ExchangeWebServices, // The logon request originated from a desktop or mobile third-party app using Exchange Web Services (EWS).
		OfflineAddressBook, // The logon request originated from downloading the offline address book (OAB).
		ReportingWebServices, // The logon request originated from the Reporting Web Services app that's used to download reports.
		POP3, // The logon request originated from a Post Office Protocol v3 (POP3) client.
		/// <summary>
		/// Unknown is pinned to int.MaxValue, away from the implicit sequence.
		/// </summary>
		Unknown = 0x7FFFFFFF,
	}

	/// <summary>
	/// The implicit numbering starts at TextMessage 0; Other and Unknown are pinned near
	/// int.MaxValue.
	/// </summary>
	public enum AuthMethod
    {
		TextMessage, //When an Office 365 user's account is set up to receive authentication codes via Short Message Service (SMS) text messages, they receive one of these events when their authentication code is sent via text message for Multi-factor authentication.
		MobileAppNotification, //When an Office 365 user's account is set up to send push notifications to the Microsoft Authenticator app using Multi-factor authentication, they receive one of these events when their push notification is sent for authentication. Note: push notification authentication doesn't work for Office 365 services that use basic or legacy authentication (including accessing mail with POP3 or IMAP4 clients, using Power Shell IE Auth, or older Office clients).
		MobileAppVerificationCode, //When an Office 365 user's account is set up to receive verification codes from the Microsoft Authenticator app, they receive one of these events when their code is retrieved from their account information for Multi-factor authentication.
		PhoneCallAuthenticationPhone, //When authentication phones are enabled as an Multi-factor authentication method, an Office 365 user's account receives one of these events when their authentication phone number received the phone call for authentication.
		OATHVerificationCode, //When Open Auth (OATH) tokens are enabled as an Multi-factor authentication method, an Office 365 user's account receives one of these events when their authentication code is sent by an OATH-compliant hardware token. OATH-compliant hardware tokens are currently being tested.
		PhonecallapprovalAuthenticationphone,
		PhonecallapprovalOfficephone,
		ExternalMFA,
		FidoKey,
		Passwordlessphonesignin,
		Companionmobileappnotification,
		Externalauthenticationmethod,
		PhonecallapprovalAlternatephone,
		PhonecallverificationcodeAlternatephone,
		PhonecallverificationcodeAuthenticationphone,
		PhonecallverificationcodeOfficephone,
		Textmessageorphonecallapproval,
		Emailverificationcode,
		WindowsHelloforBusiness,
		Other = 0x7FFFFFFE, //Placeholder Id when Attribute was missing
		Unknown = 0x7FFFFFFF, //Placeholder Id when Attribute was not populated
	}

	public enum ManagedIdentityType
	{
		None = 0,
		UserAssigned = 1,
		SystemAssigned = 2,
		UnknownFutureValue = 2147483647
	}

	/// <summary>
	/// Each process is one bit (1 to 32), so the values combine, although the enum has no Flags
	/// attribute.
	/// </summary>
	public enum PuRuleProcess : int
	{
		None = 0,
		Trigger = 0x01,
		Aggregation = 0x02,
		Trend = 0x04,
		ChangeTrack = 0x08,
		UniqueAggregation = 0x10,
		AdvanceAudit = 0x20
	}

	/// <summary>
	/// AzureActiveDirectoryEventType holds an AzureActiveDirectoryEventType value as an int.
	/// </summary>
	public interface IAzureActiveDirectoryBase
	{
		int AzureActiveDirectoryEventType { get; set; }

		List<object> ExtendedProperties { get; set; }

		List<object> ModifiedProperties { get; set; }
	}

	internal interface IInboxRule
		{
		string Mailbox { get; set; }
		string Identity { get; set; }
		string Name { get; set; }
		string BodyContainsWords { get; set; }
		string ExceptIfBodyContainsWords { get; set; }
		string FlaggedForAction { get; set; }
		string ExceptIfFlaggedForAction { get; set; }
		string FromAddressContainsWords { get; set; }
		string ExceptIfFromAddressContainsWords { get; set; }
		string From { get; set; }
		string FromAddress { get; set; }
		string ExceptIfFrom { get; set; }
		bool HasAttachment { get; set; }
		bool ExceptIfHasAttachment { get; set; }
		string HasClassification { get; set; }
		string ExceptIfHasClassification { get; set; }
		string HeaderContainsWords { get; set; }
		string ExceptIfHeaderContainsWords { get; set; }
		string FromSubscription { get; set; }
		string ExceptIfFromSubscription { get; set; }
		string MessageTypeMatches { get; set; }
		string ExceptIfMessageTypeMatches { get; set; }
		bool MyNameInCcBox { get; set; }
		bool ExceptIfMyNameInCcBox { get; set; }
		bool MyNameInToBox { get; set; }
		bool ExceptIfMyNameInToBox { get; set; }
		bool MyNameInToOrCcBox { get; set; }
		bool ExceptIfMyNameInToOrCcBox { get; set; }
		bool MyNameNotInToBox { get; set; }
		bool ExceptIfMyNameNotInToBox { get; set; }
		string ReceivedAfterDate { get; set; }
		string ExceptIfReceivedAfterDate { get; set; }
		string ReceivedBeforeDate { get; set; }
		string ExceptIfReceivedBeforeDate { get; set; }
		string RecipientAddressContainsWords { get; set; }
		string ExceptIfRecipientAddressContainsWords { get; set; }
		bool SentOnlyToMe { get; set; }
		bool ExceptIfSentOnlyToMe { get; set; }
		string SentTo { get; set; }
		string ExceptIfSentTo { get; set; }
		string SubjectContainsWords { get; set; }
		string ExceptIfSubjectContainsWords { get; set; }
		string SubjectOrBodyContainsWords { get; set; }
		string ExceptIfSubjectOrBodyContainsWords { get; set; }
		string WithImportance { get; set; }
		string ExceptIfWithImportance { get; set; }
		string WithinSizeRangeMaximum { get; set; }
		string ExceptIfWithinSizeRangeMaximum { get; set; }
		string WithinSizeRangeMinimum { get; set; }
		string ExceptIfWithinSizeRangeMinimum { get; set; }
		string WithSensitivity { get; set; }
		string ExceptIfWithSensitivity { get; set; }
		string ApplyCategory { get; set; }
		string ApplySystemCategory { get; set; }
		string CopyToFolder { get; set; }
		bool DeleteMessage { get; set; }
		string DeleteSystemCategory { get; set; }
		string ForwardAsAttachmentTo { get; set; }
		string ForwardTo { get; set; }
		bool MarkAsRead { get; set; }
		string MarkImportance { get; set; }
		string MoveToFolder { get; set; }
		bool PinMessage { get; set; }
		string RedirectTo { get; set; }
		string SendTextMessageNotificationTo { get; set; }
		bool StopProcessingRules { get; set; }
	}
    
	internal interface ISharePointBase
        {
		Guid Site { get; set; }
		string ItemType { get; set; }
		string EventSource { get; set; }
		string SourceName { get; set; }
		string UserAgent { get; set; }
		string MachineDomainInfo { get; set; }
		string MachineId { get; set; }
		string WebId { get; set; }
		string ListId { get; set; }
		string ListItemUniqueId { get; set; }
	}
    
	/// <summary>
	/// This is one pre-aggregated row: Count events for one tenant, user, workload, operation and
	/// record type in a period. The ids are ints that refer to other tables.
	/// </summary>
	public interface IAggregatedAuditOperation
    {
		public int TenantId { get; set; }

		public int ResultStatusId { get; set; }

		public int UserId { get; set; }

		/// <summary>
		/// Period presumably holds a PeriodType_DailyWeeklyMonthly value, from 2 to 4.
		/// </summary>
		public int Period { get; set; }

		public DateTime CreationTime { get; set; }

		public int WorkloadId { get; set; }

		public int OperationId { get; set; }

		public int RecordType { get; set; }

		public int Count { get; set; }

	}


	/// <summary>
	/// Zero is Unknown; several members are kept only so that older stored values can still be
	/// read.
	/// </summary>
	public enum CommunicationType
	{
		Unknown = 0, //chatThreads are of an unknown type.
		Team = 1, //Deprecated. Use chatThread.channelThread instead.
		Channel = 2, //Deprecated. Use chatThread.channelThread instead.
		OneOnOne = 3, //The type for chatThreads that are one on one chat threads.
		Meeting = 4, //The type for chatThreads that are meeting chat threads. Deprecated. Use chatThread.meetingThread instead.
		Groupchat = 5, //chatThreads that have more than two participants in a chat are categorized as group chat threads.
		Personal = 6 //A chat with the current user. Deprecated.
	}
}
