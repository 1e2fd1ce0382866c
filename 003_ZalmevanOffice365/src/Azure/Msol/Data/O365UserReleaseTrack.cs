/*
 * Release track of a user; NotSet is -1, so 0 means Other.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum O365UserReleaseTrack
    {
        NotSet =-1,
        Other = 0,
        StagedRolloutOne = 1,
        StagedRolloutTwo = 2,
        Compass = 3,
        Dogfood = 4
    }
}
