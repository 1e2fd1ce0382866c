namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard
{
    /// <summary>
    /// Kind of card an Execute action comes from; its name starts the action's verb, e.g.
    /// "WorkflowApprovalUnit-approve".
    /// </summary>
    public enum AdativeCardType
    {
        WorkflowApprovalUnit,
    }
}
