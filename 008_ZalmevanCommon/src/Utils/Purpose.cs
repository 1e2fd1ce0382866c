/*
 * Purpose codes numbered implicitly up to PERIODIC_SYNC 7. AddProductSupport, DeserializedToFailed
 * and Activity reuse the values 1 to 3 of the first three purposes after UnKnown.
 */
namespace Zalmevan.Common.Utils
{
	public enum Purpose
	{
		UnKnown = 0,
		StringSizeExceeds255Char,
		UnKnownEnum,
		NewAuditOperation,
		NewAttribute,
		NewService,
		NewSubscription,
		PERIODIC_SYNC,
		AddProductSupport = 1,
		DeserializedToFailed = 2,
		Activity = 3,
	}
}
