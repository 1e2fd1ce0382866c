namespace Zalmevan.Office365.MonitoringEntities.Management;

/// <summary>
/// Bits of ExchangeMailboxEntity.Settings that the mailbox management reads. The column also
/// holds the MailboxEntitySetting bits (1 to 16), so this one takes the next free bit.
/// </summary>
public enum ExchangeMailboxEntitySettings
{
    collectDistributionList = 32
}
