/*
 * Holds one row linking a member to the parent group that directly contains it and to the root
 * group it belongs under, with a nesting level. Identity rests on tenant, root group, parent group
 * and member only.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class GroupMembersExpandedView
    {
        /// <summary>
        /// The properties are virtual so NHibernate can build proxies for the class.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual System.Guid rootGroupId { get; set; }
        public virtual string rootGroupMail { get; set; }
        public virtual string rootGroupDisplayName { get; set; }
        public virtual System.Guid parentGroupId { get; set; }
        public virtual string parentGroupMail { get; set; }
        public virtual string parentGroupDisplayName { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual string memberDisplayName { get; set; }
        public virtual System.Guid memberId { get; set; }
        public virtual string memberMail { get; set; }
        public virtual int memberType { get; set; }
        public virtual int associationType { get; set; }
        public virtual int nestedLevel { get; set; }
        
        public override bool Equals(object obj)
        {
            var t = (GroupMembersExpandedView)obj;
            // Any other field, such as nestedLevel or memberType, is ignored when comparing.
            return t?.tenantId == tenantId && t.rootGroupId == rootGroupId && t.parentGroupId == parentGroupId && t.memberId == memberId;
        }
        public override int GetHashCode()
        {
            string[] fieldValues = { tenantId.ToString(), rootGroupId.ToString(), parentGroupId.ToString(), memberId.ToString() };
            // Hashing the same four fields joined by "|" gives equal hashes to objects that Equals
            // calls equal.
            return string.Join("|", fieldValues).GetHashCode();
        }
    }
}
