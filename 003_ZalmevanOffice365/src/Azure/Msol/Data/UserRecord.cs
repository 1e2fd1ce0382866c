namespace Zalmevan.Office365.Azure.Msol.Data
{
    public static class UserRecord
    {
        /// <summary>
        /// MsolUser.UserSource: where the account comes from.
        /// </summary>
        public enum Source
        {
            Cloud = 0,
            Guest = 1,
            DirSynced = 2,
            DirSyncedWithGuestWithDirSync = 3,
            DirSyncedWithGuestWithoutDirSync = 4
        }
    }
}
