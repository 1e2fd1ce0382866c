using System;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Enum
{
    /// <summary>
    /// Powers of two so rights combine; Unknown is zero, meaning no rights.
    /// </summary>
    [Flags]
    public enum WorkflowAccessrule
    {
        Unknown = 0,
        ViewWorkflow = 1,
        ModifyWorkflow = 2,
        ExecuteWorkflow = 4,
        CloneWorkflow = 8,
        DeleteWorkflow = 16
    }
}
