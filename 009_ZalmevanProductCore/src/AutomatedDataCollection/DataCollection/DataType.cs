/*
 * Holds the fully qualified CLR type names of seven common value and string types as string
 * constants, so data-collection code can compare or record a column's type by name instead of by a
 * System.Type object.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Properties;
using NPOI.HSSF.Record.Chart;
using System;
using static Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units.ActionUnit.ContextParam;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.Delegation;
using NPOI.SS.Formula.PTG;
using NHibernate.Criterion;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection
{
    public class DataType
    {
        /// <summary>
        /// Each value matches what Type.FullName returns for that type; for example,
        /// typeof(int).FullName is "System.Int32". FloatType names Single, the 32-bit float, not
        /// Double.
        /// </summary>
        public const string StringType = "System.String";
        public const string IntType = "System.Int32";
        public const string BoolType = "System.Boolean";
        public const string DateTimeType = "System.DateTime";
        public const string GuidType = "System.Guid";
        public const string LongType = "System.Int64";
        public const string FloatType = "System.Single";
    }
}
