namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger
{
    /// <summary>
    /// Layout of a Teams bot message; the notify info holds it as TemplateId.
    /// </summary>
    public enum TeamsBotMessageTemplate
    {
        Default,
        Custom,
        AdaptiveCardDesign1,
        AdaptiveCardDesign2,
        AdaptiveCardDesign3,
        ReminderSummary,
        CollaborationWithSharedContent,
    }
}
