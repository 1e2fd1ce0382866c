namespace Zalmevan.Common.Extensions
{
    /// <summary>
    /// Small value helpers the reporting code calls in extension form.
    /// </summary>
    public static class ValueExtension
    {
        public static bool IsFalse(this bool value) => !value;
    }
}
