using System.Linq.Expressions;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Schema;
using Zalmevan.ProductCore.Essentials.Reporting.Attributes; 
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Utils; 
using Zalmevan.ProductCore.Persistence.Criteria;
using ZalmeVan.Essentials.Core;
using Zalmevan.Common.Constants;
using static ZalmeVan.Essentials.Core.OperatorDescriptor;
using Zalmevan.ProductCore.Persistence.QueryLang;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.FieldGeneratorFactory;
using Zalmevan.ProductCore.Essentials.Reporting.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Expressions;
using static Npgsql.Replication.PgOutput.Messages.RelationMessage;
using Zalmevan.ProductCore.Essentials.CustomAttributes;
using Zalmevan.ProductCore.Essentials.Reporting.Fields;
using Npgsql;
using NpgsqlTypes;                                                                                
using Zalmevan.ProductCore.Essentials.Reporting.Configuration.DefaultFilters;
using ColumnGenerator = Zalmevan.ProductCore.Essentials.Reporting.Configuration.ColumnGenerator;

namespace Zalmevan.ProductCore.Entity.SyncQueue
{
}
