/*
 * Two profile-path kinds; LocalProfilePath is 0, so it is the default value.
 */
namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public enum ProfilePathTypeEnum
    {
        LocalProfilePath = 0,
        RoamingProfilePath = 1
    }
}
