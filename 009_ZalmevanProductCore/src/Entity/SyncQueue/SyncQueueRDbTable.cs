using System.Linq.Expressions;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Utils; 
using ZalmeVan.Essentials.Core;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Extensions;
using static Npgsql.Replication.PgOutput.Messages.RelationMessage;
using Npgsql;
using NpgsqlTypes;                                                                                

namespace Zalmevan.ProductCore.Entity.SyncQueue
{
}
