namespace Zalmevan.ProductCore.Essentials.EmailHandler
{
    /// <summary>
    /// None is the zero value, meaning no schedule email.
    /// </summary>
    public enum ScheduleEmailType
    {
        None = 0,
        ProductAccount = 1,
        UserAccount = 2,
        Populate = 3,
        ProductEmail = 4,
        SpecificAccount = 5,
    }
}
