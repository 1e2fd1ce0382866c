namespace Zalmevan.ProductCore.Essentials.Dashboard
{
    /// <summary>
    /// Key names for a pair holding a display key and its raw key.
    /// </summary>
    public static class KeyRawKey
    {
        public const string Key = "Key";

        public const string RawKey = "RawKey";
    }
}
