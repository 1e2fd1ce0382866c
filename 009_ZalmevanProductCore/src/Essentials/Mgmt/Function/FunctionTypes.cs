namespace Zalmevan.ProductCore.Essentials.Mgmt.Function
{
    /// <summary>
    /// None is the zero value; the numbers identify function kinds and must stay stable.
    /// </summary>
    public enum FunctionTypes
    {
        None = 0,
        Update = 1,
        Create = 2,
        Delete = 3,
        Enable = 4,
        Disable = 5,
        Restore = 6,
        Get = 7,
        Promptless = 8,
        DeletePermanently = 9
    }
}
