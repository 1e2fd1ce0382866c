/*
 * Flag values for directory sources; Azure|Google gives 3, and no member is named for 0.
 */
using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Constants
{
	[System.Flags]
	public enum DirectoryType
	{
		Azure = 1,
		Google = 2,
	}
}
