/*
 * Board category entity with its NHibernate mapping, holding a subMenu list of BoardItem entries
 * under one tab of a board. Its identity is the four-part key boardId, serviceId, tabId and
 * categoryId, which serves both as the composite id and as the basis of Equals. subMenu,
 * categories and data are not mapped and exist only in memory. GetCopyWithoutSubMenu gives a copy
 * whose subMenu can be refilled without touching the original.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects
{
    public class BoardCategory
    {
        public virtual int boardId { get; set; }
        public virtual int serviceId { get; set; }
        public virtual int tabId { get; set; }
        public virtual int categoryId { get; set; }
        public virtual string name { get; set; }
        public virtual string description { get; set; }
        public virtual string color { get; set; }
        public virtual string icon { get; set; }
        public virtual int seqId { get; set; }
        public virtual int size { get; set; }
        public virtual List<BoardItem> subMenu { get; set; }
        public virtual int totalItems { get; set; }
        public virtual int groupId { get; set; }
        public virtual List<int> categories { get; set; }
        public virtual string linkTo { get; set; }
        public virtual string linkConfig { get; set; }
        public virtual Dictionary<string, dynamic> data { get; set; }
        public virtual string data_json { get; set; }

        /// <summary>
        /// Shallow copy: the categories list and the data dictionary stay shared with the original,
        /// while subMenu becomes a new empty list.
        /// </summary>
        public virtual BoardCategory GetCopyWithoutSubMenu()
        {
            var c = (BoardCategory)this.MemberwiseClone();
            c.subMenu = new List<BoardItem>();
            return c;
        }
        
        /// <summary>
        /// Equal only when all four key fields match: boardId, tabId, categoryId and serviceId.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null || !(obj is BoardCategory)) return false;
            var b = (BoardCategory)obj;
            if (b.boardId == this.boardId && b.tabId == this.tabId && b.categoryId == this.categoryId
                && b.serviceId == this.serviceId ) return true;
            return false;
        }
        /// <summary>
        /// The hash leaves out serviceId, so categories that are equal still hash alike; categories
        /// that differ only in serviceId share a hash, such as "1|2|3".
        /// </summary>
        public override int GetHashCode()
        {
            return (this.boardId.ToString() + "|" + this.tabId.ToString() + "|" + this.categoryId.ToString()).GetHashCode();
        }
    }

    public class BoardCategoryMap : ClassMapping<BoardCategory>
    {
        public static string tableName = "productcore_reportboard_" + StringUtil.CamelCaseToUnderscroreCase(nameof(BoardCategory));

        public BoardCategoryMap()
        {
            Table(tableName);
            // Four-column composite key, the same fields compared in Equals.
            ComposedId(map =>
            {
                map.Property(x => x.boardId);
                map.Property(x => x.serviceId);
                map.Property(x => x.tabId);
                map.Property(x => x.categoryId);
            });
            Property(x => x.name);
            // description and data_json are given an explicit column length of 4001.
            Property(x => x.description, mapping => { mapping.Length(4001); });
            Property(x => x.color);
            Property(x => x.icon);
            Property(x => x.seqId);
            Property(x => x.size);
            Property(x => x.totalItems);
            Property(x => x.groupId);
            Property(x => x.linkTo);
            Property(x => x.linkConfig);
            Property(x => x.data_json, mapping => { mapping.Length(4001); });
        }
    }
}
