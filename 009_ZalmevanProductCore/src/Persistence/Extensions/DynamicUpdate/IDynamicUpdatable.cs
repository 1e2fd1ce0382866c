using NHibernate;

namespace Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate
{
    /// <summary>
    /// An entity that DynamicUpdateExtension can attach to a session, so a flush writes only the
    /// changed columns.
    /// </summary>
    public interface IDynamicUpdatable
    {
        ISession ProxyDBSession { get; set; }
    }
}
