namespace Zalmevan.ProductCore.Essentials.License
{
    public enum AllowedStatusEnums
    {
        /// <summary>
        /// denied is zero, so an unset status reads as denied.
        /// </summary>
        allowed = 1, denied = 0, isPartiallyAllowed = 2
    }
}
