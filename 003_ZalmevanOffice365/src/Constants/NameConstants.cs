/*
 * Holds the short product name string used for Office 365.
 */
namespace Zalmevan.Office365.Constants;

public class NameConstants
{
	public static string ProductNameOffice365 = "O365";

	public NameConstants()
	{
	}
}
