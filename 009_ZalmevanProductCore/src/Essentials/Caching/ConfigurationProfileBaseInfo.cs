using Zalmevan.Configurations.Enums;

namespace Zalmevan.ProductCore.Essentials.Caching;

/// <summary>
/// Profile data whose fields are filled by other code; several stay at defaults unless set on
/// request.
/// </summary>
public class ConfigurationProfileBaseInfo
{
    public int id { get; set; }
    public int profileType { get;set; }

    public string displayName { get; set; }

    public string delegationName { get;set; }
    
    public string classType { get; set; }

    public bool isRoleCreationTab { get;set; }
    
    public bool isDelegationNeeded { get;set; }
    
    public bool isAdvanceMode { get;set; }
    
    public string accessRuleEnum { get; set; }
    public int delegationReportId { get; set; }
    public int reportId { get;set; }
    public int allObjectReport { get; set; }
    public int createByYou { get; set; }
    public int createByOther { get; set; }

    //These fields are set on demand.Not by default
    public long ownerAccessValue { get; set; }
    public long publicRoleAccessValue { get; set; }

    //This onHoldFilterRule is set on demand. Not by default
    public QueryBuilder.QueryRule onHoldFilterRule { get; set; }

    //this is needed when we need cpi reference
    public string cpiName { get; set; }
}
