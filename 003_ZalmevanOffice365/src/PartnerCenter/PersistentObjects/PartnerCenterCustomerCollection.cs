/*
 * Property-only classes for a customer listing. The collection holds a page of PartnerCustomer
 * items plus continuationToken, totalCount and self/next link nodes. Each link node carries a uri,
 * a method and headers, and each customer nests a CompanyProfile.
 */
using System.Collections.Generic;

namespace Zalmevan.Office365.PartnerCenter.PersistentObjects
{
    public class PartnerCenterCustomerCollection
    {
        /// <summary>
        /// Together with links.next, this is the field that describes the page after this one.
        /// </summary>
        public virtual string continuationToken { get; set; }
        public virtual int totalCount { get; set; }
        public virtual List<PartnerCustomer> items { get; set; }
        public virtual PLinks links { get; set; }
        public virtual object attributes { get; set; }
    }
    public class PLinks
    {
        public virtual PLinkNode self { get; set; }
        public virtual PLinkNode next { get; set; }
    }
    public class PLinkNode
    {
        public virtual string uri { get; set; }
        public virtual string method { get; set; }
        /// <summary>
        /// Headers are kept as key/value pairs, not as a dictionary.
        /// </summary>
        public virtual List<KeyValue> headers { get; set; }
    }
    public class KeyValue
    {
        public virtual string key { get; set; }
        public virtual string value { get; set; }
    }
    public class PartnerCustomer
    {
        public virtual string id { get; set; }
        public virtual CompanyProfile companyProfile { get; set; }
        public virtual string relationshipToPartner { get; set; }
        /// <summary>
        /// Links and attributes are typed object, so their contents aren't bound to any shape.
        /// </summary>
        public virtual object links { get; set; }
        public virtual object attributes { get; set; }
    }
    public class CompanyProfile
    {
        public virtual string tenantId { get; set; }
        public virtual string domain { get; set; }
        public virtual string companyName { get; set; }
        public virtual object links { get; set; }
        public virtual object attributes { get; set; }
    }
}
