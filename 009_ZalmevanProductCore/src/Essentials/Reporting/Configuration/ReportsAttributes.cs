/*
 * A property bag with no logic that ties an attribute, by id and as an Attributes object, to a
 * configuration type. It adds display settings such as priority, sort order, width, a client
 * transformer and a custom name.
 */
namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    using System.Collections.Concurrent;
    using System.Dynamic;
    using Zalmevan.Common.Constants;
    using Zalmevan.Common.Extensions;
    using Zalmevan.Common.Utils;
    using Zalmevan.ProductCore;
    using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
    using Zalmevan.ProductCore.Persistence;
    using NHibernate.Criterion;
    public class ReportsAttributes
    {
        public virtual int uniqueId { get; set; }
        public virtual int configTypeId { get; set; }  //NOSONAR
        public virtual int attributeId { get; set; }
        public virtual int priority { get; set; }
        public virtual int sortby { get; set; }
        public virtual int sortByPriority { get; set; }
        public virtual int width { get; set; }
        public virtual string clientTransformer { get; set; }
        public virtual string customAttributeName { get; set; }
        public virtual Attributes attributes { get; set; }
        public virtual int configType { get; set; }
    }
}
