namespace Zalmevan.Office365.MicrosoftTeam.Chat.Data;

/// <summary>
/// The basic Teams reactions, parsed from the reaction type names that Graph sends, numbered as
/// StatsUpdater counts them on a message (1 like, 2 angry, 3 sad, 4 laugh, 5 heart, 6 surprised);
/// every other reaction folds into other (7), as ChatMessageReaction.GetOnlyBasicReactionType does.
/// </summary>
public enum TeamsChatReactions
{
    like = 1,
    angry = 2,
    sad = 3,
    laugh = 4,
    heart = 5,
    surprised = 6,
    other = 7
}
