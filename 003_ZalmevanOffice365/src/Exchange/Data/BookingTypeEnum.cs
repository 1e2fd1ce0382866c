/*
 * Booking type numbered from 1, with Reserved as 2; 0 has no name.
 */
namespace Zalmevan.Office365.Exchange.Data;

public enum BookingTypeEnum{
    Standard = 1,
    Reserved
}
