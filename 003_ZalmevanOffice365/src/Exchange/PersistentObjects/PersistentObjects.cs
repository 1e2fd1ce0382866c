/*
 * Persistence types for Exchange data, all used with NHibernate, whose proxies need virtual
 * members and a parameterless constructor. AcceptedDomainMap maps AcceptedDomain to a table whose
 * name is built once in a static field, keyed on partitionId, TenantId and Guid together.
 * CalendarConfiguration and CalendarProcessing only hold property values, with no key or equality
 * members of their own. CASMailbox is a partitioned record keyed on the same three values, and its
 * equality follows that key. It tells callers its table name through CASMailboxMap.tableName, and
 * its Transform step works out fields from the JSON text loaded into other properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Exchange.Operations;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /// <summary>
    /// Class-by-code mapping: the constructor calls Table, ComposedId and Property once, at
    /// construction, to describe the table layout for AcceptedDomain.
    /// </summary>
    public class AcceptedDomainMap : ClassMapping<AcceptedDomain>
    {
        /// <summary>
        /// Set once when the type is first used, from DevHelper.TablePrefix plus the class name in
        /// underscore form. It is a public mutable static, so anything that reads it, such as
        /// partition or query code, sees whatever value it holds then.
        /// </summary>
        public static string tableName = DevHelper.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(AcceptedDomain));

        public AcceptedDomainMap()
        {
            Table(tableName);
            // The identifier is composite: a row is identified only by the three values together,
            // so two domains may share a Guid as long as partitionId or TenantId differs.
            // NHibernate expects the mapped class to override Equals and GetHashCode over these
            // same three members, as CASMailbox does for its key.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.TenantId);
                map.Property(x => x.Guid);
            });
            // Without an explicit length, NHibernate gives string properties its default length of
            // 255. Setting 4001 makes this column wider, and the same override is repeated below
            // only for Item, ExchangeVersion, ObjectClass and OrganizationId.
            Property(x => x.DomainName, mapping => { mapping.Length(4001); });
            // The properties from here on have no mapping lambda, so NHibernate works out each
            // column's type from the property type and names the column after the property.
            Property(x => x.CatchAllRecipientID);
            Property(x => x.DomainType);
            Property(x => x.MatchSubDomains);
            Property(x => x.AddressBookEnabled);
            Property(x => x.IsDefault);
            Property(x => x.AuthenticationType);
            Property(x => x.LiveIdInstanceType);
            Property(x => x.PendingRemoval);
            Property(x => x.PendingCompletion);
            Property(x => x.FederatedOrganizationLink);
            Property(x => x.MailFlowPartner);
            Property(x => x.OutboundOnly);
            Property(x => x.PendingFederatedAccountNamespace);
            Property(x => x.PendingFederatedDomain);
            Property(x => x.IsCoexistenceDomain);
            Property(x => x.PerimeterDuplicateDetected);
            Property(x => x.IsDefaultFederatedDomain);
            Property(x => x.EnableNego2Authentication);
            Property(x => x.InitialDomain);
            Property(x => x.AdminDisplayName);
            // Item, ExchangeVersion, ObjectClass and OrganizationId get the same 4001 length as
            // DomainName. Any other string added later stays at the default length unless it is
            // given the same override.
            Property(x => x.Item, mapping => { mapping.Length(4001); });
            Property(x => x.ExchangeVersion, mapping => { mapping.Length(4001); });
            Property(x => x.Name);
            Property(x => x.DistinguishedName);
            Property(x => x.Identity);
            Property(x => x.ObjectCategory);
            Property(x => x.ObjectClass, mapping => { mapping.Length(4001); });
            Property(x => x.WhenChanged);
            Property(x => x.WhenCreated);
            Property(x => x.WhenChangedUTC);
            Property(x => x.WhenCreatedUTC);
            Property(x => x.OrganizationId, mapping => { mapping.Length(4001); });
            // Id is mapped as an ordinary column, not as part of the identifier. Only the
            // ComposedId members decide row identity.
            Property(x => x.Id);
            Property(x => x.OriginatingServer);
            Property(x => x.IsValid);
            Property(x => x.ObjectState);
            Property(x => x.EmailOnly);
            Property(x => x.ExternallyManaged);
        }
    }

    /// <summary>
    /// A flat holder for a mailbox's calendar settings, tied to its mailbox only by
    /// PrimarySmtpAddress and MailboxGuid. Several setting values are kept as strings rather than
    /// bools or enums, so whatever reads them must parse them.
    /// </summary>
    public class CalendarConfiguration
    {
        /// <summary>
        /// Kept as a single string rather than a collection, so its format is whatever the writer
        /// put there.
        /// </summary>
        public virtual string WorkDays { get; set; }
        /// <summary>
        /// Working hours are kept as full DateTime values even though only the time of day is
        /// meaningful for them.
        /// </summary>
        public virtual DateTime WorkingHoursStartTime { get; set; }
        public virtual DateTime WorkingHoursEndTime { get; set; }
        public virtual string WorkingHoursTimeZone { get; set; }
        public virtual string WeekStartDay { get; set; }
        public virtual bool ShowWeekNumbers { get; set; }
        public virtual string FirstWeekOfYear { get; set; }
        public virtual string InferredTimeZone { get; set; }
        public virtual string TimeIncrement { get; set; }
        public virtual bool RemindersEnabled { get; set; }
        public virtual bool ReminderSoundEnabled { get; set; }
        public virtual DateTime DefaultReminderTime { get; set; }
        /// <summary>
        /// Held as a string, unlike the bool flags around it, so it can hold values other than true
        /// or false.
        /// </summary>
        public virtual string WeatherEnabled { get; set; }
        public virtual string WeatherUnit { get; set; }
        public virtual string WeatherLocations { get; set; }
        public virtual int WeatherLocationBookmark { get; set; }
        public virtual int DefaultMeetingDuration { get; set; }
        public virtual bool AddOnlineMeetingToAllEvents { get; set; }
        public virtual string OnlineMeetingsByDefaultEnabled { get; set; }
        public virtual bool WorkspaceUserEnabled { get; set; }
        public virtual bool AgendaMailEnabled { get; set; }
        public virtual bool SkipAgendaMailOnFreeDays { get; set; }
        public virtual string DailyAgendaMailSchedule { get; set; }
        public virtual bool AgendaMailIntroductionEnabled { get; set; }
        public virtual string DefaultOnlineMeetingProvider { get; set; }
        public virtual string LocationDetailsInFreeBusy { get; set; }
        public virtual string AllowedOnlineMeetingProviders { get; set; }
        public virtual bool IsDefaultMeetingProviderSetByUser { get; set; }
        public virtual bool EventsFromEmailEnabled { get; set; }
        public virtual bool EventsFromEmailDelegateChecked { get; set; }
        public virtual bool EventsFromEmailShadowMailboxChecked { get; set; }
        public virtual bool ReportEventsCreatedFromEmailEnabled { get; set; }
        public virtual bool CreateEventsFromEmailAsPrivate { get; set; }
        public virtual bool FlightEventsFromEmailEnabled { get; set; }
        public virtual bool DiningEventsFromEmailEnabled { get; set; }
        public virtual bool HotelEventsFromEmailEnabled { get; set; }
        public virtual bool RentalCarEventsFromEmailEnabled { get; set; }
        public virtual bool EntertainmentEventsFromEmailEnabled { get; set; }
        public virtual bool PackageDeliveryEventsFromEmailEnabled { get; set; }
        public virtual bool InvoiceEventsFromEmailEnabled { get; set; }
        public virtual bool ServiceAppointmentEventsFromEmailEnabled { get; set; }
        public virtual bool UseBrightCalendarColorThemeInOwa { get; set; }
        public virtual string CalendarFeedsPreferredLanguage { get; set; }
        public virtual string CalendarFeedsPreferredRegion { get; set; }
        public virtual string CalendarFeedsRootPageId { get; set; }
        public virtual bool ConversationalSchedulingEnabled { get; set; }
        public virtual bool IsMailboxSectionEnabled { get; set; }
        public virtual bool IsCalendarSectionEnabled { get; set; }
        public virtual bool IsWorkingHoursSectionEnabled { get; set; }
        public virtual bool IsCalendarFolderPropertiesSectionEnabled { get; set; }
        public virtual string LocalEventsEnabled { get; set; }
        public virtual string LocalEventsLocation { get; set; }
        public virtual bool AgendaPaneEnabled { get; set; }
        public virtual string ShortenEventScopeDefault { get; set; }
        public virtual int DefaultMinutesToReduceShortEventsBy { get; set; }
        public virtual int DefaultMinutesToReduceLongEventsBy { get; set; }
        public virtual bool PreserveDeclinedMeetings { get; set; }
        public virtual bool AutoDeclineWhenBusy { get; set; }
        public virtual bool DeleteMeetingRequestOnRespond { get; set; }
        /// <summary>
        /// The members from here on (Schema, Identity, Principal, IsValid, ObjectState) describe
        /// the record itself rather than a calendar setting.
        /// </summary>
        public virtual string Schema { get; set; }
        public virtual string Identity { get; set; }
        public virtual string Principal { get; set; }
        public virtual bool IsValid { get; set; }
        public virtual string ObjectState { get; set; }
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual Guid MailboxGuid { get; set; }
    }

    /// <summary>
    /// A flat holder for resource-booking rules, linked to its mailbox by PrimarySmtpAddress and
    /// MailboxGuid, with no key or equality of its own.
    /// </summary>
    public class CalendarProcessing
    {
        /// <summary>
        /// Held as an int code rather than an enum, so any meaning comes from the code that writes
        /// it. BookingType below is held the same way.
        /// </summary>
        public virtual int AutomateProcessing { get; set; }
        public virtual bool AllowConflicts { get; set; }
        public virtual bool AllowDistributionGroup { get; set; }
        public virtual bool AllowMultipleResources { get; set; }
        public virtual int BookingType { get; set; }
        /// <summary>
        /// The booking limits below are plain ints with no range checks here, so negative or zero
        /// values are stored as given.
        /// </summary>
        public virtual int BookingWindowInDays { get; set; }
        public virtual int MaximumDurationInMinutes { get; set; }
        public virtual int MinimumDurationInMinutes { get; set; }
        public virtual bool AllowRecurringMeetings { get; set; }
        public virtual bool EnforceAdjacencyAsOverlap { get; set; }
        public virtual bool EnforceCapacity { get; set; }
        public virtual bool EnforceSchedulingHorizon { get; set; }
        public virtual bool ScheduleOnlyDuringWorkHours { get; set; }
        public virtual int ConflictPercentageAllowed { get; set; }
        public virtual int MaximumConflictInstances { get; set; }
        public virtual bool ForwardRequestsToDelegates { get; set; }
        public virtual bool DeleteAttachments { get; set; }
        public virtual bool DeleteComments { get; set; }
        public virtual bool RemovePrivateProperty { get; set; }
        public virtual bool DeleteSubject { get; set; }
        public virtual bool AddOrganizerToSubject { get; set; }
        public virtual bool DeleteNonCalendarItems { get; set; }
        public virtual bool TentativePendingApproval { get; set; }
        public virtual bool EnableResponseDetails { get; set; }
        public virtual bool OrganizerInfo { get; set; }
        /// <summary>
        /// The delegate and policy lists are kept as single strings. Each list sits next to a
        /// matching All* bool, which is a separate flag stored on its own.
        /// </summary>
        public virtual string ResourceDelegates { get; set; }
        public virtual string RequestOutOfPolicy { get; set; }
        public virtual bool AllRequestOutOfPolicy { get; set; }
        public virtual string BookInPolicy { get; set; }
        public virtual bool AllBookInPolicy { get; set; }
        public virtual string RequestInPolicy { get; set; }
        public virtual bool AllRequestInPolicy { get; set; }
        public virtual bool AddAdditionalResponse { get; set; }
        public virtual string AdditionalResponse { get; set; }
        public virtual bool RemoveOldMeetingMessages { get; set; }
        public virtual bool AddNewRequestsTentatively { get; set; }
        public virtual bool ProcessExternalMeetingMessages { get; set; }
        public virtual bool RemoveForwardedMeetingNotifications { get; set; }
        public virtual string AutoRSVPConfiguration { get; set; }
        public virtual bool RemoveCanceledMeetings { get; set; }
        public virtual bool EnableAutoRelease { get; set; }
        public virtual int PostReservationMaxClaimTimeInMinutes { get; set; }
        public virtual string MailboxOwnerId { get; set; }
        public virtual string Identity { get; set; }
        public virtual bool IsValid { get; set; }
        public virtual string ObjectState { get; set; }
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual Guid MailboxGuid { get; set; }
    }

    /// <summary>
    /// A client-access mailbox record that fits the partition and transform contracts: identity
    /// comes from the key trio, the table name comes from the mapping class, and Transform fills in
    /// the derived count fields.
    /// </summary>
    public class CASMailbox : IPartitionRecord, ITransformRecord
    {
        /// <summary>
        /// The first part of the composite key. Equals and GetHashCode both use it.
        /// </summary>
        public virtual long partitionId { get; set; }
        /// <summary>
        /// Marked with SubPartitionId, so code that reads this attribute treats TenantId as the
        /// sub-partition value. It is also the second key part.
        /// </summary>
        [SubPartitionId]
        public virtual int TenantId { get; set; }
        /// <summary>
        /// The third key part. Two records with the same Guid are still different if partitionId or
        /// TenantId differ.
        /// </summary>
        public virtual Guid Guid { get; set; }
        public virtual string EmailAddresses { get; set; }
        public virtual string LegacyExchangeDN { get; set; }
        public virtual string LinkedMasterAccount { get; set; }
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual string SamAccountName { get; set; }
        public virtual string ServerLegacyDN { get; set; }
        public virtual string ServerName { get; set; }
        public virtual string DisplayName { get; set; }
        /// <summary>
        /// Holds a JSON array of device IDs as text. Transform counts its entries into
        /// ActiveSyncAllowedDeviceIDsCount.
        /// </summary>
        public virtual string ActiveSyncAllowedDeviceIDs { get; set; }
        /// <summary>
        /// The two count fields are not set by callers: Transform sets them. They keep their
        /// current value, 0 on a new object, when the matching JSON string is null or empty.
        /// </summary>
        public virtual int ActiveSyncAllowedDeviceIDsCount { get; set; }
        public virtual int ActiveSyncBlockedDeviceIDsCount { get; set; }
        public virtual string ActiveSyncBlockedDeviceIDs { get; set; }
        public virtual string ActiveSyncMailboxPolicy { get; set; }
        public virtual bool ActiveSyncMailboxPolicyIsDefaulted { get; set; }
        public virtual bool ActiveSyncDebugLogging { get; set; }
        public virtual bool ActiveSyncEnabled { get; set; }
        public virtual bool HasActiveSyncDevicePartnership { get; set; }
        public virtual string ExternalImapSettings { get; set; }
        public virtual string InternalImapSettings { get; set; }
        public virtual string ExternalPopSettings { get; set; }
        public virtual string InternalPopSettings { get; set; }
        public virtual string ExternalSmtpSettings { get; set; }
        public virtual string InternalSmtpSettings { get; set; }
        public virtual string OwaMailboxPolicy { get; set; }
        public virtual bool OWAEnabled { get; set; }
        public virtual bool OWAforDevicesEnabled { get; set; }
        public virtual bool ECPEnabled { get; set; }
        public virtual bool PopEnabled { get; set; }
        public virtual bool PopUseProtocolDefaults { get; set; }
        public virtual int PopMessagesRetrievalMimeFormat { get; set; }
        public virtual bool PopEnableExactRFC822Size { get; set; }
        public virtual bool PopSuppressReadReceipt { get; set; }
        public virtual bool PopForceICalForCalendarRetrievalOption { get; set; }
        public virtual bool ImapEnabled { get; set; }
        public virtual bool ImapUseProtocolDefaults { get; set; }
        public virtual int ImapMessagesRetrievalMimeFormat { get; set; }
        public virtual bool ImapEnableExactRFC822Size { get; set; }
        public virtual bool ImapSuppressReadReceipt { get; set; }
        public virtual bool ImapForceICalForCalendarRetrievalOption { get; set; }
        public virtual bool MAPIEnabled { get; set; }
        /// <summary>
        /// Several client-access toggles from here down are ints rather than bools, so values
        /// outside 0 and 1 are stored as given.
        /// </summary>
        public virtual int MapiHttpEnabled { get; set; }
        public virtual bool MAPIBlockOutlookNonCachedMode { get; set; }
        public virtual string MAPIBlockOutlookVersions { get; set; }
        public virtual bool MAPIBlockOutlookRpcHttp { get; set; }
        public virtual bool MAPIBlockOutlookExternalConnectivity { get; set; }
        public virtual int UniversalOutlookEnabled { get; set; }
        public virtual int EwsEnabled { get; set; }
        public virtual int EwsAllowOutlook { get; set; }
        public virtual int EwsAllowMacOutlook { get; set; }
        public virtual int EwsAllowEntourage { get; set; }
        public virtual int EwsApplicationAccessPolicy { get; set; }
        public virtual string EwsAllowList { get; set; }
        public virtual string EwsBlockList { get; set; }
        public virtual bool ShowGalAsDefaultView { get; set; }
        public virtual string Identity { get; set; }
        public virtual bool IsValid { get; set; }
        public virtual string Item { get; set; }
        public virtual string ExchangeVersion { get; set; }
        public virtual string Name { get; set; }
        public virtual string DistinguishedName { get; set; }
        public virtual string ObjectCategory { get; set; }
        public virtual string ObjectClass { get; set; }
        public virtual DateTime WhenChanged { get; set; }
        public virtual DateTime WhenCreated { get; set; }
        public virtual DateTime WhenChangedUTC { get; set; }
        public virtual DateTime WhenCreatedUTC { get; set; }
        public virtual string OrganizationId { get; set; }
        public virtual string Id { get; set; }
        public virtual string OriginatingServer { get; set; }
        public virtual string ExternalDirectoryObjectId { get; set; }
        public virtual int ActiveSyncSuppressReadReceipt { get; set; }
        public virtual int IsOptimizedForAccessibility { get; set; }
        public virtual int PopMessageDeleteEnabled { get; set; }
        public virtual int SmtpClientAuthenticationDisabled { get; set; }
        public virtual string ObjectState { get; set; }
        /// <summary>
        /// Whatever is loaded here is replaced by Transform.
        /// </summary>
        public virtual long RecipientTypeDetails { get; set; }

        /// <summary>
        /// An explicit parameterless constructor, which NHibernate uses to create instances when it
        /// loads rows.
        /// </summary>
        public CASMailbox() { }

        /// <summary>
        /// Equality follows the persistent key only. Two objects with the same partitionId,
        /// TenantId and Guid are equal even if every other property differs, and null or any
        /// non-CASMailbox object gives false. The is test also accepts subclasses, so a runtime
        /// proxy of this type can match the loaded entity.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (obj is CASMailbox)
            {
                var t = (CASMailbox)obj;
                if (partitionId == t.partitionId && TenantId == t.TenantId && Guid == t.Guid) return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the hash from the same three values that Equals compares, so equal records hash
        /// alike. For example, partitionId 12 and TenantId 3 give "123" followed by the Guid text,
        /// and partitionId 1 with TenantId 23 gives the same string. That is allowed, because
        /// Equals still separates them.
        /// </summary>
        public override int GetHashCode()
        {
            return (partitionId.ToString() + TenantId.ToString() + Guid.ToString()).GetHashCode();
        }

        /// <summary>
        /// Sends callers to the static name built on the mapping class, so the record and its
        /// mapping share one table name.
        /// </summary>
        public virtual string GetTableName()
        {
            return CASMailboxMap.tableName;
        }

        /// <summary>
        /// Works out derived fields from loaded data and is meant to run after the string
        /// properties are filled. Each JSON array is deserialized into a list and its entries
        /// counted, so ["a","b","c"] gives a count of 3. Running it again gives the same result.
        /// </summary>
        public virtual void Transform()
        {
            if (!ActiveSyncAllowedDeviceIDs.IsNullOrEmpty())
                ActiveSyncAllowedDeviceIDsCount = ActiveSyncAllowedDeviceIDs.DeserializeFromJson<List<string>>().Count();
            if (!ActiveSyncBlockedDeviceIDs.IsNullOrEmpty())
                ActiveSyncBlockedDeviceIDsCount = ActiveSyncBlockedDeviceIDs.DeserializeFromJson<List<string>>().Count();

            // Set to 1 on every call, whatever value was loaded before, so every transformed
            // record stores the same value here.
            RecipientTypeDetails = 1;
        }
    }
}
