/*
 * Group join policy numbered 0-3, with UnKnown as the default 0.
 */
namespace Zalmevan.Office365.Exchange.Data;

public enum JoinRestriction {
    UnKnown = 0,
    Open = 1,
    Closed = 2,
    ApprovalRequired = 3
}
