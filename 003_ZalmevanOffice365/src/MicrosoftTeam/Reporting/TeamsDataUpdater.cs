/*
 * Keeps reporting state for one tenant's Teams data: the tenant id it was built for, whether the
 * current periodic task is on its first run, and the distinct tenant GUIDs found among channel
 * members.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Reporting
{
    using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
    using Zalmevan.Common.Utils;
    using Zalmevan.Office365.MicrosoftTeam.Settings;
    using System;
    using System.Collections.Generic;
    using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
    using System.Collections.Concurrent;
    using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
    using Zalmevan.ProductCore.Essentials.Caching;

    public class TeamsDataUpdater
    {
        public int tenantId;
        public bool isInitialSync;
        public HashSet<Guid> tenantGuids;
        public TeamsDataUpdater(int tenantId)
        {
            this.tenantId = tenantId;
            // Read once at construction from the current task context, through
            // ExceptionUtil.JustTry, so later changes to the context do not reach this field.
            isInitialSync = ExceptionUtil.JustTry(() => TaskContext.GetCurrent().isFirstExecution);
            tenantGuids = new HashSet<Guid>();
        }

        public void UpdateTeamsStat(Teams teams)
        {
        }

        public void UpdateDeletedTeams(Group deletedGroup)
        {
            if (deletedGroup != null)
                if (deletedGroup.resourceProvisioningOptionsFlag == 1)
                {
                }
        }

        public void UpdateTeams(Teams team)
        {
        }

        public void PersisStats()
        {
        }

        public void UpdateChannelSettings(TeamsChannels channel)
        {
        }

        public void CountChannelsWithStorageOverWarning()
        {
        }

        public void CountExternalTenant(ChannelMembers channelMember)
        {
            // HashSet ignores repeats, so many members from one tenant are counted once and Count
            // gives the number of distinct tenants; a null channelMember throws
            // NullReferenceException.
            tenantGuids.Add(channelMember.tenantGuid);
        }
    }
}
