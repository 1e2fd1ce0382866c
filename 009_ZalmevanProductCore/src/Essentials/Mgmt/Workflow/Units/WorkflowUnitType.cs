namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units
{
    /// <summary>
    /// Unknown is the zero value.
    /// </summary>
    public enum WorkflowUnitType
    {
        Unknown = 0,
        ActionUnit=1,
        ConditionUnit = 2,
        SwitchUnit = 3,
        ApprovalUnit = 4,
        EmailUnit = 5 ,
        AiNode = 6,
        Action = 7,
    }
}
