/*
 * Product identifiers in which ADMP shares 1 with Office365 and ZalmeVan shares 2 with ZALMEVAN.
 */
namespace Zalmevan.Common.Utils
{
	public enum ProductName
	{
		UnKnown = 0,
		Office365,
		ZALMEVAN,
		ADMP = 1,
		ZalmeVan = 2,
	}
}
