/*
 * Represents one row of a database view that pairs a Teams channel's details with the directory
 * attributes of one user, and reads those rows for a tenant and channel. The static constructor
 * registers the type as an alias of TeamsChannels with the partition record manager. GetTableName
 * returns the view name that the companion map class computes once from the type.
 * GetTeamsChannelMembers queries through DBService and then removes duplicates using the
 * five-field identity that Equals and GetHashCode define. The map class runs its SQL statement on
 * a session of its own and reports success as a bool.
 */
using NHibernate;
using NHibernate.Criterion;

using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Office365.PersistentObjects;
using System.Dynamic;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.SharePoint;
using Zalmevan.Office365.MicrosoftTeam;
using Zalmevan.Office365.MicrosoftTeam.Data;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.Setup;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.ProductCore.Entity;

using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Newtonsoft.Json;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Entity;
using Microsoft.Kiota.Abstractions;
using Microsoft.Graph.Models;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Data;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class TeamsChannelMembersView : IPartitionRecord
    {
        /// <summary>
        /// Runs once, before the first instance is created or any static member is used, so the
        /// alias linking this view to TeamsChannels is registered before GetTeamsChannelMembers
        /// first runs.
        /// </summary>
        static TeamsChannelMembersView() => ProductCore.Essentials.Reporting.Util.PartitionRecordManager.PartitionRecordInfo.RegisterAlias<TeamsChannels, TeamsChannelMembersView>();

        /// <summary>
        /// The columns up to channelId describe the channel and its team. tenantId, partitionId,
        /// teamsId, channelId and objectId together form the row identity used by Equals and
        /// GetHashCode. Properties are virtual so NHibernate can proxy the class.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual long partitionId { get; set; }
        public virtual string groupName { get; set; }
        public virtual string channelDisplayName { get; set; }
        public virtual string description { get; set; }
        public virtual string email { get; set; }
        public virtual string webUrl { get; set; }
        public virtual Guid teamsId { get; set; }
        public virtual string teamsInternalId { get; set; }
        public virtual int membershipTypeCode { get; set; }
        public virtual bool? isFavoriteByDefault { get; set; }
        public virtual string channelId { get; set; }

        /// <summary>
        /// From here on the columns describe one user, identified by objectId.
        /// </summary>
        public virtual bool accountEnabled { get; set; }

        public virtual Guid objectId { get; set; }

        public virtual string assignedLicenses { get; set; }

        public virtual string assignedPlans { get; set; }

        public virtual string city { get; set; }

        public virtual string companyName { get; set; }

        public virtual string country { get; set; }

        public virtual DateTime deletionTimestamp { get; set; }

        public virtual string department { get; set; }

        public virtual bool dirSyncEnabled { get; set; }
     
        public virtual string displayName { get; set; }
      
        public virtual string facsimileTelephoneNumber { get; set; }

        public virtual string givenName { get; set; }

        public virtual string immutableId { get; set; }

        public virtual string jobTitle { get; set; }

        public virtual DateTime lastDirSyncTime { get; set; }

        public virtual string mail { get; set; }

        public virtual string mailNickname { get; set; }

        public virtual string mobile { get; set; }

        public virtual string onPremisesSecurityIdentifier { get; set; }

        public virtual string otherMails { get; set; }

        public virtual string passwordPolicies { get; set; }

        public virtual string physicalDeliveryOfficeName { get; set; }

        public virtual string postalCode { get; set; }

        public virtual string preferredLanguage { get; set; }

        public virtual string provisionedPlans { get; set; }

        public virtual string provisioningErrors { get; set; }

        public virtual string proxyAddresses { get; set; }

        public virtual string sipProxyAddress { get; set; }

        public virtual string state { get; set; }

        public virtual string streetAddress { get; set; }

        public virtual string surname { get; set; }

        public virtual string telephoneNumber { get; set; }

        public virtual string usageLocation { get; set; }

        public virtual string userPrincipalName { get; set; }

        public virtual string userType { get; set; }

        public virtual int manager { get; set; }

        public virtual int directReports { get; set; }

        public virtual int members { get; set; }

        public virtual int memberOf { get; set; }

        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }

        public virtual BitArrayDynamic<LicenseHoldingType> disabledLicenseMask { get; set; }

        public virtual BitArrayDynamic<LicenseHoldingType> suspendedLicenseMask { get; set; }

        public virtual int licenseCount { get; set; }

        public virtual bool noPasswordExpiry { get; set; }

        public virtual bool weakPassword { get; set; }

        public virtual string aad_originalUserPrincipalName { get; set; }

        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }

        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }

        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }

        public virtual bool isLicensed { get; set; }

        public virtual bool hasPhoto { get; set; }

        public virtual string photo48 { get; set; }
        
        public virtual string photo96 { get; set; }
        
        public virtual string thumbnailPhoto { get; set; }

        public virtual bool isExternalUser { get; set; }

        public virtual string externalDomain { get; set; }

        public virtual bool isGuestUser { get; set; }

        /// <summary>
        /// Returns the deduplicated rows for one tenant and channel. If the query throws, it logs
        /// the exception and returns null, so callers must check for null as well as for an empty
        /// list.
        /// </summary>
        public static List<TeamsChannelMembersView> GetTeamsChannelMembers(int tenantId, string channelId)
        {
            try
            {
                // No restriction is passed only when tenantId is 0 and channelId is null. Any
                // other combination filters on both columns, so tenantId 0 with channelId "19:a"
                // still requires tenantId = 0.
                var teamsChannelMembers = DBService.FetchDatabaseItems<TeamsChannelMembersView>((tenantId == 0 && channelId == null) ? null :
                                Restrictions.Eq("tenantId", tenantId) && Restrictions.Eq("channelId", channelId), null, 1000);
                // Distinct relies on the overridden Equals and GetHashCode. Two rows with equal
                // tenantId, partitionId, teamsId, channelId and objectId collapse to the first
                // one, even if their other columns differ.
                return teamsChannelMembers.Distinct().ToList();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
        /// <summary>
        /// obj must be null or a TeamsChannelMembersView, because it is cast directly. A null obj
        /// gives false: each row?. comparison lifts to a nullable value, and comparing null with a
        /// non-null value yields false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var row = (TeamsChannelMembersView)obj;
            if (row?.tenantId == tenantId && row?.partitionId == partitionId && row?.teamsId == teamsId && row?.channelId == channelId && row?.objectId == objectId)
                return true;
            return false;
        }
        /// <summary>
        /// Hashes the same five fields that Equals compares, joined with '|', so equal rows hash
        /// alike; for tenantId 5 and partitionId 12 the text starts "5|12|". A null channelId joins
        /// as empty text.
        /// </summary>
        public override int GetHashCode() => string.Join("|", new List<object>() { tenantId, partitionId, teamsId, channelId, objectId }).GetHashCode();
        /// <summary>
        /// Reads the static viewName, which triggers the map class's static initialisation on first
        /// use.
        /// </summary>
        public virtual string GetTableName() => TeamsChannelMembersViewMap.viewName;
    }

    /// <summary>
    /// Holds the view name and the routine that runs the view's SQL statement.
    /// </summary>
    public class TeamsChannelMembersViewMap
    {
        /// <summary>
        /// Computed once, when TeamsChannelMembersViewMap is first touched, from the reporting
        /// table-name lookup for the row type.
        /// </summary>
        public static string viewName = ReportsAPI.GetTableName(typeof(TeamsChannelMembersView));
        /// <summary>
        /// Returns true once the statement has executed and the session has been flushed and
        /// closed. Any exception is logged and turns into false.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                var sqlquery = @"";
                var session = DBService.GetSession();
                session.CreateSQLQuery(sqlquery).ExecuteUpdate();
                session.Flush();
                session.Close();
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Exception Occured while  ");
            }
            return false;
        }
    }

}
