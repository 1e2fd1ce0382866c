/*
 * Holds one tab of a report board and its display settings, keyed by board, service and tab id.
 * Runtime-only lists carry the tab's categories. GetCopyWithoutCategory gives a shallow copy with
 * an empty category list, and equality follows the same three ids that BoardTabMap uses as the
 * key.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects
{
    public class BoardTab
    {
        public virtual int boardId { get; set; }
        public virtual int serviceId { get; set; }
        public virtual int tabId { get; set; }
        public virtual string name { get; set; }
        public virtual String description { get; set; }
        public virtual string icon { get; set; }
        public virtual int seqId { get; set; }
        public virtual string banner { get; set; }
        // categoryList do not get persistent to Database, as it won't require
        public virtual List<BoardCategory> categoryList { get; set; }
        public virtual int totalCategories { get; set; }
        public virtual int totalItems { get; set; }
        /// <summary>
        /// BoardTabMap does not map this field or data, so on a loaded tab they stay null until
        /// code sets them.
        /// </summary>
        public virtual List<BoardCategory> subCategory { get; set; }
        public virtual string linkTo { get; set; }
        public virtual string linkConfig { get; set; }
        public virtual Dictionary<string, object> data { get; set; }
        public virtual string data_json { get; set; }
        public virtual string color { get; set; }

        public BoardTab() { }
        public BoardTab(int tabId)
        {
            this.tabId = tabId;
        }

        public virtual BoardTab GetCopyWithoutCategory()
        {
            // MemberwiseClone is shallow, so subCategory and the data dictionary are still shared
            // with the original tab.
            BoardTab temp= (BoardTab)this.MemberwiseClone();
            // A fresh list means categories added to the copy never show up in the original's
            // categoryList.
            temp.categoryList = new List<BoardCategory>();
            return temp;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is BoardTab))
                return false;
            else
            {
                BoardTab toCompare = (BoardTab)obj;
                if (toCompare.boardId == boardId && toCompare.tabId == tabId && toCompare.serviceId == serviceId)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Leaves out serviceId, which is fine because equal tabs still hash alike. For example,
        /// boardId 3 and tabId 7 hash the string "3|7". Tabs that differ only in serviceId collide
        /// but stay unequal.
        /// </summary>
        public override int GetHashCode()
        {
            return (boardId.ToString() + "|" + tabId.ToString()).GetHashCode();
        }
    }
}
