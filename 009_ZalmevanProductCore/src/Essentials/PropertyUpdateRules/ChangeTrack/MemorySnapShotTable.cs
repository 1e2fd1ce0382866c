/*
 * Declares two classes in the change-track namespace, the public SnapshotType1 and the internal
 * SnapshotUtil. Neither has any fields, properties or methods, so neither holds state nor does any
 * work.
 */
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System.Collections.Concurrent;
using Zalmevan.Common.Extensions;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack
{
    public class SnapshotType1
    {
      
    }

    /// <summary>
    /// Util class 
    /// </summary>
    class SnapshotUtil
    {
        
    }
}
