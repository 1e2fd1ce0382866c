/*
 * Carries the inputs for one trigger of property update rules: audit source, module and submodule,
 * the audit record type, the source model identifier, the operation id and the changed attributes.
 * Three constructors fill different subsets. One takes an audit row object with optional rule,
 * attribute and exclusion lists. Another takes changed attributes as a name-to-value map with
 * primary identifiers and derives the name list from the map's keys. The parameterless one leaves
 * everything to property setters. Unset members stay null or zero, except EntityMonitoringAllowed,
 * which starts true.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules;

public class PuRuleTriggerParams
{
    public bool EntityMonitoringAllowed { get; set; } = true; //default

    //For AD Sync audit record
    public object AuditRowObject { get; set; }

    public AuditDataSource AuditDataSource { get; set; }
    public AuditDataModule AuditDataModule { get; set; }

    //to represent the submodule in the audit description.
    public string AuditDataSubModule { get; set; }

    public Type AuditLogRecordType { get; set; }
    public string SourceDataModelIdentifier { get; set; }
    public int OperationId { get; set; }

    public HashSet<int> ApplicableRules { get; set; }
    public List<string> ChangedAttributes { get; set; }
    public string trendEntityKey { get; set; }
    public string TaskContextInfo { get; set; }

    public Dictionary<string, object> changedAttributesWithValues { get; set; }
    public Dictionary<string, object> primaryIdentifiers { get; set; }
    //This parameter expects PU record types which need not be shown in PuRule transposer
    //for Ad Activity - this info entities like Sync, InactiveReviews ...
    //from ui - exportHistory, bulkmailaudit
    public List<PURecordingTypes> excludeRecordTypes { get; set; }

    /// <summary>
    /// Optional arguments default to zero or null, so a caller passing only the first six leaves
    /// the rule, attribute and exclusion filters unset.
    /// </summary>
    public PuRuleTriggerParams(object auditRowObject, AuditDataSource auditDataSource, AuditDataModule auditDataModule, string auditDataSubModule, Type auditLogRecordType, string sourceDataModelIdentifier, int operationId = 0,  List<string> changedAttributes = null, HashSet<int> applicableRules= null, List<PURecordingTypes> excludeRecordTypes = null)
    {
        AuditRowObject = auditRowObject;
        AuditDataSource = auditDataSource;
        AuditDataModule = auditDataModule;
        AuditDataSubModule = auditDataSubModule;
        AuditLogRecordType = auditLogRecordType;
        SourceDataModelIdentifier = sourceDataModelIdentifier;
        OperationId = operationId;
        ChangedAttributes = changedAttributes;
        ApplicableRules = applicableRules;
        this.excludeRecordTypes = excludeRecordTypes;
    }

    /// <summary>
    /// This form sets no operation id, applicable rules or exclusions, so they keep their defaults.
    /// </summary>
    public PuRuleTriggerParams(AuditDataSource auditDataSource, AuditDataModule auditDataModule,Type auditRecordType, string sourceDataModelIdentifier,Dictionary<string,object> changedAttributes,Dictionary<string,object> primaryIdentifier )
    {
        AuditDataSource = auditDataSource;
        AuditDataModule = auditDataModule;
        AuditLogRecordType = auditRecordType;
        SourceDataModelIdentifier = sourceDataModelIdentifier;
        AuditRowObject = null;
        this.changedAttributesWithValues = changedAttributes;
        this.primaryIdentifiers = primaryIdentifier;
        // The name list is built from the map's keys so both attribute views agree; a null map
        // throws here.
        ChangedAttributes = changedAttributes.Keys.ToList() ;
    }

    public PuRuleTriggerParams()
    {
        
    }
}
