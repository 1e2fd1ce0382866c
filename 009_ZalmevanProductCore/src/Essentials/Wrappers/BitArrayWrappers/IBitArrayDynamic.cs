namespace Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers
{
    /// <summary>
    /// Marks a type used as the generic argument of BitArrayDynamic, giving its columns their own
    /// length entry.
    /// </summary>
    public interface IBitArrayDynamic
    {
    }
}
