/*
 * Data-contract holders for directory statistics: counts of users, groups, licenses and links that
 * other code fills in and serializes. Every field is marked DataMember, so each one takes part in
 * DataContract serialization. The empty constructors leave the ints at 0 and the lists, arrays and
 * dictionaries null until they are assigned.
 */
namespace Zalmevan.Office365.Operations.Statistics
{
    using Common.Extensions;
    using Common.Utils;
    using Microsoft.Azure.ActiveDirectory.GraphClient;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    internal class UserStat
    {
        public UserStat()
        {

        }

        [DataMember] public int deleted;       
        [DataMember] public int all;
        [DataMember] public int enabled;
        [DataMember] public int disabled;
        [DataMember] public int dirSyncEnabled;
        [DataMember] public int licensed;
        [DataMember] public int unlicensed;
        [DataMember] public int manager;
        [DataMember] public int withoutMgr;
        [DataMember] public int notPartOfGroups;
        [DataMember] public int weakPassword;
        [DataMember] public int noPasswordExpiry;
      
    }
    
    /// <summary>
    /// Group counts split into security and distribution kinds, with totals, deleted and empty
    /// counts, plus lists of items whose shape is not fixed because they are IList&lt;dynamic&gt;.
    /// </summary>
    [DataContract]
    internal class GroupStat
    {
        public GroupStat()
        {

        }

        [DataMember] public int all;
        [DataMember] public int security;
        [DataMember] public int distribution;
        [DataMember] public int deleted;
        [DataMember] public int securityDeleted;
        [DataMember] public int distributionDeleted;

        [DataMember] public int allEmpty;
        [DataMember] public int securityEmpty;
        [DataMember] public int distributionEmpty;

        [DataMember] public int mailEnabledSecurity;
        [DataMember] public int mailEnabledDistribution;
        [DataMember] public int cloudSecurityGroup;
        [DataMember] public int cloudDistributionGroup;

        [DataMember] public IList<dynamic> top10Security;
        [DataMember] public IList<dynamic> top10Distribution;

        [DataMember] public IList<dynamic> recentlyDeletedDist;
        [DataMember] public IList<dynamic> recentlyDeletedSec;

    }

    /// <summary>
    /// License totals; byService and byLicenseAssigned stay null unless set. DataContract
    /// serialization writes the dictionary as a list of key/value entries.
    /// </summary>
    [DataContract]
    internal class LicenseStat
    {
        public LicenseStat()
        {

        }

        [DataMember] public int assignedLicenses;
        [DataMember] public int[] byService;
        [DataMember] public Dictionary<int, int> byLicenseAssigned;
    }

    /// <summary>
    /// Counts of link kinds: group members, direct reports and others.
    /// </summary>
    [DataContract]
    internal class LinkStat
    {
        public LinkStat()
        {

        }

        [DataMember] public int groupMembers;
        [DataMember] public int directReports;
        [DataMember] public int other;
    }
}
