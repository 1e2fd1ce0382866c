using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Constants
{
	/// <summary>
	/// Values follow declaration order from None at 0; inserting a member would shift stored values
	/// after it.
	/// </summary>
	public enum OnHoldTime
	{
		/// <summary>
		/// None
		/// </summary>
		None,

		/// <summary>
		/// Trial Expiry
		/// </summary>
		TrialExpiry,

		/// <summary>
		/// License Expiry
		/// </summary>
		LicenseExpiry,

		/// <summary>
		/// Create Or Modify After Expiry
		/// </summary>
		CreateOrModifyAfterExpiry,

		/// <summary>
		/// Create After Expiry
		/// </summary>
		CreateAfterExpiry,

		/// <summary>
		/// Created With Restricted Functionality
		/// </summary>
		CreatedWithRestrictedFunctionality,

		/// <summary>
		/// Downgrade Unit
		/// </summary>
		DowngradeUnit,

		/// <summary>
		/// Downgrade Edition
		/// </summary>
		DowngradeEdition,

		/// <summary>
		/// Consumed Units
		/// </summary>
		ConsumedUnits,
		InActive,
		LicenseChange,
		LicenseExceeded,
		OldLicense,
		TrialExpired,
		license,
		renew,
	}
}
