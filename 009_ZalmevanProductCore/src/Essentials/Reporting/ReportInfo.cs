/*
 * Maps report rows onto a database view that CreateView builds over the board item table, keeping
 * only rows whose type column equals '1'. ReportInfo holds the row fields, and ReportInfoMap binds
 * them to the view with a five-column composite key. CreateView has to run before any session
 * queries ReportInfo, because NHibernate's schema tools are told to leave this view alone.
 */
using System;
using System.Data.Common;
using System.Linq;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;

namespace Zalmevan.ProductCore.Essentials.Reporting
{
    /// <summary>
    /// Entity for one view row; its members are virtual so NHibernate can build lazy-loading
    /// proxies over them.
    /// </summary>
    public class ReportInfo
    {
        public virtual int boardId { get; set; }
        public virtual int categoryId { get; set; }
        public virtual int tabId { get; set; }
        public virtual int id { get; set; }
        public virtual string name { get; set; }
        public virtual int type { get; set; }
        public virtual int viewId { get; set; }
        public virtual int seqId { get; set; }
        public virtual string filters { get; set; }
        /// <summary>
        /// Two instances are equal when boardId, categoryId, id and type all match; tabId, viewId,
        /// seqId, name and filters are not compared, and a null argument yields false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            ReportInfo reportInfo = (ReportInfo)obj;
            if (reportInfo.boardId == boardId && reportInfo.categoryId == categoryId
            && reportInfo.id == id && reportInfo.type == type)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the same four fields that Equals compares, joined with '|', so equal instances
        /// hash alike; for example, board 3, category 7, id 12 and type 1 hash the string 3|7|12|1.
        /// </summary>
        public override int GetHashCode()
        {
            return (boardId.ToString() + "|" + categoryId.ToString() + "|" + id.ToString() + "|" + type.ToString()).GetHashCode();
        }
    }

    public class ReportInfoMap : ClassMapping<ReportInfo>
    {
        /// <summary>
        /// Set once when the type loads and shared by the Table call and CreateView, so both name
        /// the same view.
        /// </summary>
        public static string viewName = "productcore_" + StringUtil.CamelCaseToUnderscroreCase("ReportInfo") + "_view";
        public ReportInfoMap()
        {
            Table(viewName);
            // Stops NHibernate schema export and update from creating or altering the view;
            // CreateView builds it instead.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            ((IClassMapper<ReportInfo>)(object)this).ComposedId((Action<IComposedIdMapper<ReportInfo>>)(map =>
            {
                ((IMinimalPlainPropertyContainerMapper<ReportInfo>)(object)map).Property<int>((System.Linq.Expressions.Expression<Func<ReportInfo, int>>)(x => x.boardId));
                ((IMinimalPlainPropertyContainerMapper<ReportInfo>)(object)map).Property<int>((System.Linq.Expressions.Expression<Func<ReportInfo, int>>)(x => x.categoryId));
                ((IMinimalPlainPropertyContainerMapper<ReportInfo>)(object)map).Property<int>((System.Linq.Expressions.Expression<Func<ReportInfo, int>>)(x => x.tabId));
                ((IMinimalPlainPropertyContainerMapper<ReportInfo>)(object)map).Property<int>((System.Linq.Expressions.Expression<Func<ReportInfo, int>>)(x => x.id));
                ((IMinimalPlainPropertyContainerMapper<ReportInfo>)(object)map).Property<int>((System.Linq.Expressions.Expression<Func<ReportInfo, int>>)(x => x.type));
            }));
            ((IClassMapper<ReportInfo>)(object)this).Property<int>((System.Linq.Expressions.Expression<Func<ReportInfo, int>>)(x => x.viewId));
            ((IClassMapper<ReportInfo>)(object)this).Property<int>((System.Linq.Expressions.Expression<Func<ReportInfo, int>>)(x => x.seqId));
            ((IClassMapper<ReportInfo>)(object)this).Property<string>((System.Linq.Expressions.Expression<Func<ReportInfo, string>>)(x => x.name));
            ((IClassMapper<ReportInfo>)(object)this).Property<string>((System.Linq.Expressions.Expression<Func<ReportInfo, string>>)(x => x.filters));
        }
        public static bool CreateView()
        {
            try
            {
                // Removes any existing object under the view's name first, so that a leftover
                // table does not block the CREATE OR REPLACE.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                Log.Info("Creating View '" + viewName + "'...");
                string script = "CREATE OR REPLACE VIEW {0} AS\r\n" +
                                        "                    (select * from {1} where {1}.type = '1')";
                using (ISession session = DBService.GetSession(false))
                {
                    // Puts the view name into {0} and the board item table name into both {1}
                    // placeholders.
                    string sql = script.FormatWith(viewName, BoardItemMap.tableName);
                    session.CreateSQLQuery(sql).ExecuteUpdate();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including one in the drop step, is logged and reported as false
                // rather than thrown.
                Log.Exception(ex);
                return false;
            }
        }
    }
}
