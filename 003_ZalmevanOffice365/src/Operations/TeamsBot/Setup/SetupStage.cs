/*
 * Bot setup stages are numbered 0 to 5 in declaration order, with None 0 first.
 */
namespace Zalmevan.Office365.Operations.TeamsBot.Setup;

public enum SetupStage
{
    None, AzureApp, BotRegistration, TeamsDevApp, TeamsDevAppManifestDownload, UpdateBotCofigDetails
}
