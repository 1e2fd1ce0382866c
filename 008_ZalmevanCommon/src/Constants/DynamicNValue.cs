namespace Zalmevan.Common.Constants
{
	/// <summary>
	/// Starts at 100 so these values do not collide with small numeric counts.
	/// </summary>
	public enum DynamicNValue
	{
		/// <summary>
		/// Last
		/// </summary>
		Last = 100,

		/// <summary>
		/// Next
		/// </summary>
		Next = 101,

		/// <summary>
		/// Over
		/// </summary>
		Over = 102
	}
}
