/*
 * Bot setup status; Disabled is 0, so an unset value reads as Disabled.
 */
namespace Zalmevan.Office365.Operations.TeamsBot.Config;

public enum BotConfiguredStatus
{
    Disabled, Running, Completed
}
