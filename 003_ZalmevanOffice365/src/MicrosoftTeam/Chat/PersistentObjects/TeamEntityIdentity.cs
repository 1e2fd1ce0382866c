/*
 * Holds the identity of a Teams entity and resolves its user GUID, either by parsing the id or by
 * looking it up in the user-id cache.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class TeamEntityIdentity
    {
        public string EntityId;
        public Guid userGuid;
        public TeamsEntityType TeamsEntityType;
        public string displayName;
        public string identityType;
        public string upn;
        public TeamEntityIdentity(string EntityId, TeamsEntityType TeamsEntityType, string displayName, string identityType, int tenantId)
        {
            ExceptionUtil.JustTry(() =>
            {
                // new Guid throws on a null id or an id that is not a GUID, so that case ends the
                // lookup inside JustTry.
                if (TeamsEntityType == TeamsEntityType.user) upn = UserIdCache.getUpn(tenantId, new Guid(EntityId));
                Guid guid = Guid.Empty;
                if (!EntityId.IsNullOrEmpty())
                {
                    // Ids that are not GUIDs are resolved through the tenant's cache instead.
                    if (!Guid.TryParse(EntityId, out guid)) guid = UserIdCache.Get(tenantId, EntityId);
                }
                userGuid = guid;
            });
            // These assignments run after the lookup block, so they happen whatever the lookup
            // did.
            this.EntityId = EntityId;
            // Once resolved, the id is replaced by the GUID's lowercase hyphenated form, so an
            // uppercase GUID string is normalized.
            if (userGuid != Guid.Empty) this.EntityId = userGuid.ToString();
            this.TeamsEntityType = TeamsEntityType;
            this.displayName = displayName;
            this.identityType = identityType;
        }
    }
}
