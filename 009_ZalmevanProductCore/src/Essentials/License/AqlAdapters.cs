/*
 * Plain data holders for the license code: a pack-name wrapper, plus model and product items whose
 * constructors copy selected fields from persistent model info, attribute and board records and
 * leave the rest for callers to fill.
 */
using Zalmevan.ProductCore.Essentials.License;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Zalmevan.ProductCore.Essentials.License
{
    public class AllowedInfo
    {
        public string packName { get; set; }
        /// <summary>
        /// The only constructor is private, so instances can be made only inside this class or
        /// through reflection.
        /// </summary>
        private AllowedInfo(string packName)
        {
            this.packName = packName;
        }
    }
    public class ModelItem
    {
        public virtual string name { get; set; }
        public virtual int attributeId { get; set; }
        public virtual string availableIn { get; set; }
        public virtual string PsModel { get; set; }
        public ModelItem()
        {
        }

        /// <summary>
        /// Copies only the name, so attributeId stays 0 and PsModel stays null;
        /// GlobalModelItems.AddItem keys such items by model name alone because attributeId is 0.
        /// </summary>
        public ModelItem(Reporting.Configuration.PersistentModelInfo PsModel)
        {
            name = PsModel.name;
        }

        public ModelItem(Configurations.Attributes.Attributes attribute)
        {
            name = attribute.attributeName;
            attributeId = attribute.attributeId;
            PsModel = attribute.persistentModel;
        }
    }

    public class ProductItem
    {
        public virtual int boardId { get; set; }

        public virtual int serviceId { get; set; }

        public virtual int id { get; set; }

        public virtual string name { get; set; }
        public virtual int type { get; set; }

        public virtual int edition { get; set; }
        public virtual bool isAllowed { get; set; }
        public virtual string allowedBy { get; set; }

        /// <summary>
        /// Starts as an empty string, not null, so callers that read it without setting it get "".
        /// </summary>
        public virtual string addOnId { get; set; } = "";

        public virtual string availableIn { get; set; }

        public ProductItem()
        {
        }

        /// <summary>
        /// Copies identity and type from the board item; edition, isAllowed, allowedBy and
        /// availableIn keep their defaults until set.
        /// </summary>
        public ProductItem(ProductCore.Essentials.ReportBoard.PersistentObjects.BoardItem item)
        {
            boardId = item.boardId;
            serviceId = item.serviceId;
            id = item.id;
            name = item.name;
            type = item.type;
        }
    }
}
