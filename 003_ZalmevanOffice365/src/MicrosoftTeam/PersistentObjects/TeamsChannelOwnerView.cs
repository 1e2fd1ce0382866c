/*
 * Represents one row of a database view that combines a Teams channel's details with one user's
 * directory attributes. It matches the member view column for column but has no query method of
 * its own. The static constructor registers the type as an alias of TeamsChannels with the
 * partition record manager, and GetTableName returns the name that the companion map class derives
 * once from the type. Equality and hashing rest on the same five key fields, which keeps rows
 * usable in sets and with Distinct. The map class runs one of two SQL statements, chosen by a
 * partition id, on its own session.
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

using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class TeamsChannelOwnerView : IPartitionRecord
    {
        /// <summary>
        /// Executes once, before the type is first used, so the TeamsChannels alias exists before
        /// any code works with rows of this type.
        /// </summary>
        static TeamsChannelOwnerView() => ProductCore.Essentials.Reporting.Util.PartitionRecordManager.PartitionRecordInfo.RegisterAlias<TeamsChannels, TeamsChannelOwnerView>();

        /// <summary>
        /// tenantId, partitionId, teamsId, channelId and objectId form the row identity; the other
        /// properties are copied values. Properties are virtual so NHibernate can proxy the class.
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

        public virtual bool accountEnabled { get; set; }

        /// <summary>
        /// Identifies the user of this row; the user columns that follow carry that user's
        /// directory attributes.
        /// </summary>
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
        /// obj must be null or a TeamsChannelOwnerView because of the direct cast. A null obj
        /// yields false, since each lifted comparison against null is false; otherwise all five key
        /// fields must match.
        /// </summary>
        public override bool Equals(object obj)
        {
            var row = (TeamsChannelOwnerView)obj;
            if (row?.tenantId == tenantId && row?.partitionId == partitionId && row?.teamsId == teamsId && row?.channelId == channelId && row?.objectId == objectId)
                return true;
            return false;
        }
        /// <summary>
        /// Builds text like "5|12|{teamsId}|{channelId}|{objectId}" from the same fields that
        /// Equals uses, so equal rows land in the same hash bucket.
        /// </summary>
        public override int GetHashCode() => string.Join("|", new List<object>() { tenantId, partitionId, teamsId, channelId, objectId }).GetHashCode();
        /// <summary>
        /// Returns the static view name, which is initialised on first access to the map class.
        /// </summary>
        public virtual string GetTableName() => TeamsChannelOwnerViewMap.viewName;
    }

    public class TeamsChannelOwnerViewMap
    {
        /// <summary>
        /// Derived once from the reporting table-name lookup for TeamsChannelOwnerView.
        /// </summary>
        public static string viewName = ReportsAPI.GetTableName(typeof(TeamsChannelOwnerView));
        /// <summary>
        /// The default of -1 selects the first statement; any other partitionId, including 0,
        /// selects the second. Returns true after the statement runs and the session is flushed and
        /// closed, or false after logging any exception.
        /// </summary>
        public static bool CreateView(long partitionId = -1)
        {
            try
            {
                var sqlquery = @"";
                if (partitionId == -1)
                {
                    sqlquery = @"";
                }
                else
                {
                    sqlquery = @"";
                }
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
