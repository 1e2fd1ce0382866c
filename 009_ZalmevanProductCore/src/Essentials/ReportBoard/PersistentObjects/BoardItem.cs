/*
 * Entry listed under a board category, identified by its board, tab, category and service together
 * with its own id, type and seqId. type holds a FeatureType value as an int, and each ISidebarItem
 * checker compares that value with its own feature type before deciding access. Equals and
 * GetHashCode define the identity used in sets and dictionaries.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects
{
    public class BoardItem
    {
        public virtual int boardId { get; set; }
        public virtual int serviceId { get; set; }
        public virtual int categoryId { get; set; }
        public virtual int tabId { get; set; }
        public virtual int id { get; set; }
        public virtual string name { get; set; }
        public virtual int type { get; set; }
        public virtual int seqId { get; set; }
        public virtual string icon { get; set; }
        public virtual string fullName { get; set; }
        public virtual string description { get; set; }
        public virtual string filters { get; set; }
        public virtual int viewId { get; set; }
        public virtual Dictionary<string, dynamic> data { get; set; }
        public virtual string data_json { get; set; }
        public virtual string linkTo { get; set; }
        public virtual string linkConfig { get; set; }

        public virtual string color { get; set; }
        public virtual int delegationType { get; set; }
        /// <summary>
        /// Equal only when all seven fields match (boardId, serviceId, categoryId, tabId, id, type
        /// and seqId), so the same id placed at two seqId values counts as two items.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null || !(obj is BoardItem)) return false;
            var b = (BoardItem)obj;
            if (b.boardId == this.boardId && b.categoryId == this.categoryId && b.tabId == this.tabId
                && b.id == this.id && b.type == this.type && b.seqId == this.seqId && b.serviceId == this.serviceId) return true;
            return false;
        }
        /// <summary>
        /// The hash uses five of those fields and leaves out tabId and serviceId; items that are
        /// equal still get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (this.boardId.ToString() + "|" + this.categoryId.ToString() + "|"
                + this.id.ToString() + "|" + this.type.ToString() + "|" + this.seqId.ToString()).GetHashCode();
        }
    }
}
