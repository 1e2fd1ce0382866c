/*
 * Holds one Teams member's sign-in name, role, display name and optional organization id; virtual
 * members allow runtime subclass proxies.
 */
using System;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class MicrosoftTeamsMember
    {
        public virtual string UPN { get; set; }

        public virtual MemberRoleType Role { get; set; }

        public virtual string DisplayName { get; set; }

        public virtual Guid? OrganizationId { get; set; }  //Microsoft Teams
    }
}
