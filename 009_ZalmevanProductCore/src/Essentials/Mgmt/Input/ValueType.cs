namespace Zalmevan.ProductCore.Essentials.Mgmt.Input
{
    /// <summary>
    /// Static is the zero value, so an unset input reads as static.
    /// </summary>
    public enum ValueType
    {
        Static = 0,
        Dynamic = 1,
        Runtime = 2,
        ContextValue = 3,
        RunTimeGenerator = 4
    }
}
