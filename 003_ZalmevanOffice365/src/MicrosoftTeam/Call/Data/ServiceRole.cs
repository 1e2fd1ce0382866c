namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

/// <summary>
/// The role of a service user agent in a call record, in the order of the Graph callRecords
/// serviceRole values; Unknown is 0.
/// </summary>
public enum ServiceRole
{
    Unknown,
    CustomBot,
    SkypeForBusinessMicrosoftTeamsGateway,
    SkypeForBusinessAudioVideoMcu,
    SkypeForBusinessApplicationSharingMcu,
    SkypeForBusinessCallQueues,
    SkypeForBusinessAutoAttendant,
    MediationServer,
    MediationServerCloudConnectorEdition,
    ExchangeUnifiedMessagingService,
    MediaController,
    ConferencingAnnouncementService,
    ConferencingAttendant,
    AudioTeleconferencerController,
    SkypeForBusinessUnifiedCommunicationApplicationPlatform,
    ResponseGroupServiceAnnouncementService,
    Gateway,
    SkypeTranslator,
    SkypeForBusinessAttendant,
    ResponseGroupService,
    VoiceMail,
    UnknownFutureValue
}
