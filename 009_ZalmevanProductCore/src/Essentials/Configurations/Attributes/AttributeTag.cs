namespace Zalmevan.ProductCore.Essentials.Configurations.Attributes
{
    public enum AttributeTag
    {
        /// <summary>
        /// None is the zero value, meaning the attribute has no special tag.
        /// </summary>
        None = 0,
        /*
         * Used to pick the attribute during counting items whose date has been expired
         * Mostly will be used when populating expiring in 30 days card
         */
        Expiry = 1,

        /*
         * Used to pick the users whose password has been expired
         */
        Outdated = 2,

        /*
         * Used to pick the users whose password will be expired soon
         */
        Upcoming = 3,

        /*
         * Used to pick the value as it is from data table
         * For eg: in mailboxes quota panel value displayed is already aggregated hence the value needs to be displayed as it is
         */
        Count = 4,

        /*
         * Used to pick the value as Percentage
         * For Eg: in mailboxes quota panel value calculated value needs to be displayed as percentage
         */
        Percentage = 5,

        /*
         * Used to pick the value for which, delete option has to be displayed.
         */
        Delete =6,
        /*
         * used to pick the values like Used, Total Quota. It is to show the unit
         * Eg: 20GB or 200TB 
         */
        Storage = 7,

        /*
         * Used to pick yes values only. Applies for MFA stats.
         */
        YesOnly=8,

        /*
         * Used to pick multiple values form Unique data
         */
        Multiple = 9
    }
}
