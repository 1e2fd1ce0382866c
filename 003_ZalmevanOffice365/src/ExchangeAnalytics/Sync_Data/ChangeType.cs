using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    /// <summary>
    /// Message change kinds (stored in the message activity log) under the names VersionLogging uses;
    /// each member is the ActivityTypeMessage value of that change. Inference and category changes have
    /// no kind of their own and are logged as Others.
    /// </summary>
    public enum ChangeType
    {
        Read = ActivityTypeMessage.ReadUnRead,
        EmailInferanceType = ActivityTypeMessage.Others,
        FlagValue = ActivityTypeMessage.EmailFlagModifications
    }
}
