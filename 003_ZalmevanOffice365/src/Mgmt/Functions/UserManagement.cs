/*
 * Defines DirectoryObjectManagement, whose three constructors pass tenant and user ids straight to
 * the UserManagement base. It also defines TenantMgmt, which carries only a tenant id.
 */
using Zalmevan.Common;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Nito.AsyncEx;
using System.Text.Json;
using Zalmevan.Configurations;

namespace Zalmevan.Office365.Mgmt.Functions
{
    public class DirectoryObjectManagement : UserManagement
    {
        public DirectoryObjectManagement(TenantMgmt tenantInfo, string userId) : base(tenantInfo, userId)
        {
        }

        public DirectoryObjectManagement(TenantMgmt tenantInfo, Guid userId) : base(tenantInfo, userId)
        {
        }

        public DirectoryObjectManagement(int tenantId, string userId) : base(tenantId, userId)
        {
        }
    }
    /// <summary>
    /// Wraps a tenant id so it can be handed to the base constructors that take a TenantMgmt.
    /// </summary>
    public class TenantMgmt
    {
        public int tenantId { get; set; }

        public TenantMgmt(int tenantId)
        {
            this.tenantId = tenantId;
        }
    }
}
