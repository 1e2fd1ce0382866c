using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.AssociatedRuleConfig
{
    /// <summary>
    /// Holds only a static mapping set from elsewhere; it is null until assigned, so readers must
    /// tolerate a null value before configuration loads.
    /// </summary>
    public class AssociatedRuleConfigCache
    {
        /// <summary>
/// This Dictionary <Table Name> provides the Attribute Name Mapping (<Table Name,<Event_Handler TypeName : <target.entity.attribute,source.attribute_from_event_handler>,<target.entity.attribute,source.attribute_from_event_handler>..>).
/// </summary> <example> for each Table_Name
/// { "ObjectEntity" : { "OfficeLocation" : { "ObjectEntity.OfficeLocation" : "AssociatedLocation.Name", "UserEntity.OfficeLocation" : "AssociatedLocation.Name" }},</example>
public static Dictionary<string, Dictionary<string, Dictionary<string, string>>> mappingList { get; set; }
    }
}
