using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.AppEnvironment;
using System.Data.Common;
using CSVDataTable = System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    /// <summary>
    /// Class which carries conditions checking for joining two columns in creating merged view of intermediate persisten models.
    /// </summary>
    public class JoinComparisionConstraint
    {
        /// <summary>
        /// Column name of primary table.
        /// </summary>
        public string primaryTableColumn;
        /// <summary>
        /// Column name of secondary table.
        /// </summary>
        public string secondaryTableColumn;
        /// <summary>
        /// If true, this case will be case insensitive check.
        /// </summary>
        public bool ignoreCase;
        /// <summary>
        /// Flag will set to indicate that both the columns doesn't have same data type, and we can try to convert them to same datatype.
        /// </summary>
        public bool differentTypesCompared;
        /// <summary>
        /// Set the value of primaryklumnType to indicate primary key type
        /// </summary>
        public Type primaryTableColumnType;
        /// <summary>
        /// Set the type of joining column.
        /// </summary>
        public Type secondaryTableColumnType;
    }
}
