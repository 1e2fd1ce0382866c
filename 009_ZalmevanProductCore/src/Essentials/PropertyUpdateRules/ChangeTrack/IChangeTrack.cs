namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack
{
    /// <summary>
    /// Marks a persistent object whose changes are tracked (MsolUser).
    /// </summary>
    public interface IChangeTrack
    {
    }
}
