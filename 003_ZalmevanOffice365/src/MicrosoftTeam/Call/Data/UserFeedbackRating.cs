/*
 * Ratings from NotRated to Excellent are powers of two; UnRated is 33.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

public enum UserFeedbackRating
{
    UnKnown = 0,
    NotRated = 1,
    Bad = 2,
    Poor = 4,
    Fair = 8,
    Good = 16,
    Excellent = 32,
    UnRated = 33,
}
