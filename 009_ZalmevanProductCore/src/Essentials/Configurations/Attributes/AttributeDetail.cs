namespace Zalmevan.ProductCore.Essentials.Configurations.Attributes
{
    public enum AttributeDetail
    {
        /// <summary>
        /// Values look like bit flags (1, 2, 64), though the enum is not marked Flags.
        /// </summary>
        unique = 1,
        longstring = 2,
        takeavgfortotalinstat = 64
    }
}
