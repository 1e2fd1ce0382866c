using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Constants
{
	/// <summary>
	/// Stored as long so more reasons can be combined as bit flags; 0 means no reason.
	/// </summary>
	[System.Flags]
	public enum AccountOnHoldReason : long
	{
		/// <summary>
		/// None
		/// </summary>
		None = 0,

		/// <summary>
		/// Over usage
		/// </summary>
		OverUsage = 1,

		/// <summary>
		/// Pro And Delegation role
		/// </summary>
		ProRoleDelegation = 2,
	}
}
