using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema
{
    /// <summary>
    /// Tracked object; ids are held both as a string and as a set.
    /// </summary>
    public interface IObject
    {
        string ObjectType { get; set; }

        string IdsString { get; set; }

        string DisplayName { get; set; }

        HashSet<ObjectIdInfo> Ids { get; set; }
    }
}
