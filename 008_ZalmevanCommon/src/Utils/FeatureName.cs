/*
 * Feature identifiers whose later members reuse numbers: ADMPStringLimitExceeded equals
 * ProductSearch (1), and AuditOperations equals ADMIN_AUDIT (3).
 */
namespace Zalmevan.Common.Utils
{
	public enum FeatureName
	{
		UnKnown = 0,
		ProductSearch,
		Tracker,
		ADMIN_AUDIT,
		ADMPStringLimitExceeded = 1,
		DeserializerFailureFeature = 2,
		AuditOperations = 3,
		Common = 4,
	}
}
