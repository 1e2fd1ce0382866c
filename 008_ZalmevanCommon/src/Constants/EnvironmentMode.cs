namespace Zalmevan.Common.Constants
{
	/// <summary>
	/// Despite Flags these are plain numbers; Windows_Kestrel is 3, equal to Production combined
	/// with Cloud.
	/// </summary>
	[System.Flags]
	public enum EnvironmentMode
	{
		Development = 0,
		Production = 1,
		/// <summary>
		/// Deployed in cloud environment such as Google/Azure
		/// </summary>
		Cloud = 2,

		Windows_Kestrel=3,
	}
}
