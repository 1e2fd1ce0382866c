using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Constants
{
	/// <summary>
	/// Values run 0 to 3 by declaration order despite Flags, so they are not distinct bits and
	/// should not be combined.
	/// </summary>
	[System.Flags]
	public enum AuthType
	{
		/// <summary>
		/// When the "sign-in with Microsoft" process begins, it automatically executes two authentication steps.
		/// The first step involves verifying and storing the basic details of the user, such as their name, email address, and tenant ID.
		/// This step ensures that the user is not just authenticated but also that their account is registered in the system, enabling us to securely store their information.
		/// </summary>
		Registration,

		/// <summary>
		/// Following the registration verification, the second step of the "sign-in with Microsoft" process requests the user 
		/// to grant our application permission to read their detailed profile information. 
		/// This includes more extensive details such as their email address, phone number, and job title. 
		/// This stage is crucial for us to pre-fill certain fields in the onboarding UI, 
		/// thereby simplifying the onboarding process for the user.
		/// </summary>
		ProfileRead,

		/// <summary>
		/// Added after the two sign-in steps; reordering would change stored values.
		/// </summary>
		MailAccessRequest,

		Exchange
	}
}
