/*
 * Writes one audit row for a change to a costable entity. The row records the entity's concrete
 * type name, the action code, an optional detail and a transaction id. The static Add builds the
 * row through the private constructor and inserts it immediately.
 */
using Zalmevan.Configurations;
using Enums = Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Entity.Costing
{
    public class CostableEntityAudit : EntityAudit
    {
        protected internal virtual Guid TransactionId { get; set; }

        public CostableEntityAudit() { }

        private CostableEntityAudit(ICostableEntity costableEntity, Enums.ActionName action, Guid transactionId, string detail = null)
        {
            Prepare(costableEntity);
            TransactionId = transactionId;
            // Uses the runtime type rather than T, so a derived instance is recorded under its
            // concrete class name.
            Model = costableEntity.GetType().FullName;
            Action = (int)action;
            Detail = detail;
        }

        /// <summary>
        /// Add new Costable Audit with transaction id to the database
        /// </summary>
        /// <param name="costableEntity"></param>
        /// <param name="action"></param>
        public static void Add<T>(T costableEntity, Enums.ActionName action, Guid transactionId, string detail = null) where T : ICostableEntity
        {
            DBService.Insert(new CostableEntityAudit(costableEntity, action, transactionId, detail));
        }
    }
}
