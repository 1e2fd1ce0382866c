/*
 * External audience numbered from 1: None 1, Known 2, All 3.
 */
namespace Zalmevan.Office365.Exchange.Data;

public enum ExternalAudienceEnum {
    None = 1,
    Known,
    All
}
