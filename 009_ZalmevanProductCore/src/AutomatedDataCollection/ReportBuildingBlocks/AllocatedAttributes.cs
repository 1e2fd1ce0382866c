/*
 * Hands out a stable numeric attribute id for each pair of persistent model name and attribute
 * name, stored as AllocatedAttributes rows that AllocatedAttributesMap maps with attributeId as
 * the key. AttributeAssigner.getAttributeId looks up a row matching both names and returns its id.
 * When no row exists, or the row's id is zero, it takes the next sequence value for
 * AllocatedAttributes, adds the runtime offset, inserts a new row and returns that id.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.ProductCore.DataBase;

namespace Zalmevan.ProductCore.AutomatedDataCollection.ReportBuildingBlocks
{
    public class AllocatedAttributes
    {
        public virtual string persistentModel
        {
            get;
            set;
        }

        public virtual long attributeId
        {
            get;
            set;
        }

        public virtual string attributeName
        {
            get;
            set;
        }
    }

    public class AllocatedAttributesMap : ClassMapping<AllocatedAttributes>
    {
        public AllocatedAttributesMap()
        {
            this.Id(x => x.attributeId);
            this.Property(x => x.persistentModel);
            this.Property(x => x.attributeName);
        }
    }

    public class AttributeAssigner
    {
        /// <summary>
        /// Every id handed out at runtime is shifted by this offset, so a sequence value of 5
        /// becomes 999990005.
        /// </summary>
        public static long runTimeAttributeStartOffset = 999990000;
        public static long getAttributeId(string persistentModel, string attributeName)
        {
            AllocatedAttributes allocatedAttributes = DBService.FetchDatabaseFirstItem<AllocatedAttributes>(Restrictions.And(Restrictions.Eq("persistentModel",persistentModel),Restrictions.Eq("attributeName",attributeName)));
            // A stored row whose id is zero is handled like a missing row, so a fresh id is
            // allocated and inserted for the same pair of names.
            if (null == allocatedAttributes || allocatedAttributes.attributeId == 0)
            {
                long nextIdentifier = runTimeAttributeStartOffset + SequenceIdGenerator.GetNext<AllocatedAttributes>();
                AllocatedAttributes newAllocation = new AllocatedAttributes() { attributeName = attributeName, persistentModel = persistentModel, attributeId = nextIdentifier };
                DBService.Insert(newAllocation, false);
                return newAllocation.attributeId;
            }
            else
            {
                return allocatedAttributes.attributeId;
            }
        }
    }
}
