namespace Zalmevan.ProductCore.Helpers.Patch.Hotfix
{
    /// <summary>
    /// The three phases of a plugin's hotfix, run by HotfixPatchHandler.
    /// </summary>
    public interface IHotfixPatch
    {
        bool PrePatch();

        bool Patch();

        bool PostPatch();
    }
}
