/*
 * Board entity together with its NHibernate by-code mapping. A board's identity is the pair
 * boardId and serviceId: BoardMap uses that pair as the composite key, and Equals and GetHashCode
 * compare the same pair, so two services can reuse one boardId. Tabs and the data dictionary are
 * held in memory only, while data_json is a stored column. GetNextBoardId issues new ids above a
 * fixed offset, and GetCopyWithoutTabs gives a copy whose tab list can be filled separately.
 */
using System;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.DataBase;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects
{
    public class Board
    {
        public virtual ModulesEnum module { get; set; }
        public virtual int? scopeType { get; set; }
        public virtual long createdBy { get; set; }
        public virtual int boardId { get; set; }
        public virtual string title { get; set; }
        public virtual string description { get; set; }
        public virtual bool isDefault { get; set; }
        public virtual bool hidden { get; set; }
        public virtual string icon { get; set; }
        public virtual int seqId { get; set; }
        /// <summary>
        /// BoardMap does not map this list; it is filled in memory and replaced by an empty list in
        /// GetCopyWithoutTabs.
        /// </summary>
        public virtual List<BoardTab> tabs { get; set; }
        public virtual string banner { get; set; }
        public virtual int totalTabs { get; set; }
        public virtual int totalCategories { get; set; }
        public virtual int totalItems { get; set; }
        public virtual int serviceId { get; set; }
        public virtual string linkTo { get; set; }
        public virtual string linkConfig { get; set; }
        public virtual int versionId { get; set; }
        public virtual bool isLinked { get; set; }
        /// <summary>
        /// BoardMap maps data_json but not this dictionary.
        /// </summary>
        public virtual Dictionary<string, dynamic> data { get; set; }
        public virtual string data_json { get; set; }

        /// <summary>
        /// Offset added to every generated id, so a sequence value of 42 becomes board id 1000042.
        /// </summary>
        public static readonly int CustomProfileIdStartRange = 1000000;
        /// <summary>
        /// Takes the next value of the Board sequence and adds CustomProfileIdStartRange to it.
        /// </summary>
        public static int GetNextBoardId()
        {
            return SequenceIdGenerator.GetNextInt<Board>(null) + Board.CustomProfileIdStartRange;
        }

        /// <summary>
        /// Two boards are equal when boardId and serviceId both match, the same pair BoardMap uses
        /// as the key; every other field is ignored.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null || !(obj is Board)) return false;
            Board b = (Board)obj;
            if (b.boardId == this.boardId && b.serviceId == this.serviceId) return true;
            return false;
        }
        /// <summary>
        /// Hashes the text "boardId|serviceId", e.g. boardId 7 and serviceId 3 give "7|3", so equal
        /// boards hash alike; the separator keeps 1 and 23 apart from 12 and 3.
        /// </summary>
        public override int GetHashCode()
        {
            return (this.boardId.ToString() + "|" + this.serviceId.ToString()).GetHashCode();
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so strings and the data dictionary are shared with
        /// the original; tabs gets a new empty list, so filling the copy's tabs leaves the
        /// original's list untouched.
        /// </summary>
        public virtual Board GetCopyWithoutTabs()
        {
            var b = (Board)this.MemberwiseClone();
            b.tabs = new List<BoardTab>();
            return b;
        }
    }

    public class BoardMap : ClassMapping<Board>
    {
        /// <summary>
        /// The table name is the fixed prefix followed by the class name converted through
        /// StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = "productcore_reportboard_" + StringUtil.CamelCaseToUnderscroreCase(nameof(Board));

        public BoardMap()
        {
            Table(tableName);
            // Composite key of boardId and serviceId, matching the fields compared by Equals and
            // GetHashCode above.
            ComposedId(map =>
            {
                map.Property(x => x.boardId);
                map.Property(x => x.serviceId);
            });
            Property(x => x.module);
            Property(x => x.scopeType);
            Property(x => x.versionId);
            Property(x => x.title);
            Property(x => x.description);
            Property(x => x.createdBy);
            Property(x => x.isDefault);
            Property(x => x.hidden);
            Property(x => x.icon);
            Property(x => x.seqId);
            // banner and data_json are given an explicit column length of 4001; the other string
            // columns keep the mapping default.
            Property(x => x.banner, mapping => { mapping.Length(4001); });

            Property(x => x.totalTabs);
            Property(x => x.totalCategories);
            Property(x => x.totalItems);
            Property(x => x.linkTo);
            Property(x => x.linkConfig);
            Property(x => x.isLinked);
            Property(x => x.data_json, mapping => { mapping.Length(4001); });
        }
    }
}
