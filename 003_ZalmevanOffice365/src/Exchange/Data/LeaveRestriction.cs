/*
 * Group leave policy numbered 0-2, matching the first three JoinRestriction values.
 */
namespace Zalmevan.Office365.Exchange.Data;

public enum LeaveRestriction {
    UnKnown = 0,
    Open = 1,
    Closed = 2
}
