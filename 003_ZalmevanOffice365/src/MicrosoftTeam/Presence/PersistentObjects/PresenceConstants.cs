namespace Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects
{
    public static class PresenceConstants
    {
        /// <summary>
        /// The userPropertyType values of DailyPresenceDataByUserProperties rows, the numbers of
        /// TeamsUserPropertyType.
        /// </summary>
        public static class UserPropertyType
        {
            public const int Department = (int)TeamsUserPropertyType.Department;
            public const int JobTitle = (int)TeamsUserPropertyType.JobTitle;
            public const int City = (int)TeamsUserPropertyType.City;
            public const int Country = (int)TeamsUserPropertyType.Country;
            public const int State = (int)TeamsUserPropertyType.State;
            public const int Company = (int)TeamsUserPropertyType.CompanyName;
            public const int Manager = (int)TeamsUserPropertyType.Manager;
        }

        /// <summary>
        /// Keys of the task data that the presence sync passes on.
        /// </summary>
        public static class CommonConstant
        {
            public const string usedSqlAggregation = nameof(usedSqlAggregation);
        }
    }

    /// <summary>
    /// Names of the fields that the presence stats are scoped by.
    /// </summary>
    public static class ConstStatConfig
    {
        public static class subFields
        {
            public const string TenantId = nameof(TenantId);
        }
    }
}
