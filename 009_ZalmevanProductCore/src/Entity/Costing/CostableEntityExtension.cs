/*
 * True only when the stored costing status equals Enable; OnHold or any other status gives false.
 */
namespace Zalmevan.ProductCore.Entity.Costing
{
    public static class CostableEntityExtension
    {
        public static bool IsEnabled<T>(this T costableEntity) where T : class, ICostableEntity
        {
            return costableEntity.CostingStatus == (int)CostingStatus.Enable;
        }
    }
}
