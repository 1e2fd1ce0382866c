/*
 * Offers an extension method that wraps an already fetched sequence of rows in a PagedList,
 * together with its report id, total row count, page position and transform flag.
 */
using System.Collections;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Utils.nHibernate;
using Zalmevan.ProductCore.AI;
using Zalmevan.ProductCore.Cursor.Interface;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Loader.Custom.Sql;
using NHibernate.Loader.Custom;
using NHibernate.Transform;
using NHibernate.Type;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.DataSync.DefaultStores;
using Zalmevan.Common.Utils.nHibernate.Cursor;
using Npgsql;
using Zalmevan.Configurations.Enums;
using System.Collections.Concurrent;
namespace Zalmevan.ProductCore.Persistence.Extensions.Paging
{
    public static class Pagination
    {

        /// <summary>
        /// Passes every argument straight to the PagedList constructor, so the same values and
        /// defaults apply as when the list is built directly. Neither totalCount nor pageIndex is
        /// checked or clamped here, and totalCount is not compared with the length of source.
        /// </summary>
        public static PagedList<T> ToPagedList<T>(this IEnumerable<T> source, int reportId, int totalCount, int pageIndex, int pageSize, bool transform)
        {
            return new PagedList<T>(source, reportId, totalCount, pageIndex, pageSize, transform);
        }

    }
}
