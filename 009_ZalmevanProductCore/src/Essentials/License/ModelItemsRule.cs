/*
 * Decides whether a model attribute is allowed under a license rule. A rule has its own status and
 * include flag plus IncludedItems entries keyed by model name, each with its own status, flag and
 * attribute ids, and IsAttributeAllowed works down from the rule to that list.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.License;

public class ModelItemsRule {
    public AllowedStatusEnums allowedStatus { get; set; }
    public string? type { get; set; }
    public bool toInclude { get; set; }
    public Dictionary<string, IncludedItems> includedItems { get; set; }

    public ModelItemsRule() {
        includedItems = new Dictionary<string, IncludedItems>();
    }

    /// <summary>
    /// Only rules whose type is "column" are evaluated; any other type, or an exception, gives
    /// denied.
    /// </summary>
    public AllowedStatusEnums GetAllowedStatus(string modelName, int ItemId) {
        AllowedStatusEnums result = AllowedStatusEnums.denied;
        try {
            if (type == "column") {
                result = IsAttributeAllowed(modelName, ItemId);
            }
        } catch (Exception ex) {
            Log.Exception(ex);
        } 
        return result;
    }
    
    /// <summary>
    /// With a partially allowed rule and toInclude true, a model missing from includedItems gets
    /// the inverse, enum value 0. A listed attribute takes the entry's toInclude, an unlisted one
    /// its inverse, and attributeId 0 returns the rule's partial status itself.
    /// </summary>
    public AllowedStatusEnums IsAttributeAllowed(string modelName, int attributeId) {
        try {
            if (allowedStatus == AllowedStatusEnums.isPartiallyAllowed) {
                if (includedItems.TryGetValue(modelName, out IncludedItems? includedItem)) {
                    if (includedItem.allowedStatus == AllowedStatusEnums.isPartiallyAllowed) {
                        if (attributeId == 0) return allowedStatus;
                        if (includedItem.includedItems.Contains(attributeId)) {
                            return getStatus(includedItem.toInclude);
                        } else {
                            return getInverseStatus(includedItem.toInclude);
                        }
                    } else {
                        // When the entry is not partially allowed, the rule's toInclude decides,
                        // not the entry's.
                        return getStatus(toInclude);
                    }
                } else {
                    return getInverseStatus(toInclude);
                }
            } else {
                return getStatus(toInclude);
            }
        } catch (Exception ex) {
            Log.Exception(ex);
        }
        return AllowedStatusEnums.denied;
    }

    /// <summary>
    /// True maps to enum value 1 and false to 0, so the result depends on how AllowedStatusEnums is
    /// numbered.
    /// </summary>
    public AllowedStatusEnums getStatus(bool status) => (AllowedStatusEnums) (status ? 1 : 0);

    public AllowedStatusEnums getInverseStatus(bool status) => (AllowedStatusEnums) (status ? 0 : 1);
}

public class IncludedItems {
    public AllowedStatusEnums allowedStatus { get; set; }
    public bool toInclude { get; set; }
    public List<int> includedItems { get; set; }

    public IncludedItems() {
        includedItems = new List<int>();
    }
}
