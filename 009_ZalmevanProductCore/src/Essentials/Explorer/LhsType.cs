namespace Zalmevan.ProductCore.Essentials.Explorer
{
    /// <summary>
    /// Left-hand pane view modes; zero is not defined.
    /// </summary>
    public enum LhsType
    {
        TreeView = 1,

        PsObject = 2,

        DrillDown = 3,

        QuickView = 4
    }
}
