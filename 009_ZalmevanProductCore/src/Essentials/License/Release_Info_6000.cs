/*
 * Exposes one static, reassignable string field, initially set to EditionName.Pro.
 */
using Zalmevan.Configurations.Entities;

namespace Zalmevan.ProductCore.Essentials.License
{
    public class Release_Info_6000
    {
        public static string FreeProPlusUpgradeEdition = EditionName.Pro;
    }
}
