/*
 * Processing mode numbered from 1, so AutoUpdate is 2 and AutoAccept 3.
 */
namespace Zalmevan.Office365.Exchange.Data;

public enum AutomateProcessingEnum {
    None = 1,
    AutoUpdate,
    AutoAccept,
}
