/*
 * Archive location or state, numbered from 0 with None first.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum ArchiveState
    {
        None,
        Local,
        HostedProvisioned,
        HostedPending,
        OnPremise
    }
}
