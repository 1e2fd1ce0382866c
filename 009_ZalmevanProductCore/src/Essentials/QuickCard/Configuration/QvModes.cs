namespace Zalmevan.ProductCore.Essentials.QuickCard.Configuration
{
    /// <summary>
    /// All is the zero value.
    /// </summary>
    public enum QvModes
    {
        All=0,
        List=1,
        Gallery=2,
        StaticClient=3
    }
}
