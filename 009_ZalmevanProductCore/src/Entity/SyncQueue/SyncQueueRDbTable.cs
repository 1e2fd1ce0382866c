using System.Linq.Expressions;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Utils; 
using ZalmeVan.Essentials.Core;
using Zalmevan.Common.Constants;
using static ZalmeVan.Essentials.Core.OperatorDescriptor;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Extensions;
using static Npgsql.Replication.PgOutput.Messages.RelationMessage;
using Npgsql;
using NpgsqlTypes;                                                                                
using ColumnGenerator = Zalmevan.ProductCore.Essentials.Reporting.Configuration.ColumnGenerator;

namespace Zalmevan.ProductCore.Entity.SyncQueue
{
}
