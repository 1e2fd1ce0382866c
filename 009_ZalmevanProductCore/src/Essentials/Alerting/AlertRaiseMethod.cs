/*
 * Ways an alert can be raised; Single is 0 and so the default value.
 */
namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public enum AlertRaiseMethod
    {
        Single,
        Multiple,
        Default,
        OncePerObject,
    }
}
