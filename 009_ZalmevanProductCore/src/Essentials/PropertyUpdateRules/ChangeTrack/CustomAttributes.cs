/*
 * Extends Attributes with the per-row settings of the snapshot sheets: the persistent model a
 * column belongs to, a mapped name, whether it is a new or primary column, and callback class and
 * method names.
 */
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack
{
    public class CustomAttributes : Attributes
    {
        public virtual string PersistentModelName { get; set; }

        public virtual string MappingAttribute { get; set; }

        public virtual string TablePersistent { get; set; }

        public virtual bool AddNewColumn { get; set; }

        public virtual bool PrimaryAttribute { get; set; }

        public virtual string CallBackClassName { get; set; }

        public virtual string CallBackMethodName { get; set; }

        public virtual string auditDataModule { get; set; }
    }
}
