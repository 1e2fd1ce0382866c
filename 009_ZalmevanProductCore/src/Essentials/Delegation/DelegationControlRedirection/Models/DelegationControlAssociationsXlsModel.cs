/*
 * Row shapes for the association and property-mapping sheets that
 * DelegationControlRedirectionManager loads; each mapping prop is split at ':', and the part
 * before it names a delegation control.
 */
namespace Zalmevan.ProductCore.Essentials.Delegation.DelegationControlRedirection.Models
{
    public class DelegationControlAssociationsXlsModel
    {
        public virtual string PassiveDelegationControl { get; set; }
        public virtual string AssociationDelegationControl { get; set; }

        public class DelegationPropsMapping
        {
            public virtual string PassiveDelegationControlProp { get; set; }
            public virtual string AssociationDelegationControlProp { get; set; }
            public virtual int AssociatedAttributeId { get; set; }
        }
    }
}
