namespace Zalmevan.Office365.MicrosoftTeam.Chat.Data;

/// <summary>
/// The basic Teams reactions, numbered 1 to 6 as the reaction type names that Graph sends
/// (like, heart, laugh, angry, sad, surprised); every other reaction folds into other (7), as
/// ChatMessageReaction.GetOnlyBasicReactionType does.
/// </summary>
public enum TeamsChatReactions
{
    like = 1,
    heart = 2,
    laugh = 3,
    angry = 4,
    sad = 5,
    surprised = 6,
    other = 7
}
