using Zalmevan.ProductCore.Essentials.Explorer;

namespace Zalmevan.ProductCore.Essentials.Explorer
{
    /// <summary>
    /// Values start at 1, so zero is not a defined config type.
    /// </summary>
    public enum SubCategoryConfigType
    {
        DropDown = 1,

        Chart = 2
    }
}
