/*
 * Holds shared static string values for a default login user name and an Active Directory product
 * name.
 */
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.Constants
{
    public class NameConstants
    {
        public NameConstants()
        {

        }

        public static string DefaultUserName = "ZalmeVanLoginUser";
        public static string ProductNameActiveDirectory = "ActiveDirectory";

    }
}
