namespace Zalmevan.ProductCore.Essentials.Mgmt.Template
{
    /// <summary>
    /// Categories of a management object template, stored as an int in templateCategory.
    /// </summary>
    public static class TemplateCategory
    {
        public const int MoHub = 1;
    }
}
