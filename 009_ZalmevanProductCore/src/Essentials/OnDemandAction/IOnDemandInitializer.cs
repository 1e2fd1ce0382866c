namespace Zalmevan.ProductCore.Essentials.OnDemandAction
{
    /// <summary>
    /// StaticInitializer takes no context, while Initialize gets a profile context.
    /// </summary>
    public interface IOnDemandInitializer
    {
        void StaticInitializer();

        void Initialize(OnDemandInitializerContextProfile context);
    }
}
