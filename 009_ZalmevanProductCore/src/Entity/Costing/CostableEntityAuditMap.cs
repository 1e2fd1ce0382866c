/*
 * Extends the inherited audit mapping so TransactionId is persisted as a column.
 */
namespace Zalmevan.ProductCore.Entity.Costing
{
    public class CostableEntityAuditMap : EntityAuditMapping<CostableEntityAudit>
    {
        public CostableEntityAuditMap() : base(false)
        {
            Property(x => x.TransactionId);
        }
    }
}
