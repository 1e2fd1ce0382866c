/*
 * Auto-reply state numbered from 0, with None as the default.
 */
namespace Zalmevan.Office365.Exchange.Data;

public enum AutoReplyStateEnum {
    None,
    Scheduled,
    Enabled,
    Disabled
}
